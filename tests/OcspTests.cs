/*
 * These tests check VerifyChain and VerifyIssuerCertificate through the fixture's two OCSP
 * responders: OcspPort answers good and RevokedPort answers revoked. The certificates come from
 * the shared Servers fixture, passed by thumbprint. The result texts are read back through the
 * German messages and the report properties that Signature sets. The message, status, reason, time
 * and progress fields are the ref arguments, and each test starts from a fresh instance.
 */
using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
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
        /// <summary>
        /// Status starts at -1, so an assertion of 0 (good) or 1 (revoked) shows that the call
        /// actually set it.
        /// </summary>
        private int status = -1;

        public OcspTests(Servers servers)
        {
            this.servers = servers;
        }

        /// <summary>
        /// The default check time follows the ctime layout, which pads a one-digit day with a
        /// second space.
        /// </summary>
        private bool VerifyChain(int port, string certificate, string checkTime = "Wed Mar  4 12:00:00 2026")
        {
            return signature.VerifyChain("http://127.0.0.1:" + port + "/", servers.Certificate(certificate).Thumbprint, checkTime, ref message, ref status, ref reason, ref time, ref progress);
        }

        private bool VerifyIssuerCertificate(string url)
        {
            string certificate;
            // The sub CA is first fetched from slapd. Its bool is ignored, and the lookup's
            // message becomes the starting value of the verify call's ref message.
            signature.GetAusstellerCertificate("127.0.0.1:" + servers.LdapPort, "Test Sub CA", out message, out certificate);
            return signature.VerifyIssuerCertificate(url, certificate, ref message, ref status, ref reason, ref time);
        }

        [Fact]
        public void VerifyChainChecksEachLink()
        {
            Assert.True(VerifyChain(servers.OcspPort, "user"), message);
            // Both link result properties must hold the success text, and the issuer name must be
            // the sub CA's subject.
            Assert.Equal("OCSP Verifizierung erfolgreich", signature.getProperty("&&C1_OCSP_RESULT&&"));
            Assert.Equal("OCSP Verifizierung erfolgreich", signature.getProperty("&&C2_OCSP_RESULT&&"));
            Assert.Equal("CN=Test Sub CA", signature.getProperty("&&ISSUER_NAME&&"));
            // The owner taken from the subject has its ampersand escaped as &amp; for the HTML
            // report.
            Assert.Contains("Meier &amp; Sohn", signature.getProperty("&&SIGOWNER&&"));
        }

        // a two-digit or single-spaced day is read; a time that cannot be read is not taken as within the validity
        [Fact]
        public void VerifyChainChecksTheTime()
        {
            // Tomorrow, written in the ctime layout, is read and lies within the validity. The
            // same moment in a dotted day.month.year layout cannot be read, and the property then
            // says it is not within.
            VerifyChain(servers.OcspPort, "user", DateTime.Now.AddDays(1).ToString("ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture));
            Assert.Contains("liegt in der", signature.getProperty("&&SIG_TIME_VALID&&"));
            VerifyChain(servers.OcspPort, "user", DateTime.Now.AddDays(1).ToString("dd.MM.yyyy HH:mm:ss"));
            Assert.Contains("liegt nicht in der", signature.getProperty("&&SIG_TIME_VALID&&"));
        }

        // the root taken out of the trusted roots (into the CA store): the responder still answers good for each link
        [Fact]
        public void VerifyChainUntrustedRoot()
        {
            // The root is moved from the trusted Root store into the CA store, so the chain can
            // still be built but is not trusted. The finally block puts it back, because the other
            // tests share these stores.
            X509Store trust = new X509Store(StoreName.Root, StoreLocation.CurrentUser), ca = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            trust.Open(OpenFlags.ReadWrite);
            ca.Open(OpenFlags.ReadWrite);
            trust.Remove(servers.Certificate("root"));
            ca.Add(servers.Certificate("root"));
            try
            {
                Assert.False(VerifyChain(servers.OcspPort, "user"));
                Assert.StartsWith("Zertifikatskette ungültig", message);
            }
            finally
            {
                ca.Remove(servers.Certificate("root"));
                trust.Add(servers.Certificate("root"));
            }
        }

        [Fact]
        public void VerifyChainRevokedCertificate()
        {
            // The revoking responder gives status 1 and the fixed German message.
            Assert.False(VerifyChain(servers.RevokedPort, "user"));
            Assert.Equal(1, status);
            Assert.Equal("Zertifikat wurde gesperrt", message);
        }

        [Fact]
        public void VerifyChainOfTwoElements()
        {
            // For the resproot certificate the call fails, and progress records that no OCSP check
            // was possible.
            Assert.False(VerifyChain(servers.OcspPort, "resproot"));
            Assert.Contains("OCSP Prüfung nicht möglich", progress);
        }

        [Fact]
        public void VerifyIssuerCertificateGoodAndRevoked()
        {
            // The same sub CA certificate is checked against both responders: the good one gives
            // status 0, the revoking one status 1.
            Assert.True(VerifyIssuerCertificate("http://127.0.0.1:" + servers.OcspPort + "/"), message);
            Assert.Equal(0, status);
            Assert.False(VerifyIssuerCertificate("http://127.0.0.1:" + servers.RevokedPort + "/"));
            Assert.Equal(1, status);
        }

        [Fact]
        public void VerifyIssuerCertificateUnsupportedUrl()
        {
            // A URL with the ldap scheme is refused, and the message starts with the German "not
            // supported" text.
            Assert.False(VerifyIssuerCertificate("ldap://127.0.0.1:" + servers.OcspPort + "/"));
            Assert.StartsWith("OCSP URL wird nicht unterstützt", message);
        }
    }
}
