using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The policy tests write HKLM and the flow tests read it, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace CyvaRix.WebSetup.Tests
{
    static class Machine
    {
        // The repository's stubs/run/www, where stubs/origin.sh serves the stand-in release.
        internal static readonly string Www = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/run/www"));

        // Mono keeps HKLM under MONO_REGISTRY_PATH, read once at the first registry access.
        [ModuleInitializer]
        internal static void UseTestRegistry()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        internal static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cyvarix-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static void Shell(string script, string dir)
        {
            ProcessStartInfo start = new ProcessStartInfo("bash", "-euo pipefail")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process shell = Process.Start(start))
            {
                shell.StandardInput.Write("exec 2>&1\n" + script);
                shell.StandardInput.Close();
                string output = shell.StandardOutput.ReadToEnd();
                shell.WaitForExit();
                if (shell.ExitCode != 0) throw new Exception(output);
            }
        }
    }
}
