// Plays AMP's part: runs one command on the IUserManager that the plug-in registers.
using ModuleShared;
using SystemUserManagerPlugin;
using System;
using System.Linq;

namespace SystemUserManagerExample
{
    public static class Program
    {
        /// <summary>
        /// Exit codes: 0 when a command succeeds, 1 when it fails or `get` finds nobody, and 2 for
        /// an unknown command, which prints the usage line.
        /// </summary>
        public static int Main(string[] args)
        {
            var os = OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux;
            var features = new FeatureManager();
            // The manager is requested only after Init, because Init is where the plug-in
            // registers it. The WebMethodsBase that Init hands back is discarded.
            new PluginMain(Utilities.DefaultLogger, features, os).Init(out _);
            var manager = features.RequestFeature<IUserManager>();

            // With no arguments, the command is "" and goes to the usage branch. With no NAME, the
            // name is null.
            var command = args.Length > 0 ? args[0] : "";
            var name    = args.Length > 1 ? args[1] : null;
            // One SystemUser is built from NAME and the optional FULLNAME, and whichever write
            // command runs is given that same object.
            var user    = new SystemUser { Username = name, FullName = args.Length > 2 ? args[2] : "" };
            bool done;

            switch (command)
            {
                case "list":
                    foreach (var u in manager.Users)
                        Console.WriteLine(Describe(u));
                    return 0;
                case "get":
                    var found = manager.GetUser(name);
                    Console.WriteLine(found == null ? $"No such user: {name}" : Describe(found));
                    return found == null ? 1 : 0;
                case "create":
                    // HOMEBASE has to be set before CreateUser is called, since the tests expect
                    // the new home at HOMEBASE joined with the user name.
                    if (args.Length > 3)
                        manager.UserHomeBase = args[3];
                    done = manager.CreateUser(user);
                    break;
                case "remove":
                    // The flag is looked for at any position, so `remove bob --delete-files` and
                    // `remove --delete-files bob` both set it. In the second form, though, the
                    // name becomes "--delete-files".
                    done = manager.RemoveUser(user, args.Contains("--delete-files"));
                    break;
                case "disable":
                    done = manager.DisableUser(user);
                    break;
                case "enable":
                    done = manager.EnableUser(user);
                    break;
                // This case matches only on the Linux manager. On any other platform, "groups"
                // falls through to the usage branch and returns 2.
                case "groups" when manager is LinuxUserManager linux:
                    linux.RefreshGroups();
                    foreach (var g in linux.Groups)
                        Console.WriteLine($"{g.Name}\t{g.GroupId}\t{g.Members}");
                    return 0;
                default:
                    Console.WriteLine("Usage: list | get NAME | create NAME [FULLNAME [HOMEBASE]] | remove NAME [--delete-files] | disable NAME | enable NAME | groups");
                    return 2;
            }

            // Only create, remove, disable and enable reach this line. Their boolean result
            // becomes exit code 0 or 1.
            Console.WriteLine($"{command} {name}: " + (done ? "done" : "failed"));
            return done ? 0 : 1;
        }

        /// <summary>
        /// Prints one tab-separated line per user: name, ID, full name, home directory.
        /// </summary>
        private static string Describe(SystemUser User)
        {
            return $"{User.Username}\t{User.UserID}\t{User.FullName}\t{User.HomeDirectory}";
        }
    }
}
