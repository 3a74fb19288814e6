/*
 * Writes license and instance settings under a HKEY_LOCAL_MACHINE SOFTWARE subkey, chosen by how
 * many arguments are given, and reports the outcome only through the exit code: 0 on success, 1 on
 * any rejected input or exception. With one argument it reads a key, its length and a rights level
 * from a text file. With three arguments it takes the same values from the command line. With two
 * arguments it sets or removes a single numbered instance value.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace GTUtils
{
    class Program
    {
        static int Main(string[] args)
        {
            int Nb = -1;
            string Path = "";

            // Zero or more than three arguments are rejected before any registry access.
            if ((args.Length < 1) || (args.Length > 3)) { return 1; }

            if (args.Length == 1)
            {
                string FileName = args[0];
                try
                {
                    // Expected file layout is three lines: key length, key text, rights level.
                    StreamReader FichTxt = File.OpenText(FileName);
                    string LineNb = FichTxt.ReadLine();
                    // If the file has only one line, LineGTKey is null and the length check
                    // throws, which the catch turns into exit code 1.
                    string LineGTKey = FichTxt.ReadLine();
                    string LineRights = FichTxt.ReadLine();
                    if (!int.TryParse(LineNb, out Nb)) { return 1; }
                    // The declared length must match the key exactly, e.g. "5" then "ABCDE"
                    // passes, but "5" then "ABCD" fails.
                    if (LineGTKey.Length != Nb) { return 1; }
                    // Nb is reused here, now holding the rights level instead of the key length.
                    if (!int.TryParse(LineRights, out Nb)) { return 1; }
                    if ((Nb != 1) && (Nb != 2)) { return 1; }

                    // OpenSubKey returns null when the key is absent, so a missing key ends in the
                    // catch and exit code 1.
                    Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Soldebex\GTServer", true).SetValue("LicRight", LineGTKey, RegistryValueKind.String);
                    // Rights level 2 also removes every Inst0 to Inst63 value, the same slot range
                    // the two-argument mode accepts.
                    if (Nb == 2)
                    {
                        RegistryKey KeyInst = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Soldebex\GTServer", true).CreateSubKey("Instances");
                        for (int k = 0; k < 64; k++)
                        {
                            string KeyVal = "Inst" + k.ToString();
                            if (KeyInst.GetValue(KeyVal) != null) { KeyInst.DeleteValue(KeyVal); }
                        }
                    }
                    return 0;
                }
                catch { return 1; }
            }
            else if (args.Length == 3)
            {
                Path = args[0];
                if (!int.TryParse(args[1], out Nb)) { return 1; }
                // Same length-prefix check as the file mode, applied to the first argument.
                if (Path.Length != Nb) { return 1; }
                if (!int.TryParse(args[2], out Nb)) { return 1; }
                if ((Nb != 1) && (Nb != 2)) { return 1; }

                try
                {
                    Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Soldebex\GTServer", true).SetValue("LicRight", Path, RegistryValueKind.String);
                    if (Nb == 2)
                    {
                        RegistryKey KeyInst = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Soldebex\GTServer", true).CreateSubKey("Instances");
                        for (int k = 0; k < 64; k++)
                        {
                            string KeyVal = "Inst" + k.ToString();
                            if (KeyInst.GetValue(KeyVal) != null) { KeyInst.DeleteValue(KeyVal); }
                        }
                    }
                    return 0;
                }
                catch { return 1; }
            }
            else
            {
                if (!int.TryParse(args[0], out Nb)) { return 1; }
                // Slot numbers are limited to 0 through 63.
                if ((Nb < 0) || (Nb >= 64)) { return 1; }
                Path = args[1];

                try
                {
                    RegistryKey KeyInst = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Soldebex\GTServer", true).CreateSubKey("Instances");
                    string KeyVal = "Inst" + Nb.ToString();
                    // An argument of exactly two backslashes means delete the slot rather than
                    // store a path.
                    if (Path == "\\\\")
                    {
                        if (KeyInst.GetValue(KeyVal) != null) { KeyInst.DeleteValue(KeyVal); }
                    }
                    else { KeyInst.SetValue(KeyVal, Path, RegistryValueKind.String); }
                    return 0;
                }
                catch (Exception Ex)
                {
                    // This is the only branch that prints the exception text before failing.
                    Console.WriteLine(Ex.Message);
                    return 1;
                }
            }
        }
    }
}
