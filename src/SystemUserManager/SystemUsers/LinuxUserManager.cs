/*
 * Manages local accounts on Unix-like systems by running the useradd, userdel and chage utilities
 * and by parsing /etc/passwd and /etc/group as colon-delimited CSV. Users is a snapshot: the
 * constructor loads it unless told to skip, and create and remove reload it afterwards to confirm
 * the change. RefreshGroups matches group members against that snapshot, so Users must be loaded
 * first. Every name passed to a command is quoted, and "--" ends option parsing before the
 * username.
 */
using CsvHelper;
using CsvHelper.Configuration;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SystemUserManagerPlugin
{
    public class LinuxUserManager : IUserManager
    {
        private const string passwdfile = "/etc/passwd";
        private const string  groupfile = "/etc/group";

        public string UserHomeBase { get; set; }

        public IEnumerable<SystemUser> Users { get; set; }

        public IEnumerable<LinuxGroup> Groups { get; set; }

        /// <summary>
        /// Unless SkipInitialRead is set, a missing /etc/passwd throws FileNotFoundException. One
        /// trailing separator is trimmed, so "/home/" becomes "/home" before it is used as
        /// useradd's base directory.
        /// </summary>
        internal LinuxUserManager(string UserHomeBase = "", bool SkipInitialRead = false)
        {
            if (!SkipInitialRead && !File.Exists(passwdfile))
                throw new FileNotFoundException("Couldn't find system passwd file.", passwdfile);

            if (UserHomeBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                UserHomeBase = UserHomeBase.Substring(0, UserHomeBase.Length - 1);

            this.UserHomeBase = UserHomeBase;

            if (!SkipInitialRead)
                RefreshUsers();
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes backslashes and quotes. Example: a"b\c
        /// becomes "a\"b\\c", and null becomes "". Backslashes are escaped first so the ones added
        /// for quotes aren't doubled again.
        /// </summary>
        private static string QuoteArgument(string Value)
        {
            return "\"" + (Value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public bool CreateUser(SystemUser User)
        {
            // -m creates the home directory and -s /bin/false gives a shell that cannot log in. -c
            // sets the comment field, which is later read back as FullName.
            var args = $"-m -s /bin/false -c { QuoteArgument(User.FullName) } -- { QuoteArgument(User.Username) }";
            if (!string.IsNullOrEmpty(UserHomeBase))
                args = $"-b { QuoteArgument(UserHomeBase) } " + args;

            // A nonzero exit code counts as failure. On success the list is reread, so the result
            // reflects whether the account actually appears in passwd.
            if (Utilities.RunUtility("useradd", args) != 0)
                return false;

            RefreshUsers();
            return Users.Any(u => u.Username == User.Username);
        }

        public bool RemoveUser(SystemUser User, bool DeleteFiles = false)
        {
            var args = (DeleteFiles ? "-r " : "") + "-- " + QuoteArgument(User.Username);

            if (Utilities.RunUtility("userdel", args) != 0)
                return false;

            RefreshUsers();
            return !Users.Any(u => u.Username == User.Username);
        }

        public bool DisableUser(SystemUser User)
        {
            // An expiry date of 0 expires the account at once. EnableUser's -1 removes the expiry
            // date.
            var args = "-E 0 -- " + QuoteArgument(User.Username);
            return Utilities.RunUtility("chage", args) == 0;
        }
        public bool  EnableUser(SystemUser User)
        {
            var args = "-E -1 -- " + QuoteArgument(User.Username);
            return Utilities.RunUtility("chage", args) == 0;
        }

        /// <summary>
        /// Reads a headerless file into records using the given class map. MissingFieldFound = null
        /// stops short lines from throwing. ToList runs inside the using, so the whole file is read
        /// before the reader is disposed. Any failure is rethrown as a generic Exception with the
        /// cause as InnerException.
        /// </summary>
        internal static IEnumerable<TRecord> ReadCSV<TRecord, TClassMap>(string Filename, string Delimiter = ",")
            where TClassMap : ClassMap<TRecord>
        {
            try
            {
                using (var reader = new CsvReader(new StreamReader(Filename)))
                {
                    reader.Configuration.Delimiter = Delimiter;
                    reader.Configuration.MissingFieldFound = null;
                    reader.Configuration.RegisterClassMap<TClassMap>();
                    reader.Configuration.HasHeaderRecord = false;

                    return reader.GetRecords<TRecord>().ToList();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to parse csv file.", ex);
            }
        }

        public void RefreshUsers()
        {
            try
            {
                Users = ReadCSV<LinuxUser, LinuxUserClassMap>(passwdfile, ":");
            }
            catch(Exception ex)
            {
                // On a read failure the list becomes empty rather than null, so GetUser and the
                // Any checks keep working. The error is only logged.
                Users = Enumerable.Empty<LinuxUser>();
                Utilities.DefaultLogger.Warning($"Unable to read user list from {passwdfile}");
                Utilities.DefaultLogger.WriteException(ex);
            }
        }

        public void RefreshGroups()
        {
            // Unlike RefreshUsers, a parse failure here propagates to the caller. Each member
            // field is split on commas and matched exactly against the current Users snapshot.
            Groups = ReadCSV<LinuxGroup, LinuxGroupClassMap>(groupfile, ":");

            foreach (var group in Groups)
            {
                var members = group.Members.Split(',');
                group.Users = Users.OfType<LinuxUser>().Where(u => members.Contains(u.Username)).ToList();
            }
        }

        public SystemUser GetUser(string Name)
        {
            // The InvariantCulture comparison is case-sensitive. Returns null when no user
            // matches.
            return Users.Where(u => u.Username.Equals(Name, StringComparison.InvariantCulture))
                        .FirstOrDefault();
        }

        internal sealed class LinuxUserClassMap : ClassMap<LinuxUser>
        {
            public LinuxUserClassMap()
            {
                // passwd lines are name:password:UID:GID:GECOS:home:shell, so indexes 1 and 3 (the
                // password placeholder and primary group) are skipped.
                Map(m => m.Username).Index(0);
                Map(m => m.UserID).Index(2);
                Map(m => m.FullName).Index(4);
                Map(m => m.HomeDirectory).Index(5);
                Map(m => m.Shell).Index(6);
            }
        }
        internal sealed class LinuxGroupClassMap : ClassMap<LinuxGroup>
        {
            public LinuxGroupClassMap()
            {
                // group lines are name:password:GID:members, so index 1 is skipped.
                Map(m => m.Name).Index(0);
                Map(m => m.GroupId).Index(2);
                Map(m => m.Members).Index(3);
            }
        }
    }
}
