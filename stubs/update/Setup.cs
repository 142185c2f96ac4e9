// Stand-in: the program's installer, Setup.exe in the setup archive of the update stand-in
// (update.sh), which is not rebuilt. update.sh up compiles this file with Mono's mcs, with the
// version it stands in for and the path of its log filled in. It installs nothing: it adds one
// line to that log, that it ran, with its arguments and that version, and exits.
using System;
using System.IO;

namespace EDUpdateStandIn
{
    public static class Setup
    {
        private const string _Version = "@VERSION@";
        private const string _Log = "@LOG@";

        public static void Main(string[] Args)
        {
            File.AppendAllText(_Log, DateTime.Now.ToString("s") + " Setup.exe ran for version " + _Version +
                ", arguments: [" + string.Join(" ", Args) + "]\n");
        }
    }
}
