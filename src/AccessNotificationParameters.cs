/*
 * Holds the default port number for access notifications as a public constant; the constructor
 * does nothing.
 */
namespace Dratara.Infrastructure.Communication.MC16.Notification
{
    public class AccessNotificationParameters
    {
        public AccessNotificationParameters()
        {
        }

        public const ushort DEFAULT_ACCESS_NOTIFICATION_PORT = 7080;
    }
}
