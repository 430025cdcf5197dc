/*
 * Runs the built InstallPrepTool.exe under mono as the README's start command does, each test with
 * its own registry (Mono's file store), Program Files and windir folders, and the Windows
 * Installer stand-in from stubs/ on PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace InstallPrepTool.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose after it, so each test gets its
    /// own GUID-named root and shares no registry, folders, log or args.txt with another test.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string UNINSTALL = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private const string NET_SERVICE_CLASS = "SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E974-E325-11CE-BFC1-08002BE10318}";
        /// <summary>
        /// BIN is the test output folder: Run starts InstallPrepTool.exe from it and finds the
        /// stubs folder four levels above it.
        /// </summary>
        private static readonly string BIN = AppDomain.CurrentDomain.BaseDirectory;

        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// log and errors are only filled by Run, so a test reads them after calling Run: log is
        /// the whole of logs/prep.txt, and errors is everything the tool wrote to stderr.
        /// </summary>
        private string log;
        private string errors;

        public ProgramTests()
        {
            Directory.CreateDirectory(root);
            // Every Windows machine has the Uninstall key, and Program reads it without a check.
            AddRegistryKey(UNINSTALL);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string InRoot(string path)
        {
            return Path.Combine(root, path);
        }

        // Mono's registry store keeps each key as a folder, its values in a values.xml.
        private string RegistryFolder(string key)
        {
            // The key name is lowercased and its backslashes become slashes, so UNINSTALL maps to
            // registry/LocalMachine/software/microsoft/windows/currentversion/uninstall under
            // root.
            return Path.Combine(InRoot("registry/LocalMachine"), key.ToLower().Replace('\\', '/'));
        }

        private void AddRegistryKey(string key, params string[] namesAndValues)
        {
            var folder = RegistryFolder(key);
            Directory.CreateDirectory(folder);
            // The arguments come in pairs, a name at an even index and its value after it. An odd
            // count throws at i + 1. With no pairs, an empty values element is written, as the
            // constructor does for the Uninstall key.
            var values = "";
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                // Names and values go into the XML as given, with no escaping, so they must not
                // hold XML markup characters.
                values += String.Format("<value name=\"{0}\" type=\"string\">{1}</value>", namesAndValues[i], namesAndValues[i + 1]);
            }
            // Calling this again for the same key overwrites its values.xml rather than adding to
            // it.
            File.WriteAllText(Path.Combine(folder, "values.xml"), "<values>" + values + "</values>");
        }

        private bool RegistryKeyExists(string key)
        {
            // Only the key's folder is checked, so a key the tool deleted shows up as a missing
            // folder.
            return Directory.Exists(RegistryFolder(key));
        }

        private void AddProduct(string code, string displayName, string uninstallCode)
        {
            AddRegistryKey(UNINSTALL + "\\" + code, "DisplayName", displayName, "UninstallString", "MsiExec.exe /X" + uninstallCode);
        }

        // An uninstaller that isn't MsiExec: a script that notes the arguments it was run with.
        private string AddUninstaller(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InRoot(path)));
            // Each run of the script appends one line, its arguments in brackets, to args.txt
            // relative to its working directory. The tests read that file from root, which Run
            // sets as the tool's working directory.
            File.WriteAllText(InRoot(path), "#!/bin/sh\necho \"[$*]\" >> args.txt\n");
            // Waiting for chmod makes sure the script is executable before the tool tries to run
            // it.
            Process.Start("chmod", "+x \"" + InRoot(path) + "\"").WaitForExit();
            return InRoot(path);
        }

        private int Run(params string[] args)
        {
            // Each argument is wrapped in single quotes so backslashes and spaces reach the tool
            // unchanged, for example 'LOG=logs\prep.txt' 'bogus'. With no arguments this still
            // passes one empty argument.
            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(BIN, "InstallPrepTool.exe") + "\" '" + String.Join("' '", args) + "'");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = true;
            startInfo.WorkingDirectory = root;
            startInfo.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(BIN, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");
            // MONO_IOMAP=all lets Mono resolve the tool's Windows-style paths, such as
            // logs\prep.txt and the backslash joins under ProgramFiles and windir, to the real
            // folders.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = InRoot("registry");
            startInfo.EnvironmentVariables["ProgramFiles"] = InRoot("pf");
            startInfo.EnvironmentVariables["windir"] = InRoot("windows");
            var process = Process.Start(startInfo);
            // Reading stderr to the end before WaitForExit keeps the child from blocking on a full
            // pipe.
            errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // Every test passes LOG=logs\prep.txt. Without it this read would throw, because the
            // file would not exist.
            log = File.ReadAllText(InRoot("logs/prep.txt"));
            return process.ExitCode;
        }

        [Fact]
        public void LogArgumentSendsAllOutputToTheFileAndUnknownArgumentsToStderr()
        {
            Assert.Equal(0, Run("LOG=logs\\prep.txt", "bogus"));
            Assert.Contains("Unknown argument \"bogus\"", errors);
            // The TextLogger's lines land in the file too, here those of the absent data folders.
            Assert.Contains("Not present: " + InRoot("pf") + "\\Killer Networking\\Killer Network Manager", log);
            Assert.Contains("otherChanges is now: 0", log);
            Assert.EndsWith("Returning: 0 to Installshield." + Environment.NewLine, log);
        }

        [Fact]
        public void StrandedProductsAreUninstalledAndCleanupGoesOn()
        {
            AddProduct("{11111111-1111-1111-1111-111111111111}", "Killer Network Manager", "{11111111-1111-1111-1111-111111111111}");
            AddProduct("{22222222-2222-2222-2222-222222222222}", "Acme Killer Toolbox", "{22222222-2222-2222-2222-222222222222}");
            AddProduct("{33333333-3333-3333-3333-333333333333}", "Other Product", "{33333333-3333-3333-3333-333333333333}");
            // A quoted path with spaces, and a bare path, run as written, with no msiexec switches.
            AddRegistryKey(UNINSTALL + "\\AcmeKillerTools", "DisplayName", "Acme Killer Tools", "UninstallString", "\"" + AddUninstaller("Killer Uninstaller/uninst") + "\" /S");
            AddRegistryKey(UNINSTALL + "\\AcmeKillerLite", "DisplayName", "Acme Killer Lite", "UninstallString", AddUninstaller("uninst"));

            Assert.Equal(0, Run("LOG=logs\\prep.txt"));
            Assert.False(RegistryKeyExists(UNINSTALL + "\\{11111111-1111-1111-1111-111111111111}"));
            Assert.False(RegistryKeyExists(UNINSTALL + "\\{22222222-2222-2222-2222-222222222222}"));
            Assert.True(RegistryKeyExists(UNINSTALL + "\\{33333333-3333-3333-3333-333333333333}"));
            var uninstallerArgs = File.ReadAllText(InRoot("args.txt"));
            // The quoted path with spaces ran and got /S. The bare path ran and got no arguments,
            // which the script writes as [].
            Assert.Contains("[/S]\n", uninstallerArgs);
            Assert.Contains("[]\n", uninstallerArgs);
            // The message appears even though three products matched, because the uninstalls
            // removed them before the check.
            Assert.Contains("No installations appear to be present. Starting cleanup...", log);
        }

        [Fact]
        public void ListedProductThatStaysRegisteredStopsTheCleanup()
        {
            AddProduct("{11111111-1111-1111-1111-111111111111}", "Killer Network Manager", "{99999999-9999-9999-9999-999999999999}");
            // An entry with no UninstallString can't be uninstalled, and stays registered too.
            AddRegistryKey(UNINSTALL + "\\{44444444-4444-4444-4444-444444444444}", "DisplayName", "Killer Network Manager");
            Directory.CreateDirectory(InRoot("pf/Killer Networking/Killer Network Manager"));

            // -1, as a Unix exit status shows it.
            Assert.Equal(255, Run("LOG=logs\\prep.txt"));
            Assert.Contains("Detected \"Killer Network Manager\" is installed. Cleanup will not be performed", log);
            Assert.True(Directory.Exists(InRoot("pf/Killer Networking/Killer Network Manager")));
        }

        [Fact]
        public void FilterDriverRemovalRequiresAReboot()
        {
            AddRegistryKey(NET_SERVICE_CLASS + "\\0001", "DriverDesc", "Killer Bandwidth Control Filter Driver");
            Directory.CreateDirectory(InRoot("windows/INF"));
            File.WriteAllText(InRoot("windows/INF/oem3.inf"), "DriverDesc = \"Killer Bandwidth Control Filter Driver\"");
            File.WriteAllText(InRoot("windows/INF/oem3.pnf"), "");

            // Ten is what the tool returns once filter-driver pieces are removed; the runs that
            // remove nothing or only data folders return 0.
            Assert.Equal(10, Run("LOG=logs\\prep.txt"));
            Assert.False(RegistryKeyExists(NET_SERVICE_CLASS + "\\0001"));
            // An empty folder shows that oem3.pnf went with oem3.inf.
            Assert.Empty(Directory.GetFiles(InRoot("windows/INF")));
            Assert.Contains("Removed component 0001: Killer Bandwidth Control Filter Driver", log);
            Assert.Contains("Removed from the driver cache: ", log);
        }

        [Fact]
        public void UnrelatedComponentsAndInfFilesAreLeftAlone()
        {
            AddRegistryKey(NET_SERVICE_CLASS + "\\0002", "DriverDesc", "QoS Packet Scheduler");
            Directory.CreateDirectory(InRoot("windows/INF"));
            File.WriteAllText(InRoot("windows/INF/oem4.inf"), "DriverDesc = \"QoS Packet Scheduler\"");

            // Both the registry match and the INF match look for "Bandwidth Control Filter" as a
            // substring, which "QoS Packet Scheduler" lacks, so nothing is removed.
            Assert.Equal(0, Run("LOG=logs\\prep.txt"));
            Assert.True(RegistryKeyExists(NET_SERVICE_CLASS + "\\0002"));
            Assert.True(File.Exists(InRoot("windows/INF/oem4.inf")));
        }

        [Fact]
        public void OldDataFoldersAreRemovedWithoutAReboot()
        {
            Directory.CreateDirectory(InRoot("pf/Talvavan Pritebex/Killer Network Manager/data"));
            Directory.CreateDirectory(InRoot("pf/Killer Networking/Killer Network Manager"));

            Assert.Equal(0, Run("LOG=logs\\prep.txt"));
            Assert.False(Directory.Exists(InRoot("pf/Talvavan Pritebex/Killer Network Manager")));
            Assert.False(Directory.Exists(InRoot("pf/Killer Networking/Killer Network Manager")));
            // Each removed folder adds one to otherChanges, which gives 2 here, yet the exit code
            // stays 0.
            Assert.Contains("otherChanges is now: 2", log);
        }
    }
}
