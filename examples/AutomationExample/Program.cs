/*
 * Turns four command-line arguments into a ConnectionInfo, makes one CmdListModel.Execute call,
 * and prints a count line followed by one tab-separated line per model. The exit code is 2 for bad
 * arguments, 1 for any exception and 0 on success.
 */
using System;
using System.Collections.Generic;
using Soldebex.Automation;

namespace Soldebex.Automation.Example
{
    /// <summary>
    /// Lists the models of a GTServer instance through SoldebexAutomation.
    /// Usage: AutomationExample.exe host port login password
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] AArgs)
        {
            int lPort;
            // A port that does not parse as an int, for example "80a", is treated like a wrong
            // argument count.
            if (AArgs.Length != 4 || !int.TryParse(AArgs[1], out lPort))
            {
                Console.Error.WriteLine("Usage: AutomationExample.exe host port login password");
                return 2;
            }

            ConnectionInfo lInfo = new ConnectionInfo(AArgs[0], lPort, AArgs[2], AArgs[3]);
            try
            {
                // Logon, list, logout: one TCP connection per request.
                List<GtModel> lModels = CmdListModel.Execute(lInfo);
                Console.WriteLine("{0} model(s)", lModels.Count);
                foreach (GtModel lModel in lModels)
                {
                    Console.WriteLine("{0}\t{1}\t{2}\tproject {3}", lModel.Id, lModel.Name, lModel.Type, lModel.ProjectId);
                }
                return 0;
            }
            catch (ECommandException e)
            {
                // This catch has to stay before the general one, or the ErrorCode would never be
                // printed.
                Console.Error.WriteLine("Server error {0}: {1}", e.ErrorCode, e.Message);
                return 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0}: {1}", e.GetType().Name, e.Message);
                return 1;
            }
        }
    }
}
