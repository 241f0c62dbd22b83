using Xunit;

namespace SelreLia.Tests
{
    // CheckSignature, GetCertificateInfo, ShowCertificate (CAPICOM stand-in) and VerifyOCSP (SecureBlackbox stand-in)
    [Collection("servers")]
    public class StoreJobsTests
    {
        /// <summary>
        /// This is a well-formed SHA1 of 40 hex digits that matches no certificate in the fixture's
        /// stores.
        /// </summary>
        private const string Unknown = "0123456789ABCDEF0123456789ABCDEF01234567";
        private readonly Servers servers;
        private readonly ISignature signature = new Signature();

        public StoreJobsTests(Servers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public void CheckSignatureUnknownFingerprintGivesTwo()
        {
            bool valid;
            string message;
            Assert.Equal(2, signature.CheckSignature("signature.bin", Unknown, "document.txt", out valid, out message));
            Assert.Contains("Keine Zertifikate mit dem angegebenen Fingerprint im Zertifikatsspeicher gefunden", message);
        }

        // the certificate is found; the run ends at the CryptoAPI handle, which exists on Windows only
        [Fact]
        public void CheckSignatureFoundCertificateReachesCertContext()
        {
            bool valid;
            string message;
            // The user certificate is found, so the message reports one match and then carries the
            // name of the exception thrown when the CryptoAPI handle is read.
            Assert.Equal(3, signature.CheckSignature("signature.bin", servers.Certificate("user").Thumbprint, "document.txt", out valid, out message));
            Assert.Contains("1 Zertifikate gefunden", message);
            Assert.Contains("PlatformNotSupportedException", message);
        }

        [Fact]
        public void GetCertificateInfoUnknownFingerprintGivesTwo()
        {
            string owner, issuer, algorithm, from, to;
            Assert.Equal(2, signature.GetCertificateInfo(Unknown, out owner, out issuer, out algorithm, out from, out to));
        }

        [Fact]
        public void ShowCertificateUnknownFingerprintGivesTwo()
        {
            Assert.Equal(2, signature.ShowCertificate(Unknown));
        }

        [Fact]
        public void VerifyOCSPStaysBehindTheRefusedLicence()
        {
            string message = "", reason = "", time = "";
            int status = 0;
            // The call returns false, and message carries the text of the exception SetLicenseKey
            // throws.
            Assert.False(signature.VerifyOCSP("http://127.0.0.1:" + servers.OcspPort + "/", servers.Certificate("user").Thumbprint, ref message, ref status, ref reason, ref time));
            Assert.Contains("licence key refused", message);
        }
    }
}
