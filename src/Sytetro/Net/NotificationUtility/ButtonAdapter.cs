/*
 * Declares a callback contract that maps an event code to a button index.
 */
namespace Sytetro.Net.NotificationUtility
{
    public interface ButtonAdapter
    {
        int OnButtonIndexRequested(string EventCode);
    }
}
