/*
 * Fetches and validates signed update manifests for the setup bootstrap. UpdateAuthority holds the
 * update origin and the public RSA key from an embedded resource. Read turns a downloaded envelope
 * into an UpdateRelease only after the signature verifies, the payload equals its own canonical
 * serialization, and every field and member path passes its bounds. NetworkAllowed reads machine
 * policy from the registry and a local policy file, and reports whether the network may be used.
 * WindowsUpdateTransport fetches files relative to the origin under size, time and length limits,
 * taking its time budget from MemberBudget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Web.Script.Serialization;

namespace CyvaRix.WebSetup
{
    /// <summary>
    /// Property names and their declared order define the canonical JSON form: Read re-serializes
    /// the parsed payload and requires it to equal the signed text, so renaming, reordering or
    /// adding a property changes which payloads are accepted.
    /// </summary>
    sealed class UpdateRelease
    {
        public string schema { get; set; }
        public string channel { get; set; }
        public string platform { get; set; }
        public string version { get; set; }
        public long sequence { get; set; }
        public long issued { get; set; }
        public long expires { get; set; }
        public string notes { get; set; }
        public string distribution { get; set; }
        public string maintenance { get; set; }
        public UpdateMember[] members { get; set; }
    }

    /// <summary>
    /// Serialized inside UpdateRelease, so the same ordering rule applies; Read requires sha256 to
    /// be 64 lowercase hex digits and bytes to be between 1 and 2 GiB.
    /// </summary>
    sealed class UpdateMember
    {
        public string path { get; set; }
        public long bytes { get; set; }
        public string sha256 { get; set; }
    }

    /// <summary>
    /// Wire form of a manifest: both fields are base64, and the signature covers the decoded
    /// payload bytes.
    /// </summary>
    sealed class UpdateEnvelope
    {
        public string payload { get; set; }
        public string signature { get; set; }
    }

    // Update origin and public manifest signing key, loaded from an embedded resource.
    static class UpdateAuthority
    {
        internal const string UpdateAuthoritySchema = "vf_setup_update_authority_v1";

        /// <summary>
        /// Empty strings when the resource is missing or invalid; Configured reports whether both
        /// values were loaded.
        /// </summary>
        internal static readonly string Origin;
        internal static readonly string ManifestRsaXml;
        internal const string Channel = "stable";
        internal const string Platform = "windows-x64";
        internal const int MaxMembers = 512;
        /// <summary>
        /// Used both as a rate floor in MemberBudget and as the 262144-byte cap Read puts on the
        /// maintenance and receipt members.
        /// </summary>
        internal const long FloorBytesPerSecond = 256L * 1024;
        internal static readonly JavaScriptSerializer Json;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle h, out FileLinks info);
        /// <summary>
        /// Field order matches the native by-handle file information structure; only links is read,
        /// by Plain.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct FileLinks
        {
            public uint attributes, creationLow, creationHigh, accessLow, accessHigh, writeLow, writeHigh, volume,
                sizeHigh, sizeLow, links, indexHigh, indexLow;
        }

        static UpdateAuthority()
        {
            Json = new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 12 };
            string[] configuredAuthority = LoadAuthority();
            Origin = configuredAuthority[0];
            ManifestRsaXml = configuredAuthority[1];
        }

        static string[] LoadAuthority()
        {
            string[] unavailable = new[] { "", "" };
            using (Stream stream = typeof(UpdateAuthority).Assembly.GetManifestResourceStream("CyvaRix.Setup.UpdateAuthority"))
            {
                if (stream == null) return unavailable;
                using (StreamReader reader = new StreamReader(stream))
                    return ParseAuthority(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Requires exactly the keys schema, origin and manifest_rsa_xml. The origin must be an
        /// absolute https URL on port 443 with a DNS host and path /, with no query, fragment, user
        /// info or trailing slash, so an IP-literal host or any path is rejected. Any exception
        /// returns the unavailable pair.
        /// </summary>
        internal static string[] ParseAuthority(string json)
        {
            string[] unavailable = new[] { "", "" };
            try
            {
                Dictionary<string, object> values = new JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(json);
                if (values == null
                    || values.Count != 3
                    || !values.ContainsKey("schema")
                    || !values.ContainsKey("origin")
                    || !values.ContainsKey("manifest_rsa_xml")
                    || values["schema"] as string != UpdateAuthoritySchema)
                {
                    return unavailable;
                }

                string origin = values["origin"] as string;
                string manifestRsaXml = values["manifest_rsa_xml"] as string;
                Uri configuredOrigin;
                if (origin == null || manifestRsaXml == null
                    || origin.EndsWith("/")
                    || !Uri.TryCreate(origin, UriKind.Absolute, out configuredOrigin)
                    || configuredOrigin.Scheme != Uri.UriSchemeHttps
                    || configuredOrigin.AbsolutePath != "/"
                    || configuredOrigin.Query != "" || configuredOrigin.Fragment != ""
                    || configuredOrigin.UserInfo != "" || configuredOrigin.Port != 443
                    || configuredOrigin.HostNameType != UriHostNameType.Dns)
                {
                    return unavailable;
                }
                // Refuses key XML carrying private-key elements; after import, the key must be
                // public-only and at least 2048 bits.
                if (manifestRsaXml.Contains("<D>") || manifestRsaXml.Contains("<P>")) return unavailable;
                using (RSACryptoServiceProvider key = new RSACryptoServiceProvider())
                {
                    key.PersistKeyInCsp = false;
                    key.FromXmlString(manifestRsaXml);
                    if (key.KeySize < 2048 || !key.PublicOnly) return unavailable;
                }
                return new[] { origin, manifestRsaXml };
            }
            catch (Exception)
            {
                return unavailable;
            }
        }

        internal static bool Configured
        {
            get { return Origin != "" && ManifestRsaXml != ""; }
        }

        /// <summary>
        /// Uses binary units: 1,572,864 bytes gives 1.5 MB, 10240 gives 10 KB, and anything under
        /// 1024 is shown in bytes.
        /// </summary>
        internal static string Size(long bytes)
        {
            const double gb = 1024.0 * 1024.0 * 1024.0;
            const double mb = 1024.0 * 1024.0;
            CultureInfo culture = CultureInfo.InvariantCulture;
            if (bytes >= gb) return (bytes / gb).ToString("0.0", culture) + " GB";
            if (bytes >= mb) return (bytes / mb).ToString("0.0", culture) + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0", culture) + " KB";
            return bytes.ToString() + " bytes";
        }

        /// <summary>
        /// Lowercase hex without separators, 64 characters, the same form Hex accepts.
        /// </summary>
        internal static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "")
                    .ToLowerInvariant();
        }

        /// <summary>
        /// Hashes the content-describing fields under a fixed schema tag; issued, expires and notes
        /// are left out, so re-signing the same content with a new validity window keeps the same
        /// id.
        /// </summary>
        internal static string ArtifactId(UpdateRelease r)
        {
            return Hash(Encoding.UTF8.GetBytes(Json.Serialize(new
            {
                schema = "cyvarix_update_artifact_v1",
                channel = r.channel,
                platform = r.platform,
                version = r.version,
                sequence = r.sequence,
                distribution = r.distribution,
                maintenance = r.maintenance,
                members = r.members
            })));
        }

        internal static bool Hex(string s)
        {
            return s != null && Regex.IsMatch(s, @"\A[0-9a-f]{64}\z");
        }

        internal static Version VersionOf(string s)
        {
            if (s == null || !Regex.IsMatch(s, @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\z"))
                throw new InvalidDataException();
            return new Version(s);
        }

        /// <summary>
        /// Allows at most 180 characters of letters, digits, underscore, dot, slash, space and
        /// hyphen, split on / only. Each segment must be non-empty, not . or .., must not end in a
        /// dot or space, and must not be a reserved device name alone or before a dot, so nul.txt
        /// fails while console passes.
        /// </summary>
        internal static void Relative(string s)
        {
            if (s == null || s.Length > 180
                || !Regex.IsMatch(s, @"\A[A-Za-z0-9_./ -]+\z"))
                throw new InvalidDataException();
            foreach (string part in s.Split('/'))
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".")
                    || part.EndsWith(" ")
                    || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])($|\.)",
                        RegexOptions.IgnoreCase)) throw new InvalidDataException();
        }

        /// <summary>
        /// Runs in order: size and key, strict UTF-8 envelope decoding, signature over the raw
        /// payload bytes, canonical form, then field rules; any failure throws. historical only
        /// lifts the requirement that now lies in [issued, expires).
        /// </summary>
        internal static UpdateRelease Read(byte[] wire, string key, long now, bool historical)
        {
            if (string.IsNullOrEmpty(key) || wire.Length > 262144) throw new InvalidDataException();
            UpdateEnvelope envelope = Json.Deserialize<UpdateEnvelope>(
                new UTF8Encoding(false, true).GetString(wire));
            byte[] payload = Convert.FromBase64String(envelope.payload);
            byte[] signature = Convert.FromBase64String(envelope.signature);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key);
                // Verifying before parsing means unsigned content never reaches the deserializer.
                if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, "SHA256", signature))
                    throw new InvalidDataException();
            }
            string text = new UTF8Encoding(false, true).GetString(payload);
            UpdateRelease r = Json.Deserialize<UpdateRelease>(text);
            // Whitespace, a different key order, or duplicate or unknown keys all make the
            // re-serialized text differ, so such a payload is rejected.
            if (Json.Serialize(r) != text) throw new InvalidDataException();
            // The window must be positive and at most 604800 apart: issued 1000 with expires
            // 605800 passes, while 605801 fails.
            if (r.schema != "cyvarix_update_v1" || r.channel != Channel
                || r.platform != Platform || r.sequence < 1 || r.issued < 1
                || r.expires <= r.issued || r.expires - r.issued > 604800
                || (!historical && (now < r.issued || now >= r.expires)))
                throw new InvalidDataException();
            VersionOf(r.version);
            if (!Hex(r.distribution) || !Hex(r.maintenance) || r.notes == null
                || r.notes.Length > 2000
                || Regex.IsMatch(r.notes, @"[\x00-\x08\x0b-\x1f]"))
                throw new InvalidDataException();
            // Eight is the minimum because the seven required paths plus the distribution receipt
            // must all appear.
            if (r.members == null || r.members.Length < 8
                || r.members.Length > MaxMembers) throw new InvalidDataException();
            HashSet<string> required = new HashSet<string>(new[]
            {
                "CyvaRixSetup.exe",
                "tools/CustomerBridge.ps1",
                "tools/CustomerDeployment.psm1",
                "tools/CustomerMaintenance.ps1",
                "tools/DEPLOYMENT.psd1",
                "tools/vf-deployment-state.exe",
                "MAINTENANCE.psd1"
            }, StringComparer.Ordinal);
            long total = 0;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (UpdateMember m in r.members)
            {
                if ((m.path == "MAINTENANCE.psd1"
                    || m.path == "distribution/DISTRIBUTION_RECEIPT.json")
                    && m.bytes > FloorBytesPerSecond)
                    throw new InvalidDataException();
                Relative(m.path);
                // Outside distribution/ only the exact required paths may appear. The required set
                // compares ordinally, while seen ignores case, so tools/X and Tools/x count as
                // duplicates.
                if (!m.path.StartsWith("distribution/", StringComparison.Ordinal)
                    && !required.Contains(m.path)) throw new InvalidDataException();
                if (!seen.Add(m.path) || m.bytes < 1 || m.bytes > 2L * 1024 * 1024 * 1024
                    || !Hex(m.sha256)) throw new InvalidDataException();
                // checked makes an overflowing sum throw OverflowException instead of wrapping
                // below the 8 GiB total check.
                total = checked(total + m.bytes);
            }
            if (total > 8L * 1024 * 1024 * 1024 || !seen.Contains("MAINTENANCE.psd1")
                || !seen.Contains("distribution/DISTRIBUTION_RECEIPT.json"))
                throw new InvalidDataException();
            foreach (string p in required)
                if (!seen.Contains(p)) throw new InvalidDataException();
            // Rejects a path that another path uses as a folder, such as distribution/a alongside
            // distribution/a/b; with at most 512 members this is at most 262144 comparisons.
            foreach (string parent in seen)
                foreach (string child in seen)
                    if (child.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException();
            return r;
        }

        /// <summary>
        /// Throws unless the file, when present, has exactly one hard link, and unless neither the
        /// file nor any existing ancestor up to the root is a reparse point.
        /// </summary>
        internal static void Plain(string path)
        {
            if (File.Exists(path))
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    FileLinks info;
                    if (!GetFileInformationByHandle(stream.SafeFileHandle, out info)
                        || info.links != 1) throw new InvalidDataException();
                }
            string full = Path.GetFullPath(path);
            for (string current = full; !string.IsNullOrEmpty(current);
                current = Path.GetDirectoryName(current))
                if (File.Exists(current) || Directory.Exists(current))
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException();
        }

        /// <summary>
        /// Returns false when OfflineOnly or DisableNetwork is active. For each setting, a machine
        /// policy value wins and must be the string true or false. Otherwise the file value is used
        /// and must be a JSON boolean. If neither is set, the setting is off, so registry
        /// OfflineOnly false overrides file offline_only true.
        /// </summary>
        internal static bool NetworkAllowed(string local)
        {
            Dictionary<string, object> file = new Dictionary<string, object>();
            string filePath = Path.Combine(local, "CyvaRix/entitlement-policy.json");
            // Plain runs before the existence check, so a linked ancestor is refused even when the
            // file is absent.
            Plain(filePath);
            if (File.Exists(filePath))
            {
                if (new FileInfo(filePath).Length > 4096) throw new InvalidDataException();
                file = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(filePath));
                // Unknown keys are an error; endpoint is permitted but not read here.
                foreach (string key in file.Keys)
                    if (key != "endpoint" && key != "offline_only" && key != "disable_network")
                        throw new InvalidDataException();
            }
            // Reads the 64-bit registry view; a missing policy key leaves key null, and both
            // settings then fall back to the file.
            using (RegistryKey machine = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = machine.OpenSubKey(
                @"Software\Policies\CyvaRix\Entitlement"))
            {
                string[][] checks = new[] {
                    new[] { "OfflineOnly", "offline_only" },
                    new[] { "DisableNetwork", "disable_network" }
                };
                foreach (string[] check in checks)
                {
                    object policy = key == null ? null : key.GetValue(check[0]);
                    bool active;
                    if (policy != null)
                    {
                        if (!(policy is string) || ((string)policy != "true" && (string)policy != "false"))
                            throw new InvalidDataException();
                        active = (string)policy == "true";
                    }
                    else if (file.ContainsKey(check[1]))
                    {
                        if (!(file[check[1]] is bool)) throw new InvalidDataException();
                        active = (bool)file[check[1]];
                    }
                    else active = false;
                    if (active) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// At least 600 seconds, otherwise one second per 262144 bytes: 1 GiB gives 4096 seconds,
        /// while 100 MB gives 400, which is raised to 600.
        /// </summary>
        internal static TimeSpan MemberBudget(long bytes)
        {
            return TimeSpan.FromSeconds(Math.Max(600, bytes / FloorBytesPerSecond));
        }
    }

    /// <summary>
    /// Writes the file at relative under the origin into target, up to maximum bytes, reporting the
    /// running byte count through progress.
    /// </summary>
    interface IUpdateTransport
    {
        void Get(string relative, Stream target, long maximum, CancellationToken cancel, Action<long> progress);
    }

    sealed class WindowsUpdateTransport : IUpdateTransport
    {
        /// <summary>
        /// These are process-wide settings, so every later HttpWebRequest in the process is
        /// affected, not only this transport's.
        /// </summary>
        internal static void ConfigureTlsDefaults()
        {
            // Let the operating system choose the TLS versions and use strong cryptography.
            AppContext.SetSwitch(
                "Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);
            AppContext.SetSwitch(
                "Switch.System.Net.DontEnableSchUseStrongCrypto", false);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
        }

        readonly string origin;
        readonly int timeout;
        /// <summary>
        /// Applies the https, root-path and port 443 rules of ParseAuthority, but without the
        /// DNS-host and trailing-slash checks; a trailing slash is trimmed so Get can join with a
        /// single slash.
        /// </summary>
        internal WindowsUpdateTransport(string origin, int timeout = 30000)
        {
            this.timeout = timeout;
            Uri uri;
            if (!Uri.TryCreate(origin, UriKind.Absolute, out uri)
                || uri.Scheme != Uri.UriSchemeHttps || uri.AbsolutePath != "/"
                || uri.Query != "" || uri.Fragment != "" || uri.UserInfo != ""
                || uri.Port != 443)
                throw new InvalidDataException();
            ConfigureTlsDefaults();
            this.origin = origin.TrimEnd('/');
        }
        /// <summary>
        /// relative passes the same path rules as manifest members before it is appended to the
        /// origin.
        /// </summary>
        public void Get(string relative, Stream target, long maximum, CancellationToken cancel, Action<long> progress)
        {
            UpdateAuthority.Relative(relative);
            Send((HttpWebRequest)WebRequest.Create(origin + "/" + relative),
                target, maximum, cancel, progress, timeout);
        }

        // A plain GET without redirects, credentials or cookies. The body is
        // bounded by the maximum size and by a byte-based time budget, and
        // its length is reconciled with the declared length at the end.
        internal static void Send(HttpWebRequest req, Stream target, long maximum,
            CancellationToken cancel, Action<long> progress, int timeout = 30000)
        {
            req.AllowAutoRedirect = false; req.UseDefaultCredentials = false;
            req.PreAuthenticate = false; req.CookieContainer = null;
            req.Timeout = timeout;
            req.ReadWriteTimeout = Math.Min(15000, timeout);
            req.UserAgent = "CyvaRix-Updater/1";
            // This property counts kilobytes, so response headers are limited to 32 KB.
            req.MaximumResponseHeadersLength = 32;
            // Aborting on cancellation stops a blocked GetResponse or Read instead of leaving it
            // to wait for its timeout.
            using (cancel.Register(() => req.Abort()))
            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            {
                // ContentLength is -1 when the server sends no length, which passes this check and
                // skips the final comparison, leaving the read loop to enforce maximum; any
                // content encoding is refused.
                if (response.StatusCode != HttpStatusCode.OK
                    || response.ContentLength > maximum
                    || !string.IsNullOrEmpty(response.ContentEncoding))
                    throw new InvalidDataException();
                DateTime started = DateTime.UtcNow;
                // The budget is derived from maximum rather than the actual length, and is checked
                // only after each read returns.
                TimeSpan budget = UpdateAuthority.MemberBudget(maximum);
                long count = 0;
                byte[] buffer = new byte[64 * 1024];
                using (Stream source = response.GetResponseStream())
                {
                    int n;
                    while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        if (DateTime.UtcNow - started > budget) throw new IOException();
                        count += n;
                        if (count > maximum) throw new InvalidDataException();
                        target.Write(buffer, 0, n);
                        progress(count);
                    }
                }
                if (response.ContentLength >= 0 && response.ContentLength != count)
                    throw new InvalidDataException();
            }
        }
    }
}
