/*
 * Picks a platform-specific user manager and registers it as a feature when the plugin starts. The
 * constructor stores the feature registry and the current platform. Init exposes no web API
 * methods and hands the factory's result to the registry.
 */
using ModuleShared;
using System;

namespace SystemUserManagerPlugin
{
    public class PluginMain : AMPPlugin
    {
        private readonly IFeatureManager features;
        private readonly SupportedOS             os;

        public PluginMain(ILogger log, IFeatureManager features, SupportedOS currentPlatform)
        {
            this.features = features;
            this.os       = currentPlatform;
        }

        public override void Init(out WebMethodsBase APIMethods)
        {
            APIMethods = null;
            features.RegisterFeature(GetPlatformUserManager());
        }

        private IUserManager GetPlatformUserManager()
        {
            switch (os)
            {
                case SupportedOS.Windows: return new WindowsUserManager();
                case SupportedOS.Linux:
                // Linux and OSX both use the passwd-based manager. Its constructor throws
                // FileNotFoundException if /etc/passwd is missing, so Init fails in that case.
                case SupportedOS.OSX:     return new LinuxUserManager();
                default: throw new PlatformNotSupportedException();
            }
        }
    }
}
