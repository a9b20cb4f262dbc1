/*
 * Notification with a title, a description and a NotificationType category.
 */
namespace Mind
{
    public class Notification
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public NotificationType Type { get; set; }
    }
}
