/*
 * Tests the parsing rules without touching the network or the machine: the profile resource, the
 * publisher usage match, the authority resource, reading the signed manifest, the artifact id, and
 * size text. One RSA key signs every test envelope and stands as the authority key passed to Read.
 * Release builds a valid eight-member manifest that each case then alters. Envelope serializes it
 * the way the tests expect the origin to: base64 payload plus base64 signature.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace CyvaRix.WebSetup.Tests
{
    // The parsing rules of the two resources and of the signed release manifest.
    public class RuleTests
    {
        /// <summary>
        /// Generated once per test run; its 2048-bit public half is the accepted key in the
        /// authority test.
        /// </summary>
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);

        [Theory]
        [InlineData("vf_setup_publisher_identity_v1", "", "1.3.6.1.4.1.311.97.9.1", true)]
        [InlineData("vf_setup_publisher_identity_v2", "", "1.3.6.1.4.1.311.97.9.1", false)]
        [InlineData("vf_setup_publisher_identity_v1", ",\"extra\":1", "1.3.6.1.4.1.311.97.9.1", false)]
        [InlineData("vf_setup_publisher_identity_v1", "", "1.3.6.1.4.1.311.97.9.1\",\"1.3.6.1.4.1.311.97.9.2", false)]
        [InlineData("vf_setup_publisher_identity_v1", "", "1.3.6.1.4.1.311.97.1.5", false)]
        public void ParseProfilesAcceptsOneProfileUsage(string schema, string extra, string profiles, bool accepted)
        {
            // The JSON is built by hand so extra keys or a second array entry can be spliced in.
            // ParseProfiles signals refusal with an empty array, not an exception, and accepts
            // only schema v1, no extra key and the single listed usage.
            string json = "{\"schema\":\"" + schema + "\"" + extra + ",\"profile_ekus\":[\"" + profiles + "\"]}";
            Assert.Equal(accepted ? 1 : 0, Trust.ParseProfiles(json).Length);
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void PublisherNeedsAllThreeUsagesOfTheShippedProfile(int lacking)
        {
            // lacking -1 keeps all three usages and must match; 0, 1 and 2 each drop one and must
            // not.
            List<string> ekus = new List<string>
            {
                Trust.CodeSigningEku, Trust.ArtifactPublicTrustEku, Trust.PublisherProfileEkus[0]
            };
            if (lacking >= 0) ekus.RemoveAt(lacking);
            Assert.Equal(lacking < 0, Trust.PublisherMatches(ekus, Trust.PublisherProfileEkus));
        }

        /// <summary>
        /// The origin must be exactly https plus a host, so http, a trailing slash, a path or a
        /// port are refused. The key must be 2048 bits with no private parts.
        /// </summary>
        [Theory]
        [InlineData("https://localhost", 2048, false, true)]
        [InlineData("http://localhost", 2048, false, false)]
        [InlineData("https://localhost/", 2048, false, false)]
        [InlineData("https://localhost/updates", 2048, false, false)]
        [InlineData("https://localhost:8443", 2048, false, false)]
        [InlineData("https://localhost", 2048, true, false)]
        [InlineData("https://localhost", 1024, false, false)]
        public void ParseAuthorityNeedsAnHttpsHostAndAPublicKey(string origin, int bits, bool privateParts,
            bool accepted)
        {
            // null in the 2048 case makes using dispose nothing, and the shared Key is used
            // instead.
            using (RSACryptoServiceProvider key = bits == 2048 ? null : new RSACryptoServiceProvider(bits))
            {
                string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "schema", UpdateAuthority.UpdateAuthoritySchema },
                    { "origin", origin },
                    { "manifest_rsa_xml", (key ?? Key).ToXmlString(privateParts) }
                });
                // The first element is the origin, or "" when the resource is refused.
                Assert.Equal(accepted ? origin : "", UpdateAuthority.ParseAuthority(json)[0]);
            }
        }

        [Fact]
        public void ShippedAuthorityIsAccepted()
        {
            Assert.True(UpdateAuthority.Configured);
        }

        static UpdateRelease Release()
        {
            // expires is 3600 seconds after issued. The "missing" case renames members[4],
            // tools/DEPLOYMENT.psd1, and is refused, so that member must be present.
            return new UpdateRelease
            {
                schema = "cyvarix_update_v1", channel = "stable", platform = "windows-x64",
                version = "1.2.3", sequence = 4, issued = 1000000, expires = 1003600, notes = "n",
                distribution = new string('b', 64), maintenance = new string('c', 64),
                members = new[]
                {
                    "CyvaRixSetup.exe", "tools/CustomerBridge.ps1", "tools/CustomerDeployment.psm1",
                    "tools/CustomerMaintenance.ps1", "tools/DEPLOYMENT.psd1", "tools/vf-deployment-state.exe",
                    "MAINTENANCE.psd1", "distribution/DISTRIBUTION_RECEIPT.json"
                }.Select(p => new UpdateMember { path = p, bytes = 10, sha256 = new string('a', 64) }).ToArray()
            };
        }

        // Signs text as the origin does; a changed payload keeps the signature of the original.
        static byte[] Envelope(string text, string changed)
        {
            // The signature always covers text, so passing changed models a payload altered after
            // signing.
            byte[] signature = Key.SignData(Encoding.UTF8.GetBytes(text), "SHA256");
            return Encoding.UTF8.GetBytes(UpdateAuthority.Json.Serialize(new UpdateEnvelope
            {
                payload = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(changed ?? text)),
                signature = System.Convert.ToBase64String(signature)
            }));
        }

        [Theory]
        [InlineData("", 0, false, true)]
        [InlineData("byte", 0, false, false)]
        [InlineData("whitespace", 0, false, false)]
        [InlineData("order", 0, false, false)]
        [InlineData("", -1, false, false)]
        [InlineData("", 3600, false, false)]
        [InlineData("", 3600, true, true)]
        [InlineData("week", 0, false, false)]
        [InlineData("missing", 0, false, false)]
        [InlineData("case", 0, false, false)]
        [InlineData("folder", 0, false, false)]
        [InlineData("distribution/../x", 0, false, false)]
        [InlineData("distribution/COM1.txt", 0, false, false)]
        public void ReadChecksTheSignedRelease(string fault, long age, bool historical, bool accepted)
        {
            // issued is 1000000 and expires 1003600. An age of 3600 gives a time of 1003600, equal
            // to expires, which is refused unless historical; -1 is before issue and refused.
            // "week" sets a lifetime of 604801 seconds, one over a week.
            UpdateRelease r = Release();
            List<UpdateMember> members = r.members.ToList();
            if (fault == "week") r.expires = r.issued + 604801;
            if (fault == "missing") members[4].path = "distribution/other.txt";
            // Added members test a pair differing only in case, a file that is also a folder, a
            // ".." segment and the COM1 device name; all are refused.
            string[] added = fault == "case" ? new[] { "distribution/a.txt", "distribution/A.txt" }
                : fault == "folder" ? new[] { "distribution/a", "distribution/a/b" }
                : fault.Contains("/") ? new[] { fault } : new string[0];
            foreach (string path in added)
                members.Add(new UpdateMember { path = path, bytes = 10, sha256 = new string('a', 64) });
            r.members = members.ToArray();
            string text = UpdateAuthority.Json.Serialize(r);
            string changed = fault == "byte" ? text.Replace("\"notes\":\"n\"", "\"notes\":\"o\"")
                : fault == "whitespace" ? text.Replace(",\"", ", \"")
                : fault == "order" ? text.Replace("\"channel\":\"stable\",\"platform\":\"windows-x64\"",
                    "\"platform\":\"windows-x64\",\"channel\":\"stable\"")
                : null;
            // Whitespace and order are signed as changed: only the form is wrong.
            byte[] wire = fault == "byte" ? Envelope(text, changed) : Envelope(changed ?? text, null);
            string key = Key.ToXmlString(false);
            if (accepted)
                Assert.Equal(r.members.Length, UpdateAuthority.Read(wire, key, r.issued + age, historical).members.Length);
            else
                Assert.Throws<InvalidDataException>(() => UpdateAuthority.Read(wire, key, r.issued + age, historical));
        }

        [Fact]
        public void ArtifactIdFollowsOnlyTheReleasedFiles()
        {
            UpdateRelease r = Release();
            string id = UpdateAuthority.ArtifactId(r);
            // Times and notes change but the id does not; a change in a member's size does.
            r.issued += 60;
            r.expires += 60;
            r.notes = "other";
            Assert.Equal(id, UpdateAuthority.ArtifactId(r));
            // members[7] is distribution/DISTRIBUTION_RECEIPT.json.
            r.members[7].bytes = 11;
            Assert.NotEqual(id, UpdateAuthority.ArtifactId(r));
        }

        /// <summary>
        /// Units step by 1024. 1023 stays in bytes, 1536 is 1.5 KB and shows as "2 KB" with no
        /// decimal, 1572864 is 1.5 MB, and 3221225472 shows "3.0 GB" with one decimal.
        /// </summary>
        [Theory]
        [InlineData(1023, "1023 bytes")]
        [InlineData(1536, "2 KB")]
        [InlineData(1572864, "1.5 MB")]
        [InlineData(3221225472, "3.0 GB")]
        public void SizeNamesTheUnit(long bytes, string text)
        {
            Assert.Equal(text, UpdateAuthority.Size(bytes));
        }
    }
}
