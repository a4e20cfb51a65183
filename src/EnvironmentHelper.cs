/*
 * Holds the registry paths, download addresses and two process-wide flags used across the program.
 * Registry paths sit under HKEY_LOCAL_MACHINE, and the helpers return keys that the caller must
 * dispose. Each of the three download addresses switches to a test location when the running App's
 * TestUri flag is set. Application settings are stored as string values under the main program
 * key.
 */
using System.Windows;

namespace ObdeDor
{
    internal static class EnvironmentHelper
    {
        public static bool IsLogEnabled { get; set; }
        public static bool CanManualUpgrade { get; set; }

        public static string DockWorksLiving
        {
            // On a 64-bit OS, WOW6432Node\ is inserted after SOFTWARE\, which selects the 32-bit
            // view of the registry; otherwise nothing is inserted. DockWorksRegistryKeyPath builds
            // its path the same way.
            get { return string.Format(@"SOFTWARE\{0}Melvebex\DockWorksStatus", System.Environment.Is64BitOperatingSystem ? @"WOW6432Node\" : ""); }
        }
        /// <summary>
        /// OpenSubKey returns null when the key does not exist; NewLivingKey creates the key
        /// instead.
        /// </summary>
        public static Microsoft.Win32.RegistryKey OpenLivingKey(bool writable)
        {
            return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(DockWorksLiving, writable);
        }
        public static Microsoft.Win32.RegistryKey NewLivingKey(bool writable)
        {
            return Microsoft.Win32.Registry.LocalMachine.CreateSubKey(DockWorksLiving, writable);
        }

        public static string DockWorksRegistryKeyPath
        {
            get { return string.Format(@"SOFTWARE\{0}Melvebex\DockWorks", System.Environment.Is64BitOperatingSystem ? @"WOW6432Node\" : ""); }
        }
        public static Microsoft.Win32.RegistryKey OpenDockWorksRegistryKey(bool writable)
        {
            return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(DockWorksRegistryKeyPath, writable);
        }

        public static string MelvebexWorksUri()
        {
            // Application.Current must be an App; otherwise the cast gives null and reading
            // TestUri throws.
            if ((Application.Current as App).TestUri)
                return "https://downloads.example/extranetassets/test/dockworks/win/installDockWorks.zip";
            
            return "https://downloads.example/software/version/dockworks/win/installDockWorks.zip";
        }

        public static string MelvebexWorksVersionUri()
        {
            if ((Application.Current as App).TestUri)
                return "https://downloads.example/extranetassets/test/dockworks/win/DockWrksver.txt";

            return "https://downloads.example/software/version/dockworks/win/DockWrksver.txt";
        }

        public static string DockWorksPatchUri()
        {
            if ((Application.Current as App).TestUri)
                return "https://downloads.example/extranetassets/test/dockworks/win/DockWorksPatch.zip";

            return "https://downloads.example/software/version/dockworks/win/DockWorksPatch.zip";
        }

        /// <summary>
        /// The DockWorks key must exist, because OpenSubKey returns null for a missing key. A
        /// missing value, or one that is not a string, gives null.
        /// </summary>
        public static string ReadApplicationSetting(string name)
        {
            using (var key = OpenDockWorksRegistryKey(false))
            {
                return key.GetValue(name) as string;
            }
        }
        /// <summary>
        /// Opening this key for writing needs write access to HKEY_LOCAL_MACHINE. A string value is
        /// stored as a registry string.
        /// </summary>
        public static void UpdateApplicationSetting(string name, string value)
        {
            using (var key = OpenDockWorksRegistryKey(true))
            {
                key.SetValue(name, value);
            }
        }
    }
}
