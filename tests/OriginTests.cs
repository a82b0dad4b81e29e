/*
 * Runs the download path against the release that Machine.Www serves at UpdateAuthority.Origin.
 * Served reads that release's manifest from disk with the same arguments Download uses. Send's
 * response rules are checked against a one-shot HttpListener on a free loopback port. Install is
 * run end to end, and the started setup proves its start by appending to a temp log. A transport
 * that flips one byte shows that a changed member ends in Refusal 74 with the workspace removed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CyvaRix.WebSetup.Tests
{
    // The downloads and the start's flow, against the stand-in update origin (stubs/origin.sh).
    public class OriginTests
    {
        /// <summary>
        /// Every start appends to this one shared file, so the tests look for their own workspace
        /// path in it.
        /// </summary>
        static readonly string Log = Path.Combine(Path.GetTempPath(), "CyvaRixFullSetup.log");

        static UpdateRelease Served()
        {
            return UpdateAuthority.Read(File.ReadAllBytes(Path.Combine(Machine.Www, "stable/windows-x64/manifest.json")),
                UpdateAuthority.ManifestRsaXml, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), false);
        }

        [Fact]
        public void GetFetchesAMembersBytes()
        {
            // Same form Download requests: the artifact id folder, then the member path.
            string relative = UpdateAuthority.ArtifactId(Served()) + "/CyvaRixSetup.exe";
            WindowsUpdateTransport transport = new WindowsUpdateTransport(UpdateAuthority.Origin);
            MemoryStream target = new MemoryStream();
            long reported = 0;
            // The maximum is 1 MiB; the last reported count must equal the file's length.
            transport.Get(relative, target, 1 << 20, CancellationToken.None, count => reported = count);
            byte[] expected = File.ReadAllBytes(Path.Combine(Machine.Www, relative));
            Assert.Equal(expected, target.ToArray());
            Assert.Equal(expected.Length, reported);
            // A ".." segment in the relative path is refused with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => transport.Get("stable/../" + relative, target, 1 << 20,
                CancellationToken.None, count => { }));
        }

        /// <summary>
        /// All cases run with a maximum of 8. Only a 200 with 8 declared and 8 sent passes. A
        /// redirect, 9 bytes declared or chunked, 8 declared but 4 sent, or gzip encoding are
        /// refused.
        /// </summary>
        [Theory]
        [InlineData(200, 8, 8, null, true)]
        [InlineData(302, 8, 8, null, false)]
        [InlineData(200, 9, 9, null, false)]
        [InlineData(200, -1, 9, null, false)]
        [InlineData(200, 8, 4, null, false)]
        [InlineData(200, 8, 8, "gzip", false)]
        public async Task SendTakesOnlyAPlainBodyWithinItsMaximum(int status, long declared, int body, string encoding,
            bool accepted)
        {
            // Binding port 0 picks a free port, then the listener stops so HttpListener can take
            // the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                Task served = Task.Run(() =>
                {
                    HttpListenerResponse response = listener.GetContext().Response;
                    response.StatusCode = status;
                    if (status == 302) response.RedirectLocation = url + "elsewhere";
                    if (encoding != null) response.AddHeader("Content-Encoding", encoding);
                    if (declared < 0) response.SendChunked = true;
                    else response.ContentLength64 = declared;
                    response.OutputStream.Write(new byte[body], 0, body);
                    // Abort drops the connection without finishing, so a declared length above the
                    // bytes written arrives short.
                    response.Abort();
                });
                MemoryStream target = new MemoryStream();
                Action send = () => WindowsUpdateTransport.Send((HttpWebRequest)WebRequest.Create(url), target, 8,
                    CancellationToken.None, count => { });
                if (accepted) send();
                else Assert.Throws<InvalidDataException>(send);
                // Waiting here brings any failure in the serving task into the test.
                await served;
            }
        }

        [Fact]
        public void InstallStartsTheCheckedSetupFromItsWorkspace()
        {
            string dir = Program.Prepare();
            Program.Install(dir, new WindowsUpdateTransport(UpdateAuthority.Origin), CancellationToken.None,
                text => { });
            // After BindChild the marker starts with "child|".
            Assert.StartsWith("child|", File.ReadAllText(Path.Combine(dir, Workspace.Marker)));
            foreach (UpdateMember member in Served().members)
                Assert.Equal(member.sha256, UpdateAuthority.Hash(File.ReadAllBytes(Path.Combine(dir, member.path))));
            // BaseDirectory ends with a separator, so the expected text adds one.
            string started = "started from " + dir + Path.DirectorySeparatorChar;
            // Install does not wait for the elevated child, so this polls up to 300 times 100 ms,
            // 30 seconds, for its log line.
            for (int wait = 0; wait < 300 && !(File.Exists(Log) && File.ReadAllText(Log).Contains(started)); wait++)
                Thread.Sleep(100);
            Assert.Contains(started, File.ReadAllText(Log));
            Workspace.Remove(dir);
        }

        // Hands over the stand-in's files as they lie, but for one changed byte in MAINTENANCE.psd1.
        sealed class ChangedTransport : IUpdateTransport
        {
            public void Get(string relative, Stream target, long maximum, CancellationToken cancel,
                Action<long> progress)
            {
                byte[] bytes = File.ReadAllBytes(Path.Combine(Machine.Www, relative));
                // XOR 1 flips the low bit of the first byte: the size still matches, the hash does
                // not.
                if (relative.EndsWith("/MAINTENANCE.psd1")) bytes[0] ^= 1;
                target.Write(bytes, 0, bytes.Length);
            }
        }

        [Fact]
        public void InstallRefusesAChangedMember()
        {
            string dir = Program.Prepare();
            Assert.Equal(74, Assert.Throws<Refusal>(() => Program.Install(dir, new ChangedTransport(),
                CancellationToken.None, text => { })).Code);
            // The failure came before any child started, so Install removed the workspace.
            Assert.False(Directory.Exists(dir));
            Assert.False(File.Exists(Log) && File.ReadAllText(Log).Contains(dir));
        }
    }
}
