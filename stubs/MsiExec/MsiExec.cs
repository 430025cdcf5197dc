/*
 * Stand-in for Windows Installer (msiexec), which can't be had here. It keeps its products under
 * the HKLM Uninstall key, as Program reads them:
 *   MsiExec.exe /i "Display Name"   registers a product and prints its new code
 *   MsiExec.exe /X{code} /qn ...    removes that product; an unknown code exits with 1605
 */
using System;
using Microsoft.Win32;

namespace MsiExec
{
    class MsiExec
    {
        private const string UNINSTALL_KEY = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private const int ERROR_UNKNOWN_PRODUCT = 1605;

        static int Main(string[] args)
        {
            var uninstallKey = Registry.LocalMachine.CreateSubKey(UNINSTALL_KEY);
            if (args.Length > 1 && args[0] == "/i")
            {
                var code = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                var product = uninstallKey.CreateSubKey(code);
                product.SetValue("DisplayName", args[1]);
                product.SetValue("UninstallString", "MsiExec.exe /X" + code);
                product.Close();
                Console.WriteLine(code);
                return 0;
            }
            if (args.Length > 0 && args[0].StartsWith("/X"))
            {
                var code = args[0].Substring(2);
                var product = uninstallKey.OpenSubKey(code);
                if (product != null)
                {
                    Console.WriteLine("Removed {0} \"{1}\"", code, product.GetValue("DisplayName"));
                    product.Close();
                    uninstallKey.DeleteSubKeyTree(code);
                    return 0;
                }
                Console.WriteLine("Unknown product {0}", code);
                return ERROR_UNKNOWN_PRODUCT;
            }
            Console.Error.WriteLine("Usage: MsiExec.exe /i \"Display Name\" | /X{code} /qn");
            return 1;
        }
    }
}
