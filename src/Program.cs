/*
 * Prepares a machine for a driver install. Main reads an optional LOG= argument and redirects all
 * console output, including the TextLogger used later, into that file. It then calls
 * uninstall_stranded before Clean. uninstall_stranded silently runs the uninstall command of each
 * matching product found under the HKLM Uninstall key. Clean then rescans that key and cleans
 * filter-driver and data leftovers only when none of the listed products remains. The order
 * matters because Clean must see the registry as it is after those uninstallers have exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using Talvavan.InstallUtilities;
using Microsoft.Win32;

namespace InstallPrepTool
{
    class Program
    {
        private const string LOG_ARG = "LOG=";
        //working off of Win registry
        private const string IS_INSTALLED_REGISTRY_BASE = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private const string IS_INSTALLED_DISPLAY_NAME = "DisplayName";
        private const string IS_INSTALLED_UNINSTALL = "UninstallString";
        /// <summary>
        /// Display names are compared whole and case-sensitively through List.Contains. Clean
        /// matches only these names, while UninstallFromReg also accepts any name containing
        /// "Killer".
        /// </summary>
        private static string[] DISPLAY_NAMES_TO_CHECK =
        {
            "Talvavan Pritebex 11AC Drivers",
            "Talvavan Pritebex Bandwidth Control Filter Driver",
            "Talvavan Pritebex Killer E220x Drivers",
            "Talvavan Pritebex Killer Network Manager",
            "Talvavan Pritebex Killer Wireless-N Drivers",
            "Killer Wireless-AC Drivers",
            "Killer Wireless-AC 1535 Drivers",
            "Killer Bandwidth Control Filter Driver",
            "Killer E220x Drivers",
            "Killer E240x Drivers",
            "Killer Ethernet Drivers",
            "Killer Network Manager",
            "Killer Wireless-N Drivers",
        };

        private static string PROGRAM_FILES_FOLDER = Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
        private static string TALVAVAN_INSTALLDIR = Path.GetFullPath(String.Format("{0}\\Talvavan Pritebex\\Killer Network Manager", PROGRAM_FILES_FOLDER));
        private static string KILLER_INSTALLDIR = Path.GetFullPath(String.Format("{0}\\Killer Networking\\Killer Network Manager", PROGRAM_FILES_FOLDER));
        
        /// <summary>
        /// These are the process exit codes returned to the installer: 0 means nothing needs a
        /// reboot, -1 means a listed product is still registered and cleanup was skipped, and 10
        /// means a reboot is needed.
        /// </summary>
        private const int RETURN_NO_ERROR = 0;
        private const int RETURN_ERROR = -1;
        private const int RETURN_REBOOT_REQUIRED = 10;

        static int Main(string[] args)
        {
            foreach (var arg in args)
            {
                if (arg != null)
                {
                    var argValue = arg.Trim();
                    if (argValue.StartsWith(LOG_ARG))
                    {
                        // Subtracting the length of "LOG=" turns the last backslash position
                        // into a Substring length. For example, "LOG=C:\logs\prep.txt" has
                        // startIndex 4 and its last backslash at 11, so endIndex is 7 and the
                        // directory is Substring(4,7), "C:\logs". With no backslash, endIndex goes
                        // negative and the folder is not created.
                        var startIndex = argValue.IndexOf("=") + 1;
                        var endIndex = argValue.LastIndexOf("\\") - LOG_ARG.Length;
                        if (startIndex > 0 && endIndex > 0)
                        {
                            String logFolder = argValue.Substring(startIndex, endIndex);
                            if (!Directory.Exists(logFolder))
                            {
                                Directory.CreateDirectory(logFolder);
                            }
                        }
                        // Splitting on "LOG=" with empty entries removed leaves the file path as
                        // the first element. After SetOut, every later Console.WriteLine goes to
                        // that file.
                        TextWriter tw = new StreamWriter(argValue.Split(new string[] { LOG_ARG }, StringSplitOptions.RemoveEmptyEntries)[0]);
                        Console.SetOut(tw);
                    }
                    else
                    {
                        Console.Error.WriteLine("\tUnknown argument \"{0}\"", argValue);
                    }
                }
            }

            uninstall_stranded();
            int returnCode = Clean();
            Console.WriteLine("Returning: {0} to Installshield.", returnCode);
            // Closing the redirected writer flushes the log file before the exit code is returned.
            Console.Out.Close();
            return returnCode;
            
        }

        private static int Clean()
        {
            var relevantInstallations = new List<string>(DISPLAY_NAMES_TO_CHECK);
            relevantInstallations.Sort();

            // This picks the registry view by OS bitness, as uninstall_stranded does, so it checks
            // the key that the uninstallers were run from. The first listed name found makes Clean
            // return RETURN_ERROR with no cleanup done.
            var registryKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32);
            registryKey = registryKey.OpenSubKey(IS_INSTALLED_REGISTRY_BASE);

            foreach (var subKeyName in registryKey.GetSubKeyNames())
            {
                Console.WriteLine("Checking: HLKM\\{0}\\{1}", IS_INSTALLED_REGISTRY_BASE, subKeyName);
                var subKey = registryKey.OpenSubKey(subKeyName);

                if (subKey.GetValueNames().Contains(IS_INSTALLED_DISPLAY_NAME))
                {
                    var displayName = subKey.GetValue(IS_INSTALLED_DISPLAY_NAME).ToString();
                    Console.WriteLine("DisplayName: {0}", displayName);

                    if (relevantInstallations.Contains(displayName))
                    {
                        Console.WriteLine("Detected \"{0}\" is installed. Cleanup will not be performed", displayName);
                        return RETURN_ERROR;
                    }
                }
                subKey.Close();
            }
            registryKey.Close();

            Console.WriteLine("No installations appear to be present. Starting cleanup...");

            var logger = new TextLogger(Console.Out);

            int changeCount = 0;
            int otherChanges = 0;
            // Only these two filter-driver results feed changeCount, which decides whether a
            // reboot is requested.
            changeCount += FilterDriverCleaner.RemoveFilterDriverFromNetCFG(logger, true);
            changeCount += FilterDriverCleaner.RemoveFilterDriverFromCache(logger);
            Console.WriteLine("otherChanges is now: {0}", otherChanges);
            Console.WriteLine("ChangeCount is now: {0}", changeCount);

            // Data removals are counted separately and only logged; they never change the return
            // code.
            otherChanges += RemoveDirectory.CleanKillerData(logger);
            Console.WriteLine("otherChanges is now: {0}", otherChanges);
            Console.WriteLine("ChangeCount is now: {0}", changeCount);

            // For example, two NetCFG removals and none from the cache give changeCount 2, so 10
            // is returned.
            if (changeCount > 0)
            {
                Console.WriteLine("{0} changes were made, a reboot is required", changeCount);
                return RETURN_REBOOT_REQUIRED;
            }

            Console.WriteLine("{0} changes were made that do not require reboot", otherChanges);
            Console.WriteLine("{0} changes were made, no reboot is required", changeCount);
            return RETURN_NO_ERROR;
        }


        private static void uninstall_stranded()
        {
            // The view follows the OS bitness rather than the process, so a 32-bit process on a
            // 64-bit OS still reads the 64-bit Uninstall key.
            if (!Environment.Is64BitOperatingSystem)
            {
                Console.WriteLine("32");
                UninstallFromReg(Microsoft.Win32.RegistryView.Registry32);
            }
            else
            {
                Console.WriteLine("64");
                UninstallFromReg(Microsoft.Win32.RegistryView.Registry64);
            }
        }

        private static void UninstallFromReg(Microsoft.Win32.RegistryView view)
        {
            var relevantInstallations = new List<string>(DISPLAY_NAMES_TO_CHECK);
            relevantInstallations.Sort();

            var registryKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
            registryKey = registryKey.OpenSubKey(IS_INSTALLED_REGISTRY_BASE);

            foreach (var subKeyName in registryKey.GetSubKeyNames())
            {
                var subKey = registryKey.OpenSubKey(subKeyName);

                if (subKey.GetValueNames().Contains(IS_INSTALLED_DISPLAY_NAME))
                {
                    var displayName = subKey.GetValue(IS_INSTALLED_DISPLAY_NAME).ToString();
                    
                    // Any entry whose name contains "Killer" is also uninstalled, even if it is
                    // not on the list.
                    // An entry without an UninstallString can't be uninstalled and is left for Clean.
                    if ((relevantInstallations.Contains(displayName) || displayName.Contains("Killer")) && subKey.GetValue(IS_INSTALLED_UNINSTALL) != null)
                    {
                        Console.WriteLine("Detected \"{0}\" is installed. Cleanup will be performed", displayName);
                        // The file name is the quoted part of the uninstall string, or else what
                        // stands before its first space; the rest are its arguments. For example,
                        // "MsiExec.exe /X{code}" becomes the file MsiExec.exe with arguments
                        // "/X{code} /qn REBOOT=ReallySuppress". These msiexec switches for a silent
                        // run with no reboot are added for MsiExec alone.
                        var uninstallCommand = subKey.GetValue(IS_INSTALLED_UNINSTALL).ToString();
                        var fileEnd = uninstallCommand.StartsWith("\"") ? uninstallCommand.IndexOf('"', 1) + 1 : uninstallCommand.IndexOf(' ');
                        if (fileEnd <= 0)
                        {
                            fileEnd = uninstallCommand.Length;
                        }

                        Process process = new Process();
                        ProcessStartInfo startInfo = new ProcessStartInfo();
                        // The "runas" verb asks for elevation, and it only takes effect when
                        // UseShellExecute is true.
                        startInfo.Verb = "runas";
                        startInfo.UseShellExecute = true;
                        startInfo.RedirectStandardOutput = false;
                        startInfo.FileName = uninstallCommand.Substring(0, fileEnd).Trim('"');
                        startInfo.Arguments = uninstallCommand.Substring(fileEnd).Trim();
                        if (Path.GetFileNameWithoutExtension(startInfo.FileName).Equals("MsiExec", StringComparison.OrdinalIgnoreCase))
                        {
                            startInfo.Arguments += " /qn REBOOT=ReallySuppress";
                        }
                        Console.WriteLine(startInfo.FileName + " " + startInfo.Arguments);
                        process.StartInfo = startInfo;
                        process.Start();
                        // Waiting for each uninstaller to exit makes them run one at a time. It
                        // also ensures all of them have finished before Main calls Clean.
                        // An uninstaller that has already exited, or has no window, has no input
                        // idle state to wait for.
                        try
                        {
                            process.WaitForInputIdle();
                        }
                        catch (InvalidOperationException)
                        {
                        }
                        process.WaitForExit();
                        process.Close();
                    }
                }
                subKey.Close();
            }
            registryKey.Close();
        }
    }
}
