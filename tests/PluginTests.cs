/*
 * Integration tests that start the plug-in the way the host does: a FeatureManager, then
 * PluginMain.Init, then RequestFeature for the IUserManager. They check the Linux manager against
 * the live account files. Each test makes accounts with a random name from FreshName and removes
 * them in a finally block through RemoveAccount, so a failed assertion leaves no account behind.
 * ExpiryField reads the shadow file directly to confirm what DisableUser and EnableUser wrote.
 */
using ModuleShared;
using SystemUserManagerPlugin;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SystemUserManagerTests
{
    // Through PluginMain.Init, as AMP does; as root, since they create real accounts.
    public class PluginTests
    {
        private static IUserManager Start(SupportedOS os)
        {
            var features = new FeatureManager();
            new PluginMain(Utilities.DefaultLogger, features, os).Init(out _);
            return features.RequestFeature<IUserManager>();
        }

        /// <summary>
        /// Builds "sumt" plus the first 8 hex digits of a dash-free GUID, giving a 12-character
        /// name such as "sumt3f9a0c1b".
        /// </summary>
        private static string FreshName()
        {
            return "sumt" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Field 7 of a colon-separated shadow line is the account expiry date. Single throws if
        /// the name is absent or appears twice.
        /// </summary>
        private static string ExpiryField(string Name)
        {
            return File.ReadLines("/etc/shadow").Select(l => l.Split(':')).Single(f => f[0] == Name)[7];
        }

        private static void RemoveAccount(string Name)
        {
            // This is a substring test over the whole file. With random names, a match means the
            // account still exists, for example when an assertion failed before RemoveUser ran.
            if (File.ReadAllText("/etc/passwd").Contains(Name))
                Utilities.RunUtility("userdel", "-r " + Name);
        }

        [Fact]
        public void StartRegistersThePlatformsManagerWhichListsAndGetsUsers()
        {
            var linux = Start(SupportedOS.Linux);
            Assert.IsType<LinuxUserManager>(linux);
            // UserID is a string, so root is matched as "0".
            Assert.Contains(linux.Users, u => u.Username == "root" && u.UserID == "0" && u.HomeDirectory == "/root");
            Assert.Equal("root", linux.GetUser("root").Username);
            // A fresh random name has no account, so GetUser returns null rather than throwing.
            Assert.Null(linux.GetUser(FreshName()));

            // For Windows, only the registered type is checked. None of its methods run.
            Assert.IsType<WindowsUserManager>(Start(SupportedOS.Windows));
        }

        [Fact]
        public void AccountIsCreatedUnderUserHomeBaseDisabledEnabledAndRemoved()
        {
            var manager = Start(SupportedOS.Linux);
            var user = new SystemUser { Username = FreshName(), FullName = "Test User" };
            // Using a new temp directory as the home base fixes the expected home path and lets
            // the finally block delete the whole tree.
            manager.UserHomeBase = Directory.CreateTempSubdirectory().FullName;
            try
            {
                Assert.True(manager.CreateUser(user));
                var listed = manager.Users.Single(u => u.Username == user.Username);
                Assert.Equal("Test User", listed.FullName);
                Assert.Equal(Path.Combine(manager.UserHomeBase, user.Username), listed.HomeDirectory);
                Assert.True(Directory.Exists(listed.HomeDirectory));

                Assert.True(manager.DisableUser(user));
                // Disabling writes 0 into the expiry field, and enabling clears the field to
                // empty.
                Assert.Equal("0", ExpiryField(user.Username));
                Assert.True(manager.EnableUser(user));
                Assert.Equal("", ExpiryField(user.Username));

                Assert.True(manager.RemoveUser(user, DeleteFiles: true));
                Assert.DoesNotContain(manager.Users, u => u.Username == user.Username);
                Assert.False(Directory.Exists(listed.HomeDirectory));

                // Removing an account that is already gone returns false, and so does creating one
                // that already exists.
                Assert.False(manager.RemoveUser(user));
                Assert.False(manager.CreateUser(new SystemUser { Username = "root" }));
            }
            finally
            {
                // The account is removed before its home base is deleted.
                RemoveAccount(user.Username);
                Directory.Delete(manager.UserHomeBase, true);
            }
        }

        [Fact]
        public void RefreshGroupsReadsIdsMembersAndUsers()
        {
            var manager = (LinuxUserManager)Start(SupportedOS.Linux);
            var name = FreshName();
            try
            {
                Assert.True(manager.CreateUser(new SystemUser { Username = name, FullName = "" }));
                // With -a, the -G users option appends the account to "users" and keeps its other
                // groups.
                Assert.Equal(0, Utilities.RunUtility("usermod", "-a -G users " + name));

                manager.RefreshGroups();
                Assert.Equal("0", manager.Groups.Single(g => g.Name == "root").GroupId);
                var users = manager.Groups.Single(g => g.Name == "users");
                Assert.Equal("100", users.GroupId);
                // Members is a comma-joined name list, while Users holds SystemUser objects, and
                // both must include the new account.
                Assert.Contains(name, users.Members.Split(','));
                Assert.Contains(users.Users, u => u.Username == name);
            }
            finally
            {
                RemoveAccount(name);
            }
        }
    }
}
