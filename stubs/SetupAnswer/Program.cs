// Stand-in for SetupAnswer.exe, the installer of the questionnaire client that GTServer hands to its
// clients from its own folder (GTEnvironment.PathSetupAnswer): command 6 answers this file's version,
// command 7 its bytes. Built with the common version of Directory.Build.props and copied beside
// GTServer.exe; it installs nothing and only says what it is.
using System;

namespace Soldebex.Stubs.SetupAnswer
{
    static class Program
    {
        static int Main()
        {
            Console.WriteLine("SetupAnswer stand-in: the questionnaire client's installer is not part of this checkout.");
            return 0;
        }
    }
}
