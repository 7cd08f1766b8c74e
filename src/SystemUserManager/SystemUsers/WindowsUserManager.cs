/*
 * Manages local Windows accounts through System.DirectoryServices.AccountManagement on the machine
 * context. The constructor loads the Users snapshot, and create and remove reload it afterwards to
 * confirm the result. Remove, disable and enable go through ChangeAccount, which finds the account
 * by SAM name and applies a change while the context is open. Exceptions from these operations are
 * caught and reported as false.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Security.Cryptography;


namespace SystemUserManagerPlugin
{
    public partial class WindowsUserManager : IUserManager
    {
        public string UserHomeBase { get; set; }

        public IEnumerable<SystemUser> Users { get; set; }

        public WindowsUserManager()
        {
            RefreshUsers();
        }

        public bool CreateUser(SystemUser User)
        {
            try
            {
                using (var context = new PrincipalContext(ContextType.Machine))
                using (var account = new UserPrincipal(context))
                {
                    account.SamAccountName      = User.Username;
                    account.DisplayName         = User.FullName;
                    account.PasswordNotRequired = false;
                    // The password comes from 32 random bytes, Base64-encoded to a 44-character
                    // string. It is neither returned nor stored.
                    account.SetPassword(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
                    account.Enabled             = true;
                    // Set only when a base is configured. For example, base C:\Users and name bob
                    // give C:\Users\bob.
                    if (!string.IsNullOrEmpty(UserHomeBase))
                        account.HomeDirectory = Path.Combine(UserHomeBase, User.Username);

                    account.Save();
                }
            }
            catch (Exception)
            {
                // Any exception from building or saving the account yields false without being
                // logged.
                return false;
            }

            RefreshUsers();
            return Users.Any(u => u.Username == User.Username);
        }

        public bool RemoveUser(SystemUser User, bool DeleteFiles = false)
        {
            var removed = ChangeAccount(User, account =>
            {
                // The home path is read before Delete so it can still be used for the directory
                // removal. If removing the directory throws, the account is already gone but the
                // method returns false.
                var home = account.HomeDirectory;
                account.Delete();
                if (DeleteFiles && Directory.Exists(home))
                    Directory.Delete(home, true);
            });

            if (!removed)
                return false;

            RefreshUsers();
            return !Users.Any(u => u.Username == User.Username);
        }

        public bool DisableUser(SystemUser User)
        {
            return ChangeAccount(User, account => { account.Enabled = false; account.Save(); });
        }
        public bool  EnableUser(SystemUser User)
        {
            return ChangeAccount(User, account => { account.Enabled = true; account.Save(); });
        }

        /// <summary>
        /// Returns false when no account has that SAM name or when the lookup or the change throws.
        /// A change that completes returns true.
        /// </summary>
        private static bool ChangeAccount(SystemUser User, Action<UserPrincipal> Change)
        {
            try
            {
                using (var context = new PrincipalContext(ContextType.Machine))
                using (var account = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, User.Username))
                {
                    if (account == null)
                        return false;

                    Change(account);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void RefreshUsers()
        {
            try
            {
                using (var context = new PrincipalContext(ContextType.Machine))
                using (var searcher = new PrincipalSearcher(new UserPrincipal(context)))
                {
                    // ToList materializes the results before the searcher and context are
                    // disposed.
                    Users = searcher.FindAll().OfType<UserPrincipal>().Select(u => new SystemUser
                    {
                        Username      = u.SamAccountName,
                        UserID        = u.Sid.ToString(),
                        FullName      = u.DisplayName,
                        HomeDirectory = u.HomeDirectory
                    }).ToList();
                }
            }
            catch(Exception ex)
            {
                // On failure the list is empty rather than null, and the error is logged.
                Users = Enumerable.Empty<SystemUser>();
                Utilities.DefaultLogger.Warning("Unable to read user list from the local machine");
                Utilities.DefaultLogger.WriteException(ex);
            }
        }

        public SystemUser GetUser(string Name)
        {
            // The comparison is case-sensitive. Returns null when no user matches.
            return Users.Where(u => u.Username.Equals(Name, StringComparison.InvariantCulture))
                        .FirstOrDefault();
        }
    }
}
