/*
 * Removes the bandwidth control filter driver: its network service components from NetCFG's
 * class key in the registry, and its oem*.inf packages from the driver cache in %windir%\INF.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Talvavan.InstallUtilities
{
    public static class FilterDriverCleaner
    {
        private const string NET_SERVICE_CLASS = "SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E974-E325-11CE-BFC1-08002BE10318}";
        private const string DRIVER_DESC = "DriverDesc";
        private const string FILTER_DRIVER_NAME = "Bandwidth Control Filter";

        /// <summary>
        /// Deletes each component subkey whose DriverDesc names the filter driver and returns how
        /// many were removed.
        /// </summary>
        public static int RemoveFilterDriverFromNetCFG(TextLogger logger, bool verbose)
        {
            var classKey = Registry.LocalMachine.OpenSubKey(NET_SERVICE_CLASS, true);
            if (classKey == null)
            {
                return 0;
            }

            int removed = 0;
            foreach (var subKeyName in classKey.GetSubKeyNames())
            {
                var subKey = classKey.OpenSubKey(subKeyName);
                var driverDesc = subKey.GetValue(DRIVER_DESC, "").ToString();
                subKey.Close();
                if (verbose)
                {
                    logger.Log("Checking component {0}: {1}", subKeyName, driverDesc);
                }
                if (driverDesc.Contains(FILTER_DRIVER_NAME))
                {
                    classKey.DeleteSubKeyTree(subKeyName);
                    logger.Log("Removed component {0}: {1}", subKeyName, driverDesc);
                    removed++;
                }
            }
            classKey.Close();
            return removed;
        }

        /// <summary>
        /// Deletes each oem*.inf that names the filter driver, with its .pnf, and returns how many
        /// INF files were removed.
        /// </summary>
        public static int RemoveFilterDriverFromCache(TextLogger logger)
        {
            var infFolder = String.Format("{0}\\INF", Environment.GetEnvironmentVariable("windir"));
            if (!Directory.Exists(infFolder))
            {
                return 0;
            }

            int removed = 0;
            foreach (var infFile in Directory.GetFiles(infFolder, "oem*.inf"))
            {
                if (File.ReadAllText(infFile).Contains(FILTER_DRIVER_NAME))
                {
                    File.Delete(infFile);
                    File.Delete(Path.ChangeExtension(infFile, ".pnf"));
                    logger.Log("Removed from the driver cache: {0}", infFile);
                    removed++;
                }
            }
            return removed;
        }
    }
}
