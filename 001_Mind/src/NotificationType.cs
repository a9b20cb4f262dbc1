namespace Mind
{
    /// <summary>The kind of a Notification.</summary>
    public enum NotificationType
    {
        Info,
        Success,
        Warning,
        Error,
    }
}
