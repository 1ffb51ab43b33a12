// Stand-in for the WebDriverManager package off Windows. The package's .NET Framework build only fetches a
// Windows chromedriver from a download server that no machine here reaches; this one uses the chromedriver on
// PATH (Debian's chromium-driver) and points Selenium at its own Linux selenium-manager in the program's folder.
using System;
using System.IO;
using System.Runtime.InteropServices;
using WebDriverManager.DriverConfigs.Impl;

namespace WebDriverManager.DriverConfigs.Impl
{
    public class ChromeConfig
    {
    }
}

namespace WebDriverManager.Helpers
{
    public static class VersionResolveStrategy
    {
        public const string Latest = "Latest";
    }
}

namespace WebDriverManager
{
    public class DriverManager
    {
        public string SetUpDriver(ChromeConfig config, string version)
        {
            string driverPath = null;
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (dir.Length > 0 && File.Exists(Path.Combine(dir, "chromedriver")))
                {
                    driverPath = Path.Combine(dir, "chromedriver");
                    break;
                }
            }
            if (driverPath == null)
                throw new FileNotFoundException("chromedriver not found on PATH (install chromium-driver)");

            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SE_MANAGER_PATH")))
            {
                var runtime = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64";
                Environment.SetEnvironmentVariable("SE_MANAGER_PATH",
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtimes", runtime, "native", "selenium-manager"));
            }
            return driverPath;
        }
    }
}
