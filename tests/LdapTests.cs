/*
 * These tests run GetAusstellerCertificate and ImportFromLDAP against the LDAP and http servers of
 * the shared Servers fixture, reaching them on loopback through the ports the fixture chose. xUnit
 * builds a new instance, and so a new Signature, for each test, while the fixture's servers start
 * once for the whole "servers" collection. The expected bytes are always read from the .cer files
 * the fixture generated.
 */
using System.IO;
using Xunit;

namespace SelreLia.Tests
{
    // GetAusstellerCertificate and ImportFromLDAP against slapd, and ImportFromLDAP's http download
    [Collection("servers")]
    public class LdapTests
    {
        private readonly Servers servers;
        private readonly ISignature signature = new Signature();
        private string message = "", file = "", file2 = "";

        public LdapTests(Servers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public void GetAusstellerCertificateGivesTheStoredCertificate()
        {
            string certificate;
            Assert.True(signature.GetAusstellerCertificate("127.0.0.1:" + servers.LdapPort, "Test Sub CA", out message, out certificate));
            // The returned string carries one char per DER byte, so BytesOfString turns it back
            // into the bytes of sub.cer.
            Assert.Equal(servers.Certificate("sub").RawData, SBUtils.__Global.BytesOfString(certificate));
        }

        [Fact]
        public void GetAusstellerCertificateUnknownIssuer()
        {
            string certificate;
            Assert.False(signature.GetAusstellerCertificate("127.0.0.1:" + servers.LdapPort, "Unknown CA", out message, out certificate));
            Assert.Equal("No issuer certificate found!", message);
        }

        [Fact]
        public void ImportFromLdapWritesTheCertificate()
        {
            // The path of an LDAP URL is the entry's DN. The file parameter comes back naming the
            // file the certificate was written to.
            Assert.True(signature.ImportFromLDAP("ldap://127.0.0.1:" + servers.LdapPort + "/cn=Test User,o=Deutsche Telekom AG,c=DE", ref message, ref file, ref file2));
            Assert.Equal(servers.Certificate("user").RawData, File.ReadAllBytes(file));
            // The same DN with an attribute part, "?userCertificate", is also accepted. On
            // failure, message is shown as the assertion text.
            Assert.True(signature.ImportFromLDAP("ldap://127.0.0.1:" + servers.LdapPort + "/cn=Test User,o=Deutsche Telekom AG,c=DE?userCertificate", ref message, ref file, ref file2), message);
        }

        [Fact]
        public void ImportFromLdapEntryWithoutCertificate()
        {
            Assert.False(signature.ImportFromLDAP("ldap://127.0.0.1:" + servers.LdapPort + "/cn=No Certificate,o=Deutsche Telekom AG,c=DE", ref message, ref file, ref file2));
            Assert.Equal("LDAP entry found. However, no certificate stored on the entry!", message);
        }

        [Fact]
        public void ImportFromHttpDownloadsTheCertificate()
        {
            // For an http URL whose path ends in .cer, the download itself is written to the named
            // file.
            Assert.True(signature.ImportFromLDAP("http://localhost:" + servers.HttpPort + "/user.cer", ref message, ref file, ref file2));
            Assert.Equal(servers.Certificate("user").RawData, File.ReadAllBytes(file));
        }

        // no dot in the URL: the code returns before it builds the URL of an outside directory
        [Fact]
        public void ImportFromHttpRefusesAnHtmlPage()
        {
            Assert.False(signature.ImportFromLDAP("http://localhost:" + servers.HttpPort + "/page", ref message, ref file, ref file2));
            // The file is still written with the downloaded page, so the HTML is readable from it
            // even though the call returns false.
            Assert.Contains("<html>", File.ReadAllText(file));
        }
    }
}
