using System.Collections.Generic;


namespace SystemUserManagerPlugin
{
    public partial class WindowsUserManager : IUserManager
    {
        public string UserHomeBase { get; set; }

        public IEnumerable<SystemUser> Users { get; set; }
    }
}
