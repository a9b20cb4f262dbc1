// Stand-in for Plugin.Toasts (Toasts.Forms.Plugin 2.x), whose platform part shows a toast on the phone:
// the two Notify forms the app calls. The host registers an IToastNotificator that shows the toast as text.
namespace Plugin.Toasts
{
    public enum ToastNotificationType
    {
        Info,
        Success,
        Warning,
        Error,
        Custom,
    }

    public interface IToastNotificator
    {
        /// <summary>Shows a toast; true when the person tapped it.</summary>
        Task<bool> Notify(ToastNotificationType type, string title, string description, TimeSpan duration, object context = null, bool clickable = true);
    }
}
