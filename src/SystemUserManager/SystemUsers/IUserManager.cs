/*
 * Contract for both platform managers: a cached user list that is refreshed on demand, lookup by
 * name, and create, remove, enable and disable operations that report success as a flag.
 */
using System.Collections.Generic;

namespace SystemUserManagerPlugin
{
    public interface IUserManager
    {
        string UserHomeBase { get; set; }

               IEnumerable<SystemUser> Users { get; set; }

        SystemUser GetUser(string Name);

        bool CreateUser(SystemUser User);

        bool RemoveUser(SystemUser User, bool DeleteFiles = false);

        bool  DisableUser(SystemUser User);
        bool   EnableUser(SystemUser User);

        void RefreshUsers();
    }
}
