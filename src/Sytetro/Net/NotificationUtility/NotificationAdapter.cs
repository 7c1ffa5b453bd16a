/*
 * Declares a callback contract for receiving a notification message passed as a string.
 */
namespace Sytetro.Net.NotificationUtility
{
    public interface NotificationAdapter
    {
        void OnNotificationReceived(string msg);
    }
}
