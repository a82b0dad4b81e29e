/*
 * Guards the setup bootstrap: Trust decides whether a downloaded file may be used, and Workspace
 * manages per-run folders under the temporary directory. Trust.Require runs its checks in a fixed
 * order. First, a publisher profile must have been loaded from the embedded resource. Then
 * WinVerifyTrust must accept the file through its open handle. Finally, the signing certificate's
 * enhanced key usages must include the code-signing and artifact usages plus that profile.
 * Workspace writes an owner marker into each folder, and SweepStale later reads those markers so
 * that it deletes only folders whose owners have exited, never following reparse points. Failures
 * that end setup surface as Refusal with a numeric code.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using System.Web.Script.Serialization;

namespace CyvaRix.WebSetup
{
    /// <summary>
    /// Exception that ends setup with a user-facing message and a numeric code; in this file Trust
    /// raises it with 71 and Workspace.Root with 75.
    /// </summary>
    sealed class Refusal : Exception
    {
        internal readonly int Code;
        internal Refusal(int code, string message) : base(message) { Code = code; }
    }

    // Authenticode verification of a file at the open handle, plus a match of
    // the signing certificate's enhanced key usages against the publisher profile.
    static class Trust
    {
        internal const string CodeSigningEku = "1.3.6.1.5.5.7.3.3";
        internal const string ArtifactPublicTrustEku = "1.3.6.1.4.1.311.97.1.0";
        internal const string PublisherIdentitySchema = "vf_setup_publisher_identity_v1";
        /// <summary>
        /// Loaded once at type initialization; an empty array means no publisher profile is
        /// available, which makes Require refuse every file.
        /// </summary>
        internal static readonly string[] PublisherProfileEkus = LoadProfiles();

        /// <summary>
        /// Field order and types must match the native file-info structure WinVerifyTrust reads,
        /// because it is marshalled sequentially into unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct FileInfo
        {
            public uint size;
            [MarshalAs(UnmanagedType.LPWStr)] public string path;
            public IntPtr file, subject;
        }
        /// <summary>
        /// Mirrors the native trust-data structure field by field, with size set to the marshalled
        /// size of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct TrustData
        {
            public uint size;
            public IntPtr policy, sip;
            public uint ui, revocation, choice;
            public IntPtr file;
            public uint stateAction;
            public IntPtr state, url;
            public uint flags, context;
            public IntPtr signature;
        }
        [DllImport("wintrust.dll", ExactSpelling = true)]
        static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        /// <summary>
        /// Returns the raw WinVerifyTrust result; Require treats zero as accepted and any other
        /// value as failure.
        /// </summary>
        internal static int Verify(string path, SafeFileHandle handle)
        {
            FileInfo info;
            info.size = (uint)Marshal.SizeOf(typeof(FileInfo));
            info.path = path;
            // The handle is only borrowed, so the caller must keep it open until this method
            // returns.
            info.file = handle.DangerousGetHandle();
            info.subject = IntPtr.Zero;
            // The file-info block is copied to unmanaged memory because the trust data refers to
            // it by pointer; StructureToPtr also allocates an unmanaged copy of the path string.
            IntPtr infoBytes = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo)));
            Marshal.StructureToPtr(info, infoBytes, false);
            TrustData data;
            data.size = (uint)Marshal.SizeOf(typeof(TrustData));
            data.policy = IntPtr.Zero; data.sip = IntPtr.Zero;
            data.ui = 2; // WTD_UI_NONE
            data.revocation = 0; // WTD_REVOKE_NONE
            data.choice = 1; // WTD_CHOICE_FILE
            data.file = infoBytes;
            data.stateAction = 1; // WTD_STATEACTION_VERIFY
            data.state = IntPtr.Zero; data.url = IntPtr.Zero;
            data.flags = 0; data.context = 0; data.signature = IntPtr.Zero;
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            try { return WinVerifyTrust(new IntPtr(-1), ref action, ref data); }
            finally
            {
                // Runs even when verification throws: the close action releases the state the
                // verify call left in data.state, and DestroyStructure frees the path string
                // before the block itself is freed.
                data.stateAction = 2; // close
                WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                Marshal.DestroyStructure(infoBytes, typeof(FileInfo));
                Marshal.FreeHGlobal(infoBytes);
            }
        }
        /// <summary>
        /// Collects every OID from every enhanced-key-usage extension; a certificate with no such
        /// extension yields an empty list, which PublisherMatches rejects.
        /// </summary>
        static List<string> Ekus(X509Certificate2 cert)
        {
            List<string> values = new List<string>();
            foreach (X509Extension extension in cert.Extensions)
            {
                X509EnhancedKeyUsageExtension usage = extension as X509EnhancedKeyUsageExtension;
                if (usage != null)
                    foreach (Oid oid in usage.EnhancedKeyUsages) values.Add(oid.Value);
            }
            return values;
        }

        /// <summary>
        /// A missing resource yields an empty array rather than an exception, so the failure is
        /// reported later by Require instead of at type initialization.
        /// </summary>
        static string[] LoadProfiles()
        {
            using (Stream stream = typeof(Trust).Assembly.GetManifestResourceStream("CyvaRix.Setup.PublisherIdentity"))
            {
                if (stream == null) return new string[0];
                using (StreamReader reader = new StreamReader(stream))
                    return ParseProfiles(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Accepts only an object with exactly the keys schema and profile_ekus, the expected
        /// schema string, and a one-element array whose string passes IsProfileEku; an extra key,
        /// any other shape, or a parse exception gives an empty array.
        /// </summary>
        internal static string[] ParseProfiles(string json)
        {
            try
            {
                Dictionary<string, object> values = new JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(json);
                if (values == null
                    || values.Count != 2 || !values.ContainsKey("schema")
                    || !values.ContainsKey("profile_ekus")
                    || values["schema"] as string != PublisherIdentitySchema)
                    return new string[0];
                // JavaScriptSerializer turns JSON arrays into ArrayList, so a non-array value
                // fails this cast and becomes null.
                System.Collections.ArrayList profiles = values["profile_ekus"] as System.Collections.ArrayList;
                if (profiles == null || profiles.Count != 1) return new string[0];
                string profile = profiles[0] as string;
                return IsProfileEku(profile) ? new[] { profile } : new string[0];
            }
            catch (Exception)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Accepts OIDs under 1.3.6.1.4.1.311.97 with at least two more arcs, the first not exactly
        /// 1: ...97.5.7 and ...97.10.2 pass, while ...97.1.0 (ArtifactPublicTrustEku) and ...97.5
        /// fail, so the artifact usage can never serve as a profile.
        /// </summary>
        internal static bool IsProfileEku(string p)
        {
            return p != null
                && Regex.IsMatch(
                    p,
                    @"\A1\.3\.6\.1\.4\.1\.311\.97\.(?!1\.)\d+(\.\d+)+\z");
        }

        internal static bool Configured(string[] profiles)
        {
            return profiles.Length != 0;
        }

        /// <summary>
        /// Profiles are re-checked with IsProfileEku here, so an array built elsewhere cannot widen
        /// the match; an empty profile array always gives false.
        /// </summary>
        internal static bool PublisherMatches(IList<string> ekus, string[] profiles)
        {
            if (!ekus.Contains(CodeSigningEku)
                || !ekus.Contains(ArtifactPublicTrustEku)) return false;
            foreach (string profile in profiles)
                if (IsProfileEku(profile) && ekus.Contains(profile)) return true;
            return false;
        }

        /// <summary>
        /// Returns normally only when all three checks pass; the configuration check comes first,
        /// so a build without the resource refuses before touching the file.
        /// </summary>
        internal static void Require(string path, SafeFileHandle handle, string what)
        {
            if (!Configured(PublisherProfileEkus))
                throw new Refusal(71,
                    "Publisher identity is unavailable. Download setup again from CyvaRix.");
            if (Verify(path, handle) != 0)
                throw new Refusal(71,
                    "The download could not be verified. Download setup again from CyvaRix.");
            try
            {
                // The certificate is read from the path, not the handle; a CryptographicException,
                // for example for an unsigned file, becomes its own Refusal message.
                using (X509Certificate2 cert = new X509Certificate2(
                    X509Certificate.CreateFromSignedFile(path)))
                    if (!PublisherMatches(Ekus(cert), PublisherProfileEkus))
                        throw new Refusal(71,
                            "The download is not signed by CyvaRix. Download it again from CyvaRix.");
            }
            catch (CryptographicException)
            {
                throw new Refusal(71,
                    "The download's signature is unavailable. Download setup again from CyvaRix.");
            }
        }
    }

    // Per-run bootstrap workspaces under the temporary folder. Each carries a
    // marker naming the owning process, so workspaces of finished runs can be swept.
    static class Workspace
    {
        /// <summary>
        /// Folder names are this prefix followed by exactly 32 lowercase hex digits; SweepStale and
        /// Remove both enforce the full pattern.
        /// </summary>
        internal const string Prefix = "CyvaRixSetup-";
        internal const string Marker = ".vf-bootstrap";

        // The temporary folder, refused if it or any parent is a reparse point.
        internal static string Root()
        {
            string root = Path.GetFullPath(Path.GetTempPath());
            // Walks from the temporary folder through every ancestor to the drive root, so a
            // junction at any level makes setup refuse with code 75.
            for (DirectoryInfo current = new DirectoryInfo(root); current != null; current = current.Parent)
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new Refusal(75, "temporary folder is redirected");
            return root;
        }

        /// <summary>
        /// Writes the two-part form pid|start-ticks; the start time lets Alive tell this process
        /// apart from a later one reusing the same id.
        /// </summary>
        internal static void Create(string dir)
        {
            Directory.CreateDirectory(dir);
            Process self = Process.GetCurrentProcess();
            File.WriteAllText(Path.Combine(dir, Marker),
                self.Id + "|" + self.StartTime.ToUniversalTime().Ticks);
        }

        // Before elevation the marker is written as a pending handoff; once the
        // child exists it is rebound to both the child and this process.
        internal static void PrepareHandoff(string dir)
        {
            Process self = Process.GetCurrentProcess();
            File.WriteAllText(Path.Combine(dir, Marker),
                "pending|" + self.Id + "|" + self.StartTime.ToUniversalTime().Ticks);
        }
        /// <summary>
        /// Writes the five-part form child|child pid|child ticks|own pid|own ticks, so Alive keeps
        /// the folder while either process still runs.
        /// </summary>
        internal static void BindChild(string dir, Process child)
        {
            Process self = Process.GetCurrentProcess();
            File.WriteAllText(Path.Combine(dir, Marker),
                "child|" + child.Id + "|" + child.StartTime.ToUniversalTime().Ticks
                + "|" + self.Id + "|" + self.StartTime.ToUniversalTime().Ticks);
        }

        // A parse failure or an access failure means "cannot tell" -> live.
        static bool IdentityAlive(string pidText, string ticksText)
        {
            int pid;
            long ticks;
            if (!int.TryParse(pidText, out pid) || pid <= 0
                || !long.TryParse(ticksText, out ticks) || ticks <= 0)
                return true;
            try
            {
                // ArgumentException (no such id) and InvalidOperationException (exited) mean dead,
                // while Win32Exception keeps the folder; a matching id with different start ticks,
                // such as pid 1234 reused by a new process, also counts as dead.
                using (Process p = Process.GetProcessById(pid))
                    return p.StartTime.ToUniversalTime().Ticks == ticks;
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (Win32Exception) { return true; }
        }
        /// <summary>
        /// Dispatches on the number of |-separated fields: two is an owner from Create, five
        /// starting with child is a bound handoff, and any other shape counts as live.
        /// </summary>
        internal static bool Alive(string marker)
        {
            try
            {
                string[] parts = File.ReadAllText(marker).Split('|');
                if (parts.Length == 2) return IdentityAlive(parts[0], parts[1]);
                if (parts.Length == 5 && parts[0] == "child")
                    return IdentityAlive(parts[1], parts[2]) || IdentityAlive(parts[3], parts[4]);
                if (parts.Length == 3) return true; // pending handoff: never swept
                return true;
            }
            catch (IOException) { return true; } // cannot tell -> never sweep
            catch (UnauthorizedAccessException) { return true; }
        }

        // Removes marked workspaces whose owning processes are gone.
        internal static int SweepStale(string root)
        {
            int swept = 0;
            foreach (DirectoryInfo directory in new DirectoryInfo(root)
                .GetDirectories(Prefix + "*"))
            {
                // Skips names that only share the prefix, links, and folders without a marker, so
                // only folders written by Create or the handoff methods are candidates.
                if (!Regex.IsMatch(directory.Name, @"\ACyvaRixSetup-[0-9a-f]{32}\z")
                    || (directory.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                string mark = Path.Combine(directory.FullName, Marker);
                if (File.Exists(mark) && !Alive(mark) && Remove(directory.FullName)) swept++;
            }
            return swept;
        }

        /// <summary>
        /// Gives false for a wrong name, a parent other than Root(), or an I/O or access failure; a
        /// Refusal thrown by Root() is not caught and reaches the caller.
        /// </summary>
        internal static bool Remove(string dir)
        {
            try
            {
                DirectoryInfo d = new DirectoryInfo(dir);
                // Never delete outside our own root: the path is caller input.
                if (!Regex.IsMatch(d.Name, @"\ACyvaRixSetup-[0-9a-f]{32}\z")
                    || !string.Equals(d.Parent.FullName.TrimEnd(Path.DirectorySeparatorChar),
                        Root().TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    return false;
                // A workspace that is itself a link is removed as a link, never followed.
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    Directory.Delete(d.FullName, false);
                    return true;
                }
                Delete(d);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        // Never follows links: a symlink/junction in the tree is deleted as a
        // link, not recursed into.
        static void Delete(DirectoryInfo d)
        {
            // Ordinary files have their attributes reset to Normal first, so a read-only file does
            // not stop the removal.
            foreach (FileSystemInfo e in d.GetFileSystemInfos())
            {
                if ((e.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    if (e is DirectoryInfo) Directory.Delete(e.FullName, false);
                    else File.Delete(e.FullName);
                }
                else if (e is DirectoryInfo) Delete((DirectoryInfo)e);
                else { e.Attributes = FileAttributes.Normal; e.Delete(); }
            }
            // Deletes the emptied folder non-recursively; anything left behind throws IOException,
            // which Remove reports as false.
            d.Delete(false);
        }
    }

}
