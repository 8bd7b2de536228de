using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FR.Entities.Enum;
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
            var server = Process.Start(new ProcessStartInfo("python3", "\"" + stub + "\" " + port) { UseShellExecute = false });
            ServiceFixture.WaitForListener(port, 10, "The reputation stand-in");
            return server;
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
        }

        [Fact]
        public void FileReputation_KnownHashesAreClassifiedAndOnlyConfidentBenignIsWhite()
        {
            var malicious = _service.GetFileReputation("44d88612fea8a8f36de82e1278abb02f");
            Assert.Equal(ResponseCode.Success, malicious.ResponseCode);
            Assert.Equal(ReputationProvider.Entities.TC.Enum.FileClassification.Malware, malicious.Classification);
            Assert.False(_service.IsWhite(malicious));
            Assert.True(_service.IsWhite("D41D8CD98F00B204E9800998ECF8427E"));
            Assert.Equal(ResponseCode.ResourceNotFound, _service.GetFileReputation("00000000000000000000000000000000").ResponseCode);
            Assert.False(_service.IsWhite("00000000000000000000000000000000"));
            Assert.Contains("<Classification>Malware</Classification>", _service.GetFileReputationToString("44d88612fea8a8f36de82e1278abb02f"));
        }

        [Fact]
        public void UrlAndIpReputation_OneAndAList()
        {
            Assert.Contains("<Classification>Phishing</Classification>", _service.GetURLReputationToString("http://malicious.example/payload"));
            Assert.Contains("<Classification>CnC Server</Classification>", _service.GetIPReputationToString("192.0.2.66"));

            var urls = _service.GetURLReputationList(new[] { "http://benign.example/", "not a url" }, 10000).ToDictionary(r => r.Resource);
            Assert.Equal(ResponseCode.Success, urls["http://benign.example/"].ResponseCode);
            Assert.Equal(ResponseCode.InvalidParameters, urls["not a url"].ResponseCode);
            var ips = _service.GetIPReputationToString(new List<string> { "198.51.100.7", "192.0.2.66", "10.1" }, 10000);
            Assert.Equal(3, ips.Count);
            Assert.Single(ips, x => x.Contains("<Classification>Benign</Classification>"));
            Assert.DoesNotContain("<ResponseCode>Present</ResponseCode>", ips.Single(x => x.Contains("<Resource>10.1</Resource>")));
        }

        [Fact]
        public void FileReputation_RenewsTheTokenWhenTheServerForgetsIt()
        {
            Assert.Equal(ResponseCode.Success, _service.GetFileReputation("44d88612fea8a8f36de82e1278abb02f").ResponseCode);
            Dispose();
            StartServer();
            Assert.Equal(ResponseCode.Success, _service.GetFileReputation("d41d8cd98f00b204e9800998ecf8427e").ResponseCode);
        }

        [Fact]
        public void Certificates_AnUnsignedFileHasNone()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "unsigned");
            Assert.Contains(CertificateProcessFlags.NotSigned.ToString(), _service.GetCertificateInfoToString(file));
            Assert.False(_service.HasTrustedCertificate(file));
            Assert.False(_service.HasECCSpoofedCertificate(file));
            Assert.Equal(CertificateCategory.None, _service.GetSignerCategory("Unknown Signer"));
        }
    }
}
