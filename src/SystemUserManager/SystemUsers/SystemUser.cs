/*
 * Platform-neutral account fields. UserID holds the numeric UID string on Linux and the SID string
 * on Windows.
 */
namespace SystemUserManagerPlugin
{
    public class SystemUser
    {
        public string Username { get; set; }

        public string UserID { get; set; }

        public string FullName { get; set; }

        public string HomeDirectory { get; set; }
    }
}
