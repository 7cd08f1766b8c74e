// Stand-in for AMP's SDK (ModuleShared): only the members that the plug-in and its example call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ModuleShared
{
    public abstract class AMPPlugin
    {
        public abstract void Init(out WebMethodsBase APIMethods);
    }

    public class WebMethodsBase
    {
    }

    public enum SupportedOS
    {
        Windows,
        Linux,
        OSX
    }

    public interface ILogger
    {
        void Warning(string message);
        void WriteException(Exception ex);
    }

    public class ConsoleLogger : ILogger
    {
        public void Warning(string message)
        {
            Console.Error.WriteLine("Warning: " + message);
        }

        public void WriteException(Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
    }

    public interface IFeatureManager
    {
        void RegisterFeature(object feature);
    }

    public class FeatureManager : IFeatureManager
    {
        private readonly List<object> features = new List<object>();

        public void RegisterFeature(object feature)
        {
            features.Add(feature);
        }

        public T RequestFeature<T>()
        {
            return features.OfType<T>().FirstOrDefault();
        }
    }

    public static class Utilities
    {
        public static ILogger DefaultLogger { get; } = new ConsoleLogger();

        public static int RunUtility(string utility, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(utility, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
