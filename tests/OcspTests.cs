using Xunit;

namespace SelreLia.Tests
{
    // VerifyChain and VerifyIssuerCertificate against openssl ocsp: one responder with all good, one with all revoked
    [Collection("servers")]
    public class OcspTests
    {
        private readonly Servers servers;
        private readonly Signature signature = new Signature();
        private string message = "", reason = "", time = "", progress = "";
        private int status = -1;

        public OcspTests(Servers servers)
        {
            this.servers = servers;
        }

        private bool VerifyChain(int port, string certificate)
        {
            return signature.VerifyChain("http://127.0.0.1:" + port + "/", servers.Certificate(certificate).Thumbprint, "Tue Mar 04 12:00:00 2026", ref message, ref status, ref reason, ref time, ref progress);
        }

        private bool VerifyIssuerCertificate(string url)
        {
            string certificate;
            signature.GetAusstellerCertificate("127.0.0.1:" + servers.LdapPort, "Test Sub CA", out message, out certificate);
            return signature.VerifyIssuerCertificate(url, certificate, ref message, ref status, ref reason, ref time);
        }

        [Fact]
        public void VerifyChainChecksEachLink()
        {
            Assert.True(VerifyChain(servers.OcspPort, "user"), message);
            Assert.Equal("OCSP Verifizierung erfolgreich", signature.getProperty("&&C1_OCSP_RESULT&&"));
            Assert.Equal("OCSP Verifizierung erfolgreich", signature.getProperty("&&C2_OCSP_RESULT&&"));
        }

        [Fact]
        public void VerifyChainRevokedCertificate()
        {
            Assert.False(VerifyChain(servers.RevokedPort, "user"));
            Assert.Equal(1, status);
            Assert.Equal("Zertifikat wurde gesperrt", message);
        }

        [Fact]
        public void VerifyChainOfTwoElements()
        {
            Assert.False(VerifyChain(servers.OcspPort, "resproot"));
            Assert.Contains("OCSP Prüfung nicht möglich", progress);
        }

        [Fact]
        public void VerifyIssuerCertificateGoodAndRevoked()
        {
            Assert.True(VerifyIssuerCertificate("http://127.0.0.1:" + servers.OcspPort + "/"), message);
            Assert.Equal(0, status);
            Assert.False(VerifyIssuerCertificate("http://127.0.0.1:" + servers.RevokedPort + "/"));
            Assert.Equal(1, status);
        }

        [Fact]
        public void VerifyIssuerCertificateUnsupportedUrl()
        {
            Assert.False(VerifyIssuerCertificate("ldap://127.0.0.1:" + servers.OcspPort + "/"));
            Assert.StartsWith("OCSP URL wird nicht unterstützt", message);
        }
    }
}
