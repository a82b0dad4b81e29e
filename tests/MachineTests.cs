/*
 * Tests the checks that touch the operating system: the signature check through an open handle,
 * link refusal, the precedence of the network policy, and the workspace sweep. Signed runs a bash
 * script once that uses openssl to make a test root, then signs copies of the test assembly with
 * osslsigncode under different usages and adds the root to the system CA store. The policy test
 * writes HKLM and always deletes its key afterwards. The sweep test builds workspaces in each
 * state and checks which ones survive.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace CyvaRix.WebSetup.Tests
{
    // The jobs that rest on the stand-ins for wintrust.dll and kernel32.dll, the registry and the
    // temporary folder.
    public class MachineTests
    {
        // A test root that the machine trusts as the stand-in origin's is, and files signed under it.
        static readonly Lazy<string> Signed = new Lazy<string>(() =>
        {
            string dir = Machine.NewFolder();
            // Every signed variant is made from this unsigned copy of the assembly that holds
            // Trust.
            File.Copy(typeof(Trust).Assembly.Location, Path.Combine(dir, "unsigned.exe"));
            // sign() makes a key, a CSR and a certificate with the given extended usages under the
            // root, then signs unsigned.exe into $1.exe. The "signed" copy also carries the first
            // shipped profile usage, and "noprofile" lacks it. changed.exe overwrites the byte at
            // offset 1024 of a signed copy, so its signature no longer matches.
            Machine.Shell(@"
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj '/CN=CyvaRix Test Root' \
    -addext basicConstraints=critical,CA:true -keyout root.key -out root.crt
sign()
{
    openssl req -newkey rsa:2048 -nodes -subj /CN=CyvaRix -keyout $1.key -out $1.csr
    openssl x509 -req -in $1.csr -CA root.crt -CAkey root.key -CAcreateserial -days 2 \
        -extfile <(echo extendedKeyUsage=$2) -out $1.crt
    osslsigncode sign -certs $1.crt -key $1.key -in unsigned.exe -out $1.exe
}
sign signed codeSigning,1.3.6.1.4.1.311.97.1.0," + Trust.PublisherProfileEkus[0] + @"
sign noprofile codeSigning,1.3.6.1.4.1.311.97.1.0
cp signed.exe changed.exe
printf x | dd of=changed.exe bs=1 seek=1024 conv=notrunc
cp root.crt /usr/local/share/ca-certificates/cyvarix-test-root.crt
update-ca-certificates
", dir);
            // Lazy runs the script once, on the first Value, and every theory case shares the
            // folder.
            return dir;
        });

        [Theory]
        [InlineData("signed.exe", 0)]
        [InlineData("unsigned.exe", 71)]
        [InlineData("changed.exe", 71)]
        [InlineData("noprofile.exe", 71)]
        public void RequireNeedsAVerifiedSignatureOfTheProfile(string name, int code)
        {
            string path = Path.Combine(Signed.Value, name);
            // Opened with FileShare.Read as Install does. Code 0 means Require must return; every
            // other case must throw Refusal 71.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                if (code == 0) Trust.Require(path, file.SafeFileHandle, "setup");
                else Assert.Equal(code, Assert.Throws<Refusal>(
                    () => Trust.Require(path, file.SafeFileHandle, "setup")).Code);
        }

        [Theory]
        [InlineData("plain", true)]
        [InlineData("linked", false)]
        [InlineData("link/file", false)]
        public void PlainRefusesLinks(string name, bool accepted)
        {
            string dir = Machine.NewFolder();
            // "linked" gains a second hard link named twin, and "link/file" reaches a real file
            // through a symbolic link; Plain refuses both and accepts "plain", which has one link.
            Machine.Shell("echo x > plain; echo x > linked; ln linked twin; mkdir real; echo x > real/file;"
                + " ln -s real link", dir);
            string path = Path.Combine(dir, name);
            if (accepted) UpdateAuthority.Plain(path);
            else Assert.Throws<InvalidDataException>(() => UpdateAuthority.Plain(path));
        }

        /// <summary>
        /// With no registry value the file decides. A registry "true" or "false" overrides the
        /// file. An unknown file key, a non-boolean file value, or a registry value of "1" throws.
        /// </summary>
        [Theory]
        [InlineData(null, null, "allowed")]
        [InlineData("{\"offline_only\":true}", null, "off")]
        [InlineData("{\"disable_network\":true,\"endpoint\":\"x\"}", null, "off")]
        [InlineData("{\"offline_only\":true}", "false", "allowed")]
        [InlineData("{\"offline_only\":false}", "true", "off")]
        [InlineData("{\"offline\":true}", null, "throws")]
        [InlineData("{\"offline_only\":\"true\"}", null, "throws")]
        [InlineData(null, "1", "throws")]
        public void NetworkAllowedLetsThePolicyWinOverTheFile(string file, string policy, string expected)
        {
            // Passed where Prepare passes LocalApplicationData, so the file is read from this
            // fresh folder.
            string local = Machine.NewFolder();
            if (file != null)
            {
                Directory.CreateDirectory(Path.Combine(local, "CyvaRix"));
                File.WriteAllText(Path.Combine(local, "CyvaRix/entitlement-policy.json"), file);
            }
            try
            {
                if (policy != null)
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Policies\CyvaRix\Entitlement"))
                        key.SetValue("OfflineOnly", policy);
                if (expected == "throws")
                    Assert.Throws<InvalidDataException>(() => UpdateAuthority.NetworkAllowed(local));
                else
                    Assert.Equal(expected == "allowed", UpdateAuthority.NetworkAllowed(local));
            }
            finally
            {
                // The false argument means a missing key is not an error, so cases that wrote no
                // policy still clean up here.
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Policies\CyvaRix", false);
            }
        }

        [Fact]
        public void SweepRemovesOnlyWorkspacesOfFinishedRuns()
        {
            string root = Workspace.Root();
            string[] dirs = new string[4];
            for (int i = 0; i < dirs.Length; i++)
                dirs[i] = Path.Combine(root, Workspace.Prefix + Guid.NewGuid().ToString("N"));
            // finished gets a marker naming a dead process, live is only created, pending is
            // marked for handoff, and unmarked is a bare folder that Create never touched.
            string finished = dirs[0], live = dirs[1], pending = dirs[2], unmarked = dirs[3];
            Workspace.Create(finished);
            Workspace.Create(live);
            Workspace.Create(pending);
            Workspace.PrepareHandoff(pending);
            Directory.CreateDirectory(unmarked);
            // A real process is started and killed so its id and UTC start ticks name a run that
            // has ended; the marker is written as "id|ticks".
            using (Process gone = Process.Start("sleep", "60"))
            {
                long ticks = gone.StartTime.ToUniversalTime().Ticks;
                gone.Kill();
                gone.WaitForExit();
                File.WriteAllText(Path.Combine(finished, Workspace.Marker), gone.Id + "|" + ticks);
            }
            string target = Machine.NewFolder();
            File.WriteAllText(Path.Combine(target, "kept"), "x");
            // A symbolic link out of the doomed workspace; the survival of "kept" shows that the
            // sweep removes the link, not its target.
            Machine.Shell("ln -s " + target + " link", finished);

            Workspace.SweepStale(root);
            Assert.False(Directory.Exists(finished));
            Assert.True(File.Exists(Path.Combine(target, "kept")));
            foreach (string kept in new[] { live, pending, unmarked })
            {
                Assert.True(Directory.Exists(kept));
                // The sweep kept these three, so the test removes them itself.
                Workspace.Remove(kept);
            }
        }
    }
}
