using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using FR.Entities.Enum;
using Mono.Security.X509;
using ReputationProvider.Entities.Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// FRService (002) through 023 and 005's TC provider, against the reputation stand-in in stubs/. In the service's
    /// collection, as the service's own tests start the same stand-in on the same port.
    /// </summary>
    [Collection("service")]
    public class ReputationTests : IDisposable
    {
        /// <summary>
        /// Reassigned by StartServer, which the token-renewal test calls a second time after
        /// killing the first process.
        /// </summary>
        private Process _server;
        private readonly FRService.Library.FRService _service = new FRService.Library.FRService();

        public ReputationTests()
        {
            StartServer();
        }

        private void StartServer()
        {
            _server = StartServer(8732);
        }

        /// <summary>
        /// Starts stubs/reputation-server.py, which the shipped settings name, and waits until it listens.
        /// </summary>
        public static Process StartServer(int port)
        {
            string stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "stubs", "reputation-server.py"));
            // The script path is quoted so a base directory with spaces stays one argument.
            // Process.Start returns before the script binds its port.
            var server = Process.Start(new ProcessStartInfo("python3", "\"" + stub + "\" " + port) { UseShellExecute = false });
            // Tries a TCP connect every 100 ms for up to 10 s, and throws TimeoutException if the
            // port never accepts one.
            ServiceFixture.WaitForListener(port, 10, "The reputation stand-in");
            return server;
        }

        public void Dispose()
        {
            // Kill is followed by WaitForExit, so the port is free again before a restart binds
            // it.
            _server.Kill();
            _server.WaitForExit();
        }

        [Fact]
        public void FileReputation_KnownHashesAreClassifiedAndOnlyConfidentBenignIsWhite()
        {
            var malicious = _service.GetFileReputation("44d88612fea8a8f36de82e1278abb02f");
            Assert.Equal(ResponseCode.Present, malicious.ResponseCode);
            Assert.Equal(ReputationProvider.Entities.TC.Enum.FileClassification.Malware, malicious.Classification);
            // IsWhite is called here with the result object, and below with a bare hash string.
            Assert.False(_service.IsWhite(malicious));
            // An upper-case hash is accepted and comes back white.
            Assert.True(_service.IsWhite("D41D8CD98F00B204E9800998ECF8427E"));
            Assert.Equal(ResponseCode.NotPresent, _service.GetFileReputation("00000000000000000000000000000000").ResponseCode);
            Assert.False(_service.IsWhite("00000000000000000000000000000000"));
            Assert.Contains("<Classification>Malware</Classification>", _service.GetFileReputationToString("44d88612fea8a8f36de82e1278abb02f"));
        }

        [Fact]
        public void UrlAndIpReputation_OneAndAList()
        {
            Assert.Contains("<Classification>Phishing</Classification>", _service.GetURLReputationToString("http://malicious.example/payload"));
            Assert.Contains("<Classification>CnC Server</Classification>", _service.GetIPReputationToString("192.0.2.66"));

            // ToDictionary throws on a repeated Resource, so this also checks one result per
            // input. The malformed entry gets InvalidInput instead of failing the whole list.
            var urls = _service.GetURLReputationList(new[] { "http://benign.example/", "not a url" }, 10000).ToDictionary(r => r.Resource);
            Assert.Equal(ResponseCode.Present, urls["http://benign.example/"].ResponseCode);
            Assert.Equal(ResponseCode.InvalidInput, urls["not a url"].ResponseCode);
            // Three inputs give three strings. "10.1" is not a full dotted address, and its result
            // must not be Present.
            var ips = _service.GetIPReputationToString(new List<string> { "198.51.100.7", "192.0.2.66", "10.1" }, 10000);
            Assert.Equal(3, ips.Count);
            Assert.Single(ips, x => x.Contains("<Classification>Benign</Classification>"));
            Assert.DoesNotContain("<ResponseCode>Present</ResponseCode>", ips.Single(x => x.Contains("<Resource>10.1</Resource>")));
        }

        [Fact]
        public void FileReputation_RenewsTheTokenWhenTheServerForgetsIt()
        {
            Assert.Equal(ResponseCode.Present, _service.GetFileReputation("44d88612fea8a8f36de82e1278abb02f").ResponseCode);
            Dispose();
            StartServer();
            Assert.Equal(ResponseCode.Present, _service.GetFileReputation("d41d8cd98f00b204e9800998ecf8427e").ResponseCode);
        }

        [Fact]
        public void Certificates_AnUnsignedFileHasNone()
        {
            // GetTempFileName creates the file. The text written makes it a non-PE file with no
            // signature.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "unsigned");
            Assert.Contains(CertificateProcessFlags.NotSigned.ToString(), _service.GetCertificateInfoToString(file));
            Assert.False(_service.HasTrustedCertificate(file));
            Assert.False(_service.HasECCSpoofedCertificate(file));
            // A name on neither list falls back to Unknown.
            Assert.Equal(CertificateCategory.Unknown, _service.GetSignerCategory("Unknown Signer"));
        }

        [Fact]
        public void Certificates_InfoReadBackIsWrittenAgainWithItsFlags()
        {
            string unsigned = Path.GetTempFileName();
            File.WriteAllText(unsigned, "unsigned");
            string dir = TempDir();
            // A self-signed certificate that no store holds, so its chain reports UntrustedRoot.
            Run(dir, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout signer.key -out signer.crt -days 2 -subj \"/CN=FR Untrusted Signer\"");
            // The unsigned file has process flags (NotSigned), the file signed by a root that no store holds chain flags (UntrustedRoot).
            foreach (string info in new[] { _service.GetCertificateInfoToString(unsigned), _service.GetCertificateInfoToString(Sign(dir, "signer")) })
            {
                // Deserializing the XML into CertificateResultDTO and calling ToString must
                // reproduce the exact text, so both kinds of flag survive the round trip.
                Assert.Equal(info, ValteTra.Helper.XMLHelper.DataContractDeserializeObject<FR.Entities.DTOs.CertificateResultDTO>(info).ToString());
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Certificates_AFileSignedByACertificateTheListNamesGoodIsTrusted()
        {
            string dir = TempDir();
            Run(dir, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout signer.key -out signer.crt -days 2 -subj \"/CN=FR Test Signer\"");
            string file = Sign(dir, "signer");
            // Thumbprint is the hex SHA-1 of the whole certificate, and it is written as the
            // entry's publicKeyHash.
            var cert = new X509Certificate2(Path.Combine(dir, "signer.crt"));
            WithCertificateList((list, shipped) =>
            {
                // Replace needs the shipped list to contain the empty elements literally.
                // Otherwise the file is written unchanged, and the wait below runs out.
                File.WriteAllText(list, shipped.Replace("<good_certificates />", "<good_certificates><certificate name=\"FR Test Signer\" publicKeyHash=\"" + cert.Thumbprint + "\" /></good_certificates>")
                    .Replace("<bad_certificates />", "<bad_certificates><certificate name=\"FR Bad Signer\" publicKeyHash=\"00\" /></bad_certificates>"));
                // Self-signed, so its signature is valid only while the user's root store holds it.
                UserStore(X509StoreManager.CurrentUser.TrustedRoot, cert, true);
                try
                {
                    // WaitFor returns false on timeout without failing the test. The assertion
                    // that follows reports the failure. Fifteen seconds covers the watcher's 1 to
                    // 5 s delay.
                    ServiceFixture.WaitFor(() => _service.GetSignerCategory("FR Test Signer") == CertificateCategory.Good, 15);
                    Assert.Equal(CertificateCategory.Good, _service.GetSignerCategory("FR Test Signer"));
                    Assert.Equal(CertificateCategory.Bad, _service.GetSignerCategory("FR Bad Signer"));
                    string info = _service.GetCertificateInfoToString(file);
                    Assert.Contains("<Category>Good</Category>", info);
                    // ThumbprintFoundLocalData shows the category came from the local list.
                    Assert.Contains("<ProcessFlag>ThumbprintFoundLocalData</ProcessFlag>", info);
                    Assert.Contains("<SubjectCommonName>FR Test Signer</SubjectCommonName>", info);
                    Assert.True(_service.HasTrustedCertificate(file));
                }
                finally
                {
                    // Removal sits in finally, so a failed assertion cannot leave the root trusted
                    // for later tests.
                    UserStore(X509StoreManager.CurrentUser.TrustedRoot, cert, false);
                }
            });
            // With the root gone from the store and the list restored, the same file is no longer
            // trusted.
            Assert.False(_service.HasTrustedCertificate(file));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Certificates_AListWhoseIndexCannotBeBuiltLeavesTheNextListRead()
        {
            WithCertificateList((list, shipped) =>
            {
                // Rewrites the shipped text first, giving the watcher a known starting list.
                File.WriteAllText(list, shipped);
                Assert.Equal(CertificateCategory.Unknown, _service.GetSignerCategory("FR Later Signer"));
                // Each write is read again by the watcher after 1 to 5 s.
                System.Threading.Thread.Sleep(7000);
                // This entry has no name attribute, so this version of the list cannot be indexed.
                File.WriteAllText(list, shipped.Replace("<good_certificates />", "<good_certificates><certificate publicKeyHash=\"00\" /></good_certificates>"));
                // Seven seconds is longer than the watcher's 5 s delay, so each write is read on
                // its own.
                System.Threading.Thread.Sleep(7000);
                File.WriteAllText(list, shipped.Replace("<good_certificates />", "<good_certificates><certificate name=\"FR Later Signer\" publicKeyHash=\"01\" /></good_certificates>"));

                // Reaching Good shows that the failed index build did not stop the next write from
                // being read.
                ServiceFixture.WaitFor(() => _service.GetSignerCategory("FR Later Signer") == CertificateCategory.Good, 15);
                Assert.Equal(CertificateCategory.Good, _service.GetSignerCategory("FR Later Signer"));
            });
        }

        [Fact]
        public void Contract_EveryOperationOfTheServiceContractIsDescribed()
        {
            // Adding or removing an operation on IFRService means this count of 12 must change
            // with it.
            Assert.Equal(12, System.ServiceModel.Description.ContractDescription.GetContract(typeof(FRService.Library.IFRService)).Operations.Count);
        }

        [Fact]
        public void Certificates_ARootWithTheKeyOfAStoredEccRootButOtherCurveParametersIsSpoofed()
        {
            string dir = TempDir();
            // The stored root has a P-256 key on the named curve; the spoof has the same public key with explicit curve parameters.
            Run(dir, "openssl", "ecparam -name prime256v1 -genkey -noout -out root.key");
            // The same private key, rewritten with explicit curve parameters instead of the named
            // curve.
            Run(dir, "openssl", "ec -in root.key -param_enc explicit -out spoof.key");
            Run(dir, "openssl", "req -x509 -key root.key -out root.crt -days 2 -subj \"/CN=FR Test ECC Root\"");
            Run(dir, "openssl", "req -x509 -key spoof.key -out spoof.crt -days 2 -subj \"/CN=FR Test ECC Spoof\"");
            Run(dir, "openssl", "req -new -newkey rsa:2048 -nodes -keyout signer.key -out signer.csr -subj \"/CN=FR Test ECC Signer\"");
            // The RSA signer is issued by the spoof here, and by the genuine root on the next
            // line. Both use the same CSR and differ in serial numbers 1 and 2.
            Run(dir, "openssl", "x509 -req -in signer.csr -CA spoof.crt -CAkey spoof.key -set_serial 1 -days 2 -out signer.crt");
            Run(dir, "openssl", "x509 -req -in signer.csr -CA root.crt -CAkey root.key -set_serial 2 -days 2 -out genuine.crt");
            // Sign reads <name>.key, so the genuine signature needs its own copy of the signer's
            // key.
            File.Copy(Path.Combine(dir, "signer.key"), Path.Combine(dir, "genuine.key"));
            string spoofed = Sign(dir, "signer"), genuine = Sign(dir, "genuine");
            var root = new X509Certificate2(Path.Combine(dir, "root.crt"));
            var spoof = new X509Certificate2(Path.Combine(dir, "spoof.crt"));
            // With the spoof nowhere to be found, the chain ends at the RSA signer.
            Assert.False(_service.HasECCSpoofedCertificate(spoofed));
            UserStore(X509StoreManager.CurrentUser.TrustedRoot, root, true);
            // The spoof goes into IntermediateCA so chain building can find it as the issuer of
            // signer.crt.
            UserStore(X509StoreManager.CurrentUser.IntermediateCA, spoof, true);
            try
            {
                Assert.False(_service.HasECCSpoofedCertificate(genuine));
                Assert.True(_service.HasECCSpoofedCertificate(spoofed));
            }
            finally
            {
                UserStore(X509StoreManager.CurrentUser.TrustedRoot, root, false);
                UserStore(X509StoreManager.CurrentUser.IntermediateCA, spoof, false);
            }
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Runs the action with the path of the pa_certs.xml that 003 reads and the shipped list's text, then puts that file
        /// back as it was. 003 reads it beside its assembly as loaded (the test host's shadow copy, where none ships): on
        /// first use, or again through its watcher (after 1 to 5 s).
        /// </summary>
        private static void WithCertificateList(Action<string, string> action)
        {
            // Uses the location of the assembly as loaded, which may be a shadow copy, not the
            // test base directory.
            string list = Path.Combine(Path.GetDirectoryName(typeof(FR.DAL.DTOs.ElteTecCertificateRepository).Assembly.Location), "pa_certs.xml");
            // Null records that no file existed, so the finally block deletes the file instead of
            // rewriting it.
            string original = File.Exists(list) ? File.ReadAllText(list) : null;
            try
            {
                // The shipped list is read from the base directory and handed to the action as its
                // template.
                action(list, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pa_certs.xml")));
            }
            finally
            {
                if (original == null)
                {
                    File.Delete(list);
                }
                else
                {
                    File.WriteAllText(list, original);
                }
            }
        }

        private static string TempDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets a new
            // directory.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fr-cert-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        private static void Run(string dir, string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true }))
            {
                // Reading stderr to its end before WaitForExit keeps a full pipe from blocking the
                // child process.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // The failure message carries the command line and the tool's stderr.
                Assert.True(process.ExitCode == 0, program + " " + arguments + ": " + error);
            }
        }

        /// <summary>
        /// A copy of a small PE of the build, signed with Debian's osslsigncode by &lt;name&gt;.crt and &lt;name&gt;.key.
        /// </summary>
        private static string Sign(string dir, string name)
        {
            // The assembly holding EPNetAssemblyResolver serves as the PE to sign. The signed copy
            // goes to <name>.dll in the working directory.
            string pe = typeof(EPNetAssemblyResolver.AssemblyResolver).Assembly.Location;
            Run(dir, "osslsigncode", string.Format("sign -certs {0}.crt -key {0}.key -in \"{1}\" -out {0}.dll", name, pe));
            return Path.Combine(dir, name + ".dll");
        }

        /// <summary>
        /// Adds the certificate to, or removes it from, one of the user's stores (~/.config/.mono/certs) through Mono.Security's
        /// store manager, as Mono's certmgr does: Mono's Authenticode check keeps the stores as that manager first read them,
        /// and only its own changes refresh them.
        /// </summary>
        private static void UserStore(Mono.Security.X509.X509Store store, X509Certificate2 cert, bool add)
        {
            // Converts through the DER bytes, because Mono's store manager accepts only its own
            // certificate type.
            var monoCert = new Mono.Security.X509.X509Certificate(cert.RawData);
            if (add)
            {
                store.Import(monoCert);
            }
            else
            {
                store.Remove(monoCert);
            }
        }
    }
}
