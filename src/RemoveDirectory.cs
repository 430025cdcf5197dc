/*
 * Removes the old install folders of the network manager, the two that Program names, under the
 * Program Files folder that the ProgramFiles environment variable gives.
 */
using System;
using System.IO;

namespace Talvavan.InstallUtilities
{
    public static class RemoveDirectory
    {
        private static string[] KILLER_DATA_FOLDERS =
        {
            "Talvavan Pritebex\\Killer Network Manager",
            "Killer Networking\\Killer Network Manager",
        };

        /// <summary>
        /// Deletes each folder with all it holds and returns how many were removed. A folder that
        /// can't be removed is logged and not counted.
        /// </summary>
        public static int CleanKillerData(TextLogger logger)
        {
            int removed = 0;
            foreach (var folder in KILLER_DATA_FOLDERS)
            {
                var path = String.Format("{0}\\{1}", Environment.GetEnvironmentVariable("ProgramFiles"), folder);
                if (!Directory.Exists(path))
                {
                    logger.Log("Not present: {0}", path);
                    continue;
                }
                try
                {
                    Directory.Delete(path, true);
                    logger.Log("Removed: {0}", path);
                    removed++;
                }
                catch (Exception e)
                {
                    logger.Log("Could not remove {0}: {1}", path, e.Message);
                }
            }
            return removed;
        }
    }
}
