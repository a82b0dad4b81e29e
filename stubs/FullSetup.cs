// Stand-in for a release's full setup (CyvaRixSetup.exe in the release that
// stubs/origin.sh builds and signs): records that it started and from which
// folder, then exits.
using System;
using System.IO;

static class FullSetup
{
    static void Main()
    {
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "CyvaRixFullSetup.log"),
            "started from " + AppDomain.CurrentDomain.BaseDirectory + Environment.NewLine);
    }
}
