/*
 * Verifies signatures and certificates for a COM client and builds an HTML report of the results.
 * Certificates are found by SHA-1 thumbprint in the current user's Windows stores, and their
 * chains are built with X509Chain. Each chain element below the top is checked by an OCSP request
 * made with BouncyCastle, using the element above it as issuer. Issuer and user certificates can
 * also be fetched from LDAP directories or over HTTP into temporary files. While checks run,
 * report values collect in a shared placeholder map and two color fields, so a caller clears them,
 * runs the checks, then calls generateAndDisplayReport to fill the template and open it.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices.ComTypes;
using System.Net;
using System.Collections;
using System.IO;
using System.DirectoryServices.Protocols;
using System.Net.Sockets;
using System.Globalization;

using System.Windows.Forms;

// SB
using SBWinCertStorage;
using SBUtils;
using SBX509;
using SBCustomCertStorage;
using SBCRL;

namespace SelreLia
{
    #region BouncyCastle Imports
    using Org.BouncyCastle.Asn1.Oiw;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Engines;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.Crypto.Modes;
    using Org.BouncyCastle.Crypto.Paddings;
    using Org.BouncyCastle.Crypto.IO;
    using Org.BouncyCastle.Crypto.Tls;
    using Org.BouncyCastle.Ocsp;
    using Org.BouncyCastle.Security.Certificates;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.Math;
    using System.Text;
    using Org.BouncyCastle.Utilities.Collections;
    using Org.BouncyCastle.X509;
    #endregion

    /// <summary>
    /// Exposes no automatic class interface to COM, so COM clients reach the object only through
    /// ISignature; the instance keeps report state between calls.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)] //No Default functionality; Only what is defined in ISignature.cs
    public class Signature : ISignature
    {

        /// <summary>
        /// Maps report placeholder tokens to their replacement text; addProperty stores keys with
        /// &amp; escaped as &amp;amp; and values with lower-case umlauts turned into HTML entities.
        /// </summary>
        public Hashtable hash = new Hashtable();
        /// <summary>
        /// Replaces the literal token COLOR_STATUS in the report template; setStatusColor sets it
        /// and clearProperties resets it to green.
        /// </summary>
        public string COLOR_STATUS = "green"; // Default Status color green
        /// <summary>
        /// Replaces the literal token COLOR_OCSP_STATUS in the template; VerifyChain sets it to red
        /// or green, and clearProperties leaves it as it is.
        /// </summary>
        public string COLOR_OCSP_STATUS = "green"; // Default Status color green

        /// <summary>
        /// Starts a new report by dropping every placeholder value and resetting the general status
        /// color, so values from an earlier check do not reach the next report.
        /// </summary>
        public void clearProperties()
        {
            hash.Clear();
            COLOR_STATUS = "green"; // Default Status color green
        }

        public void setStatusColor(string color)
        {
            // The string is inserted into the HTML as given, with no escaping.
            COLOR_STATUS = color;
        }

        /// <summary>
        /// Stores a placeholder value for the report, so the stored key is the HTML-escaped form of
        /// the token: &amp;&amp;SIGDATE&amp;&amp; is kept as
        /// &amp;amp;&amp;amp;SIGDATE&amp;amp;&amp;amp;. In the value only ä, ü and ö become
        /// entities; upper-case umlauts and all other characters pass unchanged. A repeated name
        /// overwrites the earlier value.
        /// </summary>
        public void addProperty(string prop_name, string prop_value)
        {
            prop_name = prop_name.Replace("&", "&amp;");
            prop_value = prop_value.Replace("ä", "&auml;");
            prop_value = prop_value.Replace("ü", "&uuml;");
            prop_value = prop_value.Replace("ö", "&ouml;");
            hash[prop_name] = prop_value;
        }

        public string getProperty(string propName)
        {
            // Applies the same & escaping as addProperty so a caller can pass the plain token; a
            // token that was never added yields null.
            propName = propName.Replace("&", "&amp;");
            return (string)(hash[propName]);
        }

        /// <summary>
        /// Fills the report template and opens it. Every stored key is replaced by its value, then
        /// both color tokens are replaced. Any failure, such as a missing template, is shown in a
        /// message box and returns false.
        /// </summary>
        public bool generateAndDisplayReport()
        {
            try
            {
                string strPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // The template is looked for next to this assembly; if the assembly file has
                // another name than SelreLia.dll, Replace leaves the path unchanged.
                string strPathHtm = strPath.Replace("SelreLia.dll", "Report.htm");
                System.IO.StreamReader oSR = new System.IO.StreamReader(strPathHtm, System.Text.Encoding.UTF8);
                string strContent = oSR.ReadToEnd();
                oSR.Close();
                // Hashtable enumeration order is not defined, so the replacements run in no fixed
                // order.
                foreach (string key in hash.Keys)
                {
                    string value = (string)hash[key];
                    strContent = strContent.Replace(key, value);
                }
                // Neither color token contains the other as a substring, so the order of these two
                // replacements does not matter.
                strContent = strContent.Replace("COLOR_STATUS", COLOR_STATUS);
                strContent = strContent.Replace("COLOR_OCSP_STATUS", COLOR_OCSP_STATUS);

                // GetTempFileName creates an empty .tmp file; only its unique base name is reused
                // to form a .htm path in the temp folder.
                string tempFileName = System.IO.Path.GetTempFileName();
                tempFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(tempFileName) + ".htm");

                
                StreamWriter sw = new StreamWriter(tempFileName);
                sw.Write(strContent);
                sw.Close();
                // UseShellExecute makes Windows open the .htm file with its associated default
                // program rather than trying to run it as an executable.
                System.Diagnostics.Process myApp = new System.Diagnostics.Process();
                myApp.StartInfo.UseShellExecute = true;
                myApp.StartInfo.FileName = tempFileName;
                myApp.Start();
                
                return true;
            }
            catch (Exception e)
            {
                // The message box is modal, so the caller waits until the user closes it.
                System.Windows.Forms.MessageBox.Show(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Records the time of the check under &amp;&amp;SIGDATE&amp;&amp; and passes the real work
        /// to FindCertnet together with this instance. strMessage is cleared first and then passed
        /// by reference so that method can fill it. The return code and bValidCertificate come
        /// straight from FindCertnet.
        /// </summary>
        public int CheckSignature(string strSignatureFile, string strFingerPrint, string strTextFile, out bool bValidCertificate, out string strMessage)
        {
            FindCertnet certnet = new FindCertnet();
            strMessage = "";
            addProperty("&&SIGDATE&&", DateTime.Now.ToString());
            return certnet.verifySignatureBouncyCastle(strSignatureFile, strFingerPrint, strTextFile, out bValidCertificate, ref strMessage, this);
        }

        /// <summary>
        /// Delegates to a fresh FindCertnet instance and touches no report properties, as does
        /// ShowCertificate below.
        /// </summary>
        public int GetCertificateInfo(string strFingerPrint, out string strOwner, out string strAussteller, out string strAlgorithm, out string strValidFrom, out string ValidTo)
        {
            FindCertnet certnet = new FindCertnet();
            return certnet.GetCertificateInfo(strFingerPrint, out strOwner, out strAussteller, out strAlgorithm, out strValidFrom, out ValidTo);
        }
        public int ShowCertificate(string strFingerPrint)
        {
            FindCertnet certnet = new FindCertnet();
            return certnet.ShowCertificate(strFingerPrint);

        }

        #region OCSP

        /// <summary>
        /// Checks the revocation status of a certificate from the current user's personal store by
        /// OCSP. The fingerprint string is turned into a 160-bit digest and the certificate is
        /// looked up. Its binary form then goes to VerifyOCSPWithIssuer, which alone sets
        /// CertStatus and the revocation values. Any exception becomes errorMessage and false.
        /// </summary>
        public bool VerifyOCSP(string OCSPURL, string strFingerPrint, ref string errorMessage, ref int CertStatus, ref string RevocationReason, ref string RevocationTime)
        {
            try
            {
                // Registers the SecureBlackbox license before the SB storage and digest types
                // below are used.
                SBUtils.__Global.SetLicenseKey(SBUtils.__Global.BytesOfString("<SECUREBLACKBOX_LICENSE_KEY>"));

                // Opens the current user's system store named MY through the default provider with
                // no CRL attached; clearing SystemStores first makes MY the only store searched.
                TElWinCertStorage cs = new TElWinCertStorage();
                cs.AccessType = TSBStorageAccessType.atCurrentUser;
                cs.CRL = null;
                cs.Provider = TSBStorageProviderType.ptDefault;
                cs.StorageType = TSBStorageType.stSystem;
                cs.SystemStores.Clear();
                cs.SystemStores.Add("MY");

                TMessageDigest160 fingerPrintHash = new TMessageDigest160();
                // Fails when the fingerprint string cannot be read as a SHA-1 digest, and the
                // check stops there with a message.
                if (!SBUtils.__Global.StrToDigest160(strFingerPrint, ref fingerPrintHash))
                {
                    errorMessage = "Could not digest fingerprint to SHA1 hash for OCSP verification";
                    return false;
                }

                // FindByHashSHA1 is tried first, and the loop below compares every certificate's
                // SHA-1 hash by hand only if it throws; a plain -1 result skips the loop and ends
                // in the not-found branch.
                bool found = true;
                int idx = -1;
                try
                {
                    idx = cs.FindByHashSHA1(fingerPrintHash);
                }
                catch (Exception)
                {
                    found = false;
                }
                if (!found)
                {
                    for (int k = 0; k < cs.Count; k++)
                    {
                        // CompareMD160 compares two 160-bit digests; the first match wins and ends
                        // the scan.
                        TElX509Certificate cert = cs.get_Certificates(k);
                        if (SBUtils.__Global.CompareMD160(cert.GetHashSHA1(), fingerPrintHash))
                        {
                            idx = k;
                            break;
                        }
                    }
                }

                if (-1 == idx)
                {
                    errorMessage = "Certificate not found in the windows certificate store";
                    return false;
                }

                // A found index can still yield no certificate object, which is reported apart
                // from the not-found case.
                TElX509Certificate cert1 = cs.get_Certificates(idx);
                if (cert1 == null)
                {
                    errorMessage = "Error in getting certificate from windows certificate store";
                    return false;
                }
                // The issuer is not taken from the SB store but from a Windows chain built over
                // the certificate's DER bytes.
                return VerifyOCSPWithIssuer(OCSPURL, cert1.CertificateBinary, ref errorMessage, ref CertStatus, ref RevocationReason, ref RevocationTime);
            }
            catch (Exception e)
            {
                errorMessage = e.ToString();
                return false;
            }
        }

        // OCSP status of a certificate, its issuer taken from the chain as in VerifyChain
        private bool VerifyOCSPWithIssuer(string OCSPURL, byte[] certificateData, ref string errorMessage, ref int CertStatus, ref string RevocationReason, ref string RevocationTime)
        {
            // Builds a Windows chain only to find the issuer: element 0 is the certificate itself
            // and element 1 the one that signed it. The Build result is not checked. A chain with
            // a single element, such as a self-signed certificate or one whose issuer cannot be
            // found, ends here.
            X509Certificate2 x509Certificate2 = new X509Certificate2(certificateData);
            X509Chain ch = new X509Chain();
            ch.Build(x509Certificate2);
            if (ch.ChainElements.Count < 2)
            {
                errorMessage = "Kein Ausstellerzertifikat für die OCSP Prüfung gefunden";
                return false;
            }
            return VerifyOCSPEx(OCSPURL, LoadBouncyFromX509Certificate(x509Certificate2), LoadBouncyFromX509Certificate(ch.ChainElements[1].Certificate), ref errorMessage, ref CertStatus, ref RevocationReason, ref RevocationTime);
        }

        /// <summary>
        /// Makes one OCSP round trip for cert and uses issuer both to build the request's CertID
        /// and to check the response signature. CertStatus is 0 for good (returns true), 1 for
        /// revoked with the time and an optional reason filled in, and 2 for unknown to the
        /// responder; the last two return false. On transport, status or signature errors
        /// CertStatus keeps the caller's value.
        /// </summary>
        private bool VerifyOCSPEx(string OCSPURL, Org.BouncyCastle.X509.X509Certificate cert, Org.BouncyCastle.X509.X509Certificate issuer, ref string errorMessage, ref int CertStatus, ref string RevocationReason, ref string RevocationTime)
        {

            // The request is built before the try, so an exception from building it reaches the
            // caller instead of the catch below.
            OcspReq request = generateOCSPRequest(issuer, cert.SerialNumber);
            byte[] binaryRequest = request.GetEncoded();
            if (OCSPURL == null)
            {
                errorMessage = string.Format("OCSP URL kann nicht null sein");
                return false;
            }
            try
            {
                // Only URLs starting with http, which includes https, are handled; any other
                // scheme falls through to the unsupported message.
                if (OCSPURL.StartsWith("http"))
                {
                    // Sends the DER-encoded request as the POST body with the OCSP request media
                    // type; an HTTP error status makes GetResponse throw, which ends in the catch.
                    WebRequest webRequest = WebRequest.Create(OCSPURL);
                    webRequest.ContentType = "application/ocsp-request";
                    webRequest.Method = "POST";
                    Stream outStream = webRequest.GetRequestStream();
                    outStream.Write(binaryRequest, 0, binaryRequest.GetLength(0));
                    outStream.Flush();
                    outStream.Close();
                    WebResponse response = webRequest.GetResponse();
                    if (response == null)
                    {
                        return false;
                    }
                    // The stream is parsed into OcspResp before the response is closed.
                    OcspResp ocspResponse = new OcspResp(response.GetResponseStream());
                    response.Close();
                    int status = ocspResponse.Status;
                    // A non-successful status means the responder sent no certificate status at
                    // all. Each known code is mapped to a message, any other code is reported with
                    // its number, and false is returned with CertStatus untouched.
                    if (status != OcspRespStatus.Successful)
                    {
                        if (status == OcspRespStatus.MalformedRequest)
                        {
                            errorMessage = string.Format("Fehler vom OCSPServer:{0}", "Die Anfrage entspricht nicht der vom Server anerkannten OCSP Syntax");
                        }
                        else if (status == OcspRespStatus.InternalError)
                        {
                            errorMessage = string.Format("Fehler vom OCSPServer:{0}", "the OCSP responder reached an inconsistent internal state. The query should be retried, potentially with another responder");
                        }
                        else if (status == OcspRespStatus.TryLater)
                        {
                            errorMessage = string.Format("Fehler vom OCSPServer:{0}", "Der Dienst existier, kann aber momentan die Abfrage nicht bearbeiten");
                        }
                        else if (status == OcspRespStatus.SigRequired)
                        {
                            errorMessage = string.Format("Fehler vom OCSPServer:{0}", "Der Dienst verlangt die Signierung des Requests.");
                        }
                        else if (status == OcspRespStatus.Unauthorized)
                        {
                            errorMessage = string.Format("Fehler vom OCSPServer:{0}", "Der Client ist nicht authorisiert, Abfragen auf dem Serveer durchzuführen");
                        }
                        else if (status == 79873)
                        { //"No Server Certificates"
                            errorMessage = string.Format("Fehler vom OCSPServer:{0}", "Keine Serverzertifikate gefunden");
                        }
                        else if (status == 79874)
                        {
                            errorMessage = string.Format("Fehler vom OCSPServer:{0}", "Schlechte Daten");
                        }
                        else if (status == 79875)
                        {
                            errorMessage = string.Format("Fehler vom OCSPServer:{0}", "Kein Eventhandler gefunden");
                        }
                        else
                        {
                            errorMessage = string.Format("Fehler vom OCSPServer:{0}:{1}", "Unknown error", status);
                        }
                        return false;
                    }

                    // Only the basic response type is handled; any other type, or none, ends the
                    // check.
                    BasicOcspResp basicResponse = ocspResponse.GetResponseObject() as BasicOcspResp;
                    if (basicResponse == null)
                    {
                        errorMessage = "OCSP Antwort enthält keine Basisantwort";
                        return false;
                    }
                    // The signature is checked before any status is read, so a response signed
                    // neither by the issuer nor by a delegated responder is rejected.
                    if (!VerifyOcspResponseSignature(basicResponse, issuer))
                    {
                        errorMessage = "Signatur der OCSP Antwort konnte nicht verifiziert werden";
                        return false;
                    }

                    // Only one request was generated, so entry 0 is its ID. The responder may
                    // return several single responses, and only the one whose CertID (hash
                    // algorithm, issuer name hash, issuer key hash, serial) equals the requested
                    // one is used.
                    CertificateID requestedId = request.GetRequestList()[0].GetCertID();
                    SingleResp matchingResponse = null;
                    foreach (SingleResp singleResp in basicResponse.Responses)
                    {
                        if (requestedId.Equals(singleResp.GetCertID()))
                        {
                            matchingResponse = singleResp;
                            break;
                        }
                    }
                    if (matchingResponse == null)
                    {
                        errorMessage = "OCSP Antwort enthält keinen Status für das angefragte Zertifikat";
                        return false;
                    }

                    // BouncyCastle represents a good status by CertificateStatus.Good, which is
                    // null, so this reference comparison finds it; revoked and unknown statuses
                    // come as objects.
                    object certificateStatus = matchingResponse.GetCertStatus();
                    if (certificateStatus == Org.BouncyCastle.Ocsp.CertificateStatus.Good)
                    {
                        CertStatus = 0;
                        return true;
                    }
                    RevokedStatus revoked = certificateStatus as RevokedStatus;
                    if (revoked != null)
                    {
                        CertStatus = 1;
                        RevocationTime = revoked.RevocationTime.ToString();
                        // The reason is optional in OCSP; without it RevocationReason keeps the
                        // caller's value.
                        if (revoked.HasRevocationReason)
                        {
                            RevocationReason = revoked.RevocationReason.ToString();
                        }
                        errorMessage = "Zertifikat wurde gesperrt";
                        return false;
                    }
                    // Any status that is neither good nor revoked is treated as unknown.
                    CertStatus = 2;
                    errorMessage = "Zertifikatsstatus ist dem OCSP Dienst unbekannt";
                    return false;
                }

                errorMessage = string.Format("OCSP URL wird nicht unterstützt: {0}", OCSPURL);
                return false;
            }
            catch (Exception e)
            {
                // Shows the exception in a modal message box as well as returning its text.
                System.Windows.Forms.MessageBox.Show(e.ToString());
                errorMessage = e.ToString();
                return false;
            }
        }

        /// <summary>
        /// Accepts an OCSP response that is signed directly with the issuer's key, or else by a
        /// delegated responder whose certificate is embedded in the response. Such a responder must
        /// be signed by the issuer, be valid now and carry the OCSP-signing extended key usage. An
        /// exception at any step only discards that candidate, and false means no path succeeded.
        /// </summary>
        private static bool VerifyOcspResponseSignature(BasicOcspResp basicResponse, Org.BouncyCastle.X509.X509Certificate issuer)
        {
            try
            {
                // A response signed with another key returns false or throws; either way the
                // delegated responders are tried next.
                if (basicResponse.Verify(issuer.GetPublicKey()))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            // Without embedded certificates no delegated responder can be checked.
            Org.BouncyCastle.X509.X509Certificate[] responderCerts = basicResponse.GetCerts();
            if (responderCerts == null)
            {
                return false;
            }
            foreach (Org.BouncyCastle.X509.X509Certificate responder in responderCerts)
            {
                try
                {
                    responder.Verify(issuer.GetPublicKey());
                    responder.CheckValidity();
                    // OIDs are compared as dotted strings; a responder with no extended key usage
                    // extension is rejected.
                    IList extendedKeyUsage = responder.GetExtendedKeyUsage();
                    bool ocspSigning = false;
                    if (extendedKeyUsage != null)
                    {
                        foreach (object usage in extendedKeyUsage)
                        {
                            if (usage.ToString() == Org.BouncyCastle.Asn1.X509.KeyPurposeID.IdKPOcspSigning.Id)
                            {
                                ocspSigning = true;
                                break;
                            }
                        }
                    }
                    if (ocspSigning && basicResponse.Verify(responder.GetPublicKey()))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Builds an unsigned request for a single certificate. The certificate is identified by
        /// SHA-1 hashes of the issuer's name and public key together with its serial number, and
        /// the request carries no nonce.
        /// </summary>
        public static OcspReq generateOCSPRequest(Org.BouncyCastle.X509.X509Certificate issuerCert, Org.BouncyCastle.Math.BigInteger serialNumber)
        {
            // generate the id for the certificate we are looking for
            CertificateID id = new CertificateID(OiwObjectIdentifiers.IdSha1.Id, issuerCert, serialNumber);

            // basic request generation

            OcspReqGenerator gen = new OcspReqGenerator();

            gen.AddRequest(id);

            return gen.Generate();
        }

        #endregion

        #region GetChainOnline

        /// <summary>
        /// Fetches an issuer CA certificate from an LDAP directory by the issuer's name. The
        /// escaped name becomes the ou under a fixed organization and country, and the entry is
        /// read with a base search. The last value of cACertificate;binary is parsed once with SB,
        /// then returned as an SB byte string that VerifyIssuerCertificate turns back into bytes.
        /// Exceptions such as connection errors give the same message as an empty search.
        /// </summary>
        public bool GetAusstellerCertificate(string serverName, string AusstellerName, out string message, out string strCertificate)
        {
            // Falls kein Zertifikat vorhanden ist, einfach zurückgeben
            strCertificate = "";
            try
            {
                message = "";
                LdapConnection connection = new LdapConnection(serverName);
                // With AutoBind off no bind is sent before the search, so the directory is queried
                // without credentials.
                connection.AutoBind = false;
                // DN erzeugen
                string tDN = String.Format("ou={0}, o=Deutsche Telekom AG, c=DE", EscapeDnValue(AusstellerName));

                string filter = "(objectClass=*)";
                string[] attributesToReturn = null;
                // Base scope with the filter (objectClass=*) reads only the entry named by the DN
                // itself, and a null attribute list asks for all attributes.
                SearchRequest request = new SearchRequest(tDN, filter, SearchScope.Base, attributesToReturn);
                SearchResponse response = (SearchResponse)connection.SendRequest(request);
                if (response.Entries.Count == 0)
                {
                    message = "No issuer certificate found!";
                    return false;
                }
                SearchResultEntry entry = response.Entries[0];

                // The ;binary option makes the directory return the certificate as raw bytes.
                DirectoryAttribute certificateAttribute = entry.Attributes["cACertificate;binary"];

                if (null == certificateAttribute)
                {
                    message = "LDAP entry found. However, no issuer certificate stored on the entry!";
                    return false;                    
                }

                byte[] bCertificateBytes = null;
                // A multi-valued attribute leaves only its last value in bCertificateBytes.
                foreach (byte[] certificate in certificateAttribute)
                {
                    bCertificateBytes = certificate;
                }

                TElX509Certificate oCertificate = new TElX509Certificate();
                
                // The SB certificate object serves only as a parse of the bytes and is not used
                // further.
                oCertificate.LoadFromBuffer(bCertificateBytes);
                // StringOfBytes keeps the raw bytes in a string; BytesOfString in
                // VerifyIssuerCertificate reverses it.
                strCertificate = SBUtils.__Global.StringOfBytes(bCertificateBytes);
            }
            catch (Exception )
            {
                message = "No issuer certificate found!";
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Escapes a value for use inside an LDAP distinguished name. Backslash, comma, plus,
        /// double quote, angle brackets, semicolon and equals each get a preceding backslash, and #
        /// does too, but only as the first character. For example "A, B+C" becomes "A\, B\+C". Null
        /// and empty come back unchanged.
        /// </summary>
        private static string EscapeDnValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' || c == ',' || c == '+' || c == '"' || c == '<' || c == '>' || c == ';' || c == '=' || (c == '#' && i == 0))
                {
                    sb.Append('\\');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the certificate-chain section of the report and checks the chain by OCSP.
        /// strCertificate is a thumbprint in the current user's AddressBook store. Certificate and
        /// issuer details go into the placeholder map, the validity period is checked against
        /// strCertTime, and each element is checked against the one above it. Returns false with
        /// red OCSP color if the chain is too short or an OCSP check fails, and false if the
        /// Windows chain reports errors other than revocation ones. Exceptions, including a
        /// thumbprint that is not found, end in errorMessage.
        /// </summary>
        public bool VerifyChain(string OCSPURL, string strCertificate, string strCertTime, ref string errorMessage, ref int certStatus, ref string RevocationReason, ref string RevocationTime, ref String strMessage)
        {
            try
            {
                // Empty markers leave the chain section of the template visible; the short-chain
                // branch below replaces them with <!-- and --> to comment it out.
                this.addProperty("KETTE_VISIBLE_A", "");
                this.addProperty("KETTE_VISIBLE_E", "");

                X509Certificate2 x509Certificate2 = LoadFromFingerPrint(strCertificate);

                X509Chain ch = new X509Chain();

                this.addProperty("&&OCSP_DATE&&", DateTime.Now.ToString());
                // Owner
                this.addProperty("&&SIGOWNER&&", WebUtility.HtmlEncode(x509Certificate2.GetName()));
                // The signature class and type are fixed texts, not read from the certificate.
                this.addProperty("&&SIGCLASS&&", "qualifizierte Signatur mit Anbieterakkreditierung");

                this.addProperty("&&SIGTYPE&&", "Benutzer");
                this.addProperty("&&SIGSERNUM&&", x509Certificate2.GetSerialNumberString());

                this.addProperty("&&SIG_VALID_FROM&&", x509Certificate2.NotBefore.ToString());
                this.addProperty("&&SIG_VALID_TO&&", x509Certificate2.NotAfter.ToString());

                // Überprüfung des Zeitpunktes liegt im Gültigkeitszeitraum
                bool bPeriod = checkPeriod(x509Certificate2.NotBefore, x509Certificate2.NotAfter, strCertTime);
                if (bPeriod)
                {
                    this.addProperty("&&SIG_TIME_VALID&&", "Der gepr&uuml;fte Zeitpunkt liegt in der G&uuml;ltigkeitsdauerdes Zertifikates.");
                }
                else
                {
                    this.addProperty("&&SIG_TIME_VALID&&", "Der gepr&uuml;fte Zeitpunkt liegt nicht in der G&uuml;ltigkeitsdauerdes Zertifikates.");
                }

                this.addProperty("&&SIG_CHECK&&", System.DateTime.Now.ToString());

                // The Build result is ignored; ChainElements and ChainStatus are read from the
                // chain afterwards.
                ch.Build(x509Certificate2);

                strMessage = "Signaturketteninformation:\n";
                ch.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online;
                strMessage += string.Format("Sperre der Zertifikatskette: {0}\n", ch.ChainPolicy.RevocationFlag);
                strMessage += string.Format("Sperrmodus der Zertifikatskette: {0}\n", ch.ChainPolicy.RevocationMode);
                strMessage += string.Format("Verifizierungsflag der Zertifikatskette: {0}\n", ch.ChainPolicy.VerificationFlags);
                strMessage += string.Format("Überprüfungszeit der Zertifikatskette: {0}\n", ch.ChainPolicy.VerificationTime);
                strMessage += string.Format("Statuslänge Zertifikatskette: {0}\n", ch.ChainStatus.Length);
                strMessage += string.Format("Anzahl Anwendungsrichtlinien in Zertifikatskette: {0}\n", ch.ChainPolicy.ApplicationPolicy.Count);
                strMessage += string.Format("Anzahl Zertifizierungsrichtlinien in Zertifikatskette: {0}\n", ch.ChainPolicy.CertificatePolicy.Count);

                // Overview of the certificate elements contained 
                // within the specified chain. 
                strMessage += string.Format("Information der einzelnen Zertifikatkettenelemente\n");
                strMessage += string.Format("Anzahl der Zertifikatskettenelemente: {0}\n", ch.ChainElements.Count);
                strMessage += string.Format("Sind die Zertifikatskettenelemente synchronisiert? {0} \n", ch.ChainElements.IsSynchronized);

                // certPrevious holds the element just below the current one, so each pass can ask
                // OCSP about it with the current element as issuer; index is the 1-based position
                // used in the C{n} placeholder names.
                Org.BouncyCastle.X509.X509Certificate certPrevious = null;
                int index = 1;

                // Element 1 is the direct issuer; for a one-element chain Math.Min(1, 0) picks
                // element 0, the certificate itself.
                X509ChainElement chainElement = ch.ChainElements[Math.Min(1, ch.ChainElements.Count - 1)];
                this.addProperty("&&ISSUER_NAME&&", WebUtility.HtmlEncode(chainElement.Certificate.GetName()));
                this.addProperty("&&ISSUER_SERIAL&&", chainElement.Certificate.GetSerialNumberString());
                this.addProperty("&&ISSUER_VALID_FROM&&", chainElement.Certificate.NotBefore.ToString());
                this.addProperty("&&ISSUER_VALID_TO&&", chainElement.Certificate.NotAfter.ToString());
                this.addProperty("&&ISSUER_ISSUER_NAME&&", WebUtility.HtmlEncode(chainElement.Certificate.IssuerName.Name));

                // With two elements or fewer no OCSP check is done at all and the chain section is
                // hidden; index is still 1 here, so the result goes to &&C0_OCSP_RESULT&&.
                if (ch.ChainElements.Count <= 2)
                {
                    string strResult = "OCSP Prüfung nicht möglich. Zertifikat beinhaltet keine Signaturketteninformationen um eine dynamische OCSP Prüfung zu ermöglichen";
                    this.addProperty(string.Format("&&C{0}_OCSP_RESULT&&", index - 1), "OCSP Verifizierung nicht möglich");
                    strMessage += strResult + "\n";
                    this.addProperty("&&SIG_OCSP&&", strResult);
                    COLOR_OCSP_STATUS = "red";
                    this.addProperty("KETTE_VISIBLE_A", "<!--");
                    this.addProperty("KETTE_VISIBLE_E", "-->");
                    return false;
                }

                // Trace for three elements: at index 1 element 1 only becomes certPrevious. At
                // index 2 element 1 is checked against element 2 and the result lands in C1; at
                // index 3 element 2 is checked against element 3 into C2. The topmost element is
                // never itself checked, and the first failure returns false.
                foreach (X509ChainElement chainElementNext in ch.ChainElements)
                {

                    this.addProperty(string.Format("&&C{0}_CERTNAME&&", index), WebUtility.HtmlEncode(chainElementNext.Certificate.GetName()));
                    this.addProperty(string.Format("&&C{0}_CERTSERNUM&&", index), chainElementNext.Certificate.GetSerialNumberString());
                    this.addProperty(string.Format("&&C{0}_CERT_VALID_FROM&&", index), chainElementNext.Certificate.NotBefore.ToString());
                    this.addProperty(string.Format("&&C{0}_CERT_VALID_TO&&", index), chainElementNext.Certificate.NotAfter.ToString());
                    // Stores the time of this listing for each element, not a time taken from the
                    // certificate.
                    this.addProperty(string.Format("&&C{0}_VALID_DATE&&", index), System.DateTime.Now.ToString());
                    this.addProperty(string.Format("&&C{0}_ISSUER_NAME&&", index), WebUtility.HtmlEncode(chainElementNext.Certificate.IssuerName.Name));

                    strMessage += string.Format("Zertifikatskettenelement-> Name der Herausgebers: {0}\n", chainElementNext.Certificate.Issuer);
                    strMessage += string.Format("Zertifikatskettenelement-> Gültig bis: {0}\n", chainElementNext.Certificate.NotAfter);
                    strMessage += string.Format("Zertifikatskettenelement->Anzahl Erweiterungen: {0}", chainElementNext.Certificate.Extensions.Count);
                    strMessage += "\n";

                    Org.BouncyCastle.X509.X509Certificate bouncyCert = LoadBouncyFromX509Certificate(chainElementNext.Certificate);
                    if (null != certPrevious)
                    {
                        // Every check uses the same OCSPURL, and each call may overwrite
                        // certStatus and the revocation values, so after a failure they describe
                        // the link that failed.
                        bool ocspResult = VerifyOCSPEx(OCSPURL, certPrevious, bouncyCert, ref errorMessage, ref certStatus, ref RevocationReason, ref RevocationTime);
                        if (ocspResult)
                        {
                            this.addProperty(string.Format("&&C{0}_OCSP_RESULT&&", index - 1), "OCSP Verifizierung erfolgreich");
                            strMessage += "OCSP Verifizierung erfolgreich\n";
                        }
                        else
                        {
                            this.addProperty(string.Format("&&C{0}_OCSP_RESULT&&", index - 1), "OCSP Verifizierung fehlgeschlagen");
                            this.addProperty("&&SIG_OCSP&&", "OCSP Verifizierung fehlgeschlagen");
                            COLOR_OCSP_STATUS = "red";
                            strMessage += "OCSP Verifizierung fehlgeschlagen\n";
                            return false;
                        }
                    }
                    // The current element becomes the subject checked against the next element.
                    certPrevious = bouncyCert;
                    index++;


                }
                // Reached only when every checked link passed OCSP.
                this.addProperty("&&SIG_OCSP&&", "OCSP Verifizierung erfolgreich");
                COLOR_OCSP_STATUS = "green";

                // die Sperrprüfung erfolgt oben per OCSP
                foreach (X509ChainStatus chainStatus in ch.ChainStatus)
                {
                    // Revocation-unknown and offline-revocation flags are masked out because
                    // revocation was already checked by OCSP above. Any other flag fails the
                    // chain, even though the report already shows green OCSP.
                    if ((chainStatus.Status & ~(X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) != 0)
                    {
                        errorMessage = string.Format("Zertifikatskette ungültig: {0}", chainStatus.StatusInformation);
                        strMessage += errorMessage + "\n";
                        return false;
                    }
                }
                return true; //"Chain validation OK";

            }
            catch (Exception e)
            {
                errorMessage = e.ToString();
                strMessage += string.Format("Fehler bei Verifizierungder Zertifikatskette: {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Decides whether strCertTime lies strictly between notBefore and notAfter. The string is
        /// split on spaces and newlines, and tokens 0, 1, 2 and 4 are joined again, dropping token
        /// 3. So input shaped like weekday month day time year becomes weekday month day year and
        /// parses as midnight of that day with US English rules. Null or empty counts as valid;
        /// fewer than five tokens or an unparsable date count as invalid.
        /// </summary>
        private bool checkPeriod(DateTime notBefore, DateTime notAfter, string strCertTime)
        {
            bool bPeriod = false;
            if (!String.IsNullOrEmpty(strCertTime))
            {
                try
                {
                    IFormatProvider iFp = new CultureInfo("en-US", true);
                    DateTime dtCheck = DateTime.Now;
                    string[] sSplit = strCertTime.Split(new char[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    string strSpecTime = string.Format("{0} {1} {2} {3}", sSplit[0], sSplit[1], sSplit[2], sSplit[4]);

                    dtCheck = DateTime.Parse(strSpecTime, iFp);

                    // Both comparisons are strict, so a time equal to either bound is outside the
                    // period.
                    if ((notBefore < dtCheck) && (dtCheck < notAfter))
                    { bPeriod = true; }

                }
                catch (Exception)
                {
                    bPeriod = false;
                }

            }
            else
            {
                bPeriod = true;
            }
            return bPeriod;
        }

        /// <summary>
        /// Converts a .NET certificate to a BouncyCastle one by writing its DER export to a new
        /// temporary .p7c file and parsing that file back. If the parser yields null, a fixed root
        /// certificate is downloaded with ImportFromHttps and parsed instead, so the result is then
        /// not the certificate passed in. Null is returned if that download fails as well.
        /// </summary>
        public static Org.BouncyCastle.X509.X509Certificate LoadBouncyFromX509Certificate(System.Security.Cryptography.X509Certificates.X509Certificate2 x509Certificate2)
        {
            Org.BouncyCastle.X509.X509Certificate bCertificate = null;

            byte[] certData = x509Certificate2.Export(X509ContentType.Cert);

            string tempFileName = System.IO.Path.GetTempFileName();
            tempFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(tempFileName) + ".p7c");
            // CreateNew throws if the derived name already exists; the name comes from
            // GetTempFileName's unique base name.
            System.IO.FileStream fsIn = new System.IO.FileStream(tempFileName, System.IO.FileMode.CreateNew);
            System.IO.BinaryWriter bw = new System.IO.BinaryWriter(fsIn);
            bw.Write(certData);
            bw.Flush();
            bw.Close();
            fsIn.Close();

            System.IO.FileStream fsIn1 = new System.IO.FileStream(tempFileName, System.IO.FileMode.Open);

            X509CertificateParser certParser = new X509CertificateParser();
            bCertificate = certParser.ReadCertificate(fsIn1);
            fsIn1.Close();

            if (null == bCertificate)
            {
                // == Download with Certificate Chain for [Qualified Electronic Signature]
                string URL = "http://www.s-trust.de/service_support/zertifikatsmanagement/verzeichnisdienste/download_wurzelzertifikate/ordner_crt_dateien/STRUSTQualifiedRootCA2007-001.crt";
                String errMessage = "";
                String certificateFile = "";
                // The downloaded file is used only when ImportFromHttps found no <html> tag in it.
                if (ImportFromHttps(URL, ref errMessage, ref certificateFile))
                {
                    fsIn1 = new System.IO.FileStream(certificateFile, System.IO.FileMode.Open);

                    certParser = new X509CertificateParser();

                    bCertificate = certParser.ReadCertificate(fsIn1);
                    fsIn1.Close();
                }
            }

            return bCertificate;
        }

        /// <summary>
        /// Looks up the thumbprint in the current user's AddressBook store (other people's
        /// certificates), not the personal store that VerifyOCSP uses. Because validOnly is false,
        /// expired or untrusted matches are returned too. Returns the first match, or null.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 LoadFromFingerPrint(string strCertificate)
        {
            X509Store storeCertificate = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser);
            
            storeCertificate.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection foundCertificates = storeCertificate.Certificates.Find(X509FindType.FindByThumbprint, strCertificate, false);

          
            if (0 == foundCertificates.Count)
            {
                storeCertificate.Close();
                return null;
            }
            storeCertificate.Close();
            return foundCertificates[0];
        }

        /// <summary>
        /// Takes the SB byte string made by GetAusstellerCertificate and turns it back into bytes
        /// for SB to parse. That issuer certificate is then checked by OCSP against its own issuer
        /// from a Windows chain. Exceptions, such as bytes that are not a certificate, end in
        /// errorMessage and false.
        /// </summary>
        public bool VerifyIssuerCertificate(string OCSPURL, string strCertificateAsString, ref string errorMessage, ref int CertStatus, ref string RevocationReason, ref string RevocationTime)
        {
            try
            {
                TElX509Certificate oCertificate = new TElX509Certificate();
                byte[] bBytes = SBUtils.__Global.BytesOfString(strCertificateAsString);
                oCertificate.LoadFromBuffer(bBytes);
                return VerifyOCSPWithIssuer(OCSPURL, oCertificate.CertificateBinary, ref errorMessage, ref CertStatus, ref RevocationReason, ref RevocationTime);
            }
            catch (Exception e)
            {
                errorMessage = e.ToString();
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Downloads one or two certificates into temporary files from an LDAP URL or an HTTP(S)
        /// address. HTTP(S) addresses are fetched directly and, on failure, rewritten into a
        /// directory lookup. LDAP URLs go to ImportFromLDAPEx and, on failure, are retried once
        /// after two text replacements. certificateFile2 is cleared first and set only when the
        /// LDAP search returns a second entry.
        /// </summary>
        public bool ImportFromLDAP(string LDAPURL, ref string errorMessage, ref string certificateFile, ref string certificateFile2)
        {
            bool bResult = false;
            certificateFile2 = "";

            if (LDAPURL.StartsWith("https://") || LDAPURL.StartsWith("http://"))
            {
                bResult = ImportFromHttps(LDAPURL, ref errorMessage, ref certificateFile);

                // S-Trust verwendet nun eine Adresse, welche der LDAP- Importfunktion entspricht
                // c=PN
                // sernum=SER00001 -> SER001
                if (!bResult)
                {
                    // Trace of the rewrite: once the fixed web-service prefix is removed, a
                    // remainder such as X/AB.CD.crt loses everything up to the first slash, giving
                    // AB.CD.crt. The text before the first dot, AB, becomes the prefix and the
                    // next segment, CD, the serial part, so the lookup is cn=AB CD on a fixed
                    // directory host. A missing slash or dot returns the failed download result.
                    int iPos = 0;
                    string strLdapURL = LDAPURL;
                    strLdapURL = strLdapURL.Replace("https://www.zvs-user.s-trust.de/zvs/ds/DsZertifikateSuchen/zertifikatsKette/", "");

                    iPos = strLdapURL.IndexOf("/");
                    if (-1 == iPos)
                    {
                        return bResult;
                    }
                    strLdapURL = strLdapURL.Substring(iPos+1);
                    
                    iPos = strLdapURL.IndexOf(".");
                    if (-1 == iPos)
                    { return bResult; }
                    string sPrefix = strLdapURL.Substring(0, iPos);

                    strLdapURL = strLdapURL.Substring(iPos+1);

                    iPos = strLdapURL.IndexOf(".");
                    if (-1 == iPos)
                    { return bResult; }
                    string sSernum = strLdapURL.Substring(0, iPos);

                    string strFullLDAP = string.Format("ldap://directory.s-trust.de/cn={0} {1}", sPrefix, sSernum);

                    // Turns the percent-encoded ü (UTF-8 bytes C3 BC) back into the character
                    // itself within the DN.
                    strFullLDAP = strFullLDAP.Replace("%C3%BC", "ü");

                    bResult = ImportFromLDAPEx(strFullLDAP, ref errorMessage, ref certificateFile, ref certificateFile2);
                }
                // HTTP(S) input returns here, so the retry below applies only to LDAP URLs.
                return bResult;
            }
            else
            {
                bResult = ImportFromLDAPEx(LDAPURL, ref errorMessage, ref certificateFile, ref certificateFile2);
            }
            
            if (!bResult)
            {
                // Retry trace: a cn ending in PN SER0000001 becomes PNSER0000001 and then PNSER1.
                // Every occurrence of six zeros anywhere in the URL is removed.
                LDAPURL = LDAPURL.Replace("PN SER", "PNSER");
                LDAPURL = LDAPURL.Replace("000000", "");
                bResult = ImportFromLDAPEx(LDAPURL, ref errorMessage, ref certificateFile, ref certificateFile2);
            }
            return bResult;
        }


        /// <summary>
        /// Downloads URL into a temporary file whose extension is the URL's last four characters,
        /// such as .crt, and sets certificateFile even if the check then fails. The file is read
        /// back as text and rejected if it contains a lower-case &lt;html&gt; tag, since that is a
        /// web page rather than a certificate. Exceptions, including a URL shorter than four
        /// characters, give false with the exception message.
        /// </summary>
        public static bool ImportFromHttps(string URL, ref string errorMessage, ref string certificateFile)
	    {
		    try
		    {
                string tempFileName = System.IO.Path.GetTempFileName();
                string strExtension = URL.Substring(URL.Length - 4);
                tempFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(tempFileName) + strExtension);
			    WebClient webClient = new WebClient();
			    webClient.DownloadFile(URL, tempFileName);

                certificateFile = tempFileName;

                // Suchen nach <html>
                string strContent = System.IO.File.ReadAllText(tempFileName);
                int iPos = strContent.IndexOf("<html>");
                if (-1 == iPos)
                {
                    // Zertifikat ok
                    return true;
                }
                return false;
		    } 
            catch (Exception ex)
		    {
                errorMessage = ex.Message;
                return false;
		    }

	    }

        private bool ImportFromLDAPEx(string LDAPURL, ref string errorMessage, ref string certificateFile, ref string certificateFile2)
	    {
            try
		    {           
                // Parse ldap: LDAP URL    
                int iPos = LDAPURL.IndexOf("://");
                if (-1 == iPos)
                {
                    errorMessage = "Could not find ldap:// pr http:// in URL";
                    return false;
                }

                string strType = LDAPURL.Substring(0, iPos);
                LDAPURL = LDAPURL.Substring(iPos + 3);
                strType = strType.ToUpper();
                if ("LDAP" != strType)
                {
                    errorMessage = "Only LDAP certificates repositories supported at this time";
                    return false;
                }

                iPos = LDAPURL.IndexOf("/");
                if (-1 == iPos)
                {
                    errorMessage = "Syntax of LDAP request unsupported. Syntax: ldap://[Servername]/[Certificate Location]";
                    return false;
                }

                // Everything before the first slash goes to LdapConnection, so a port given as
                // host:389 is kept.
                string strServername = LDAPURL.Substring(0, iPos);

                LDAPURL = LDAPURL.Substring(iPos + 1);

                // ldap://directory.s-trust.de/cn=STRUSTQualifiedSubCA2007-001 PNSER00001000,ou=DE,o=Bundesnetzagentur,c=DE?caCertificate
                iPos = LDAPURL.IndexOf("?");
                if (-1 != iPos)
                {
                    LDAPURL = LDAPURL.Substring(0, iPos);
                }
                
                // Cleared only after parsing succeeds, so early parse errors keep their own
                // message.
                errorMessage = "";
			    LdapConnection oLdapConnection = new LdapConnection(strServername);
			    oLdapConnection.AutoBind = false;

			    string filter = "(objectClass=*)";
			    string[] attributesToReturn = null;
                SearchRequest searchRequest = new SearchRequest(LDAPURL, filter, SearchScope.Base, attributesToReturn);
			    SearchResponse response = (SearchResponse) oLdapConnection.SendRequest(searchRequest);
			    if (response.Entries.Count == 0)
			    {
                    errorMessage = "No certificate found!";
                    return false;
			    }
			    SearchResultEntry entry = response.Entries[0];

			    DirectoryAttribute certificateAttribute = entry.Attributes["userCertificate;binary"];

			    if (null == certificateAttribute)
			    {
                    errorMessage = "LDAP entry found. However, no certificate stored on the entry!";
                    return false;
			    }

                // Only the last value of a multi-valued attribute is kept.
                byte[] bCertificate = null;
                foreach (byte[] certificate in certificateAttribute)
				{
                    bCertificate = certificate;
				}

                // now that we have the certificate as byte array we create
                // a file in the temp folder
                {

                    string tempFileName = System.IO.Path.GetTempFileName();
                    tempFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(tempFileName) + ".cer");
                    System.IO.FileStream fs = new System.IO.FileStream(tempFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    System.IO.BinaryWriter w = new System.IO.BinaryWriter(fs);
                    w.Write(bCertificate);
                    w.Close();
                    fs.Close();

                    certificateFile = tempFileName;

                    // When a second entry is returned, it must hold a certificate too, or the call
                    // returns false although certificateFile has already been written.
                    if (response.Entries.Count > 1)
                    {
                        entry = response.Entries[1];

                        certificateAttribute = entry.Attributes["userCertificate;binary"];

                        if (null == certificateAttribute)
                        {
                            errorMessage = "LDAP entry found. However, no certificate stored on the entry!";
                            return false;
                        }

                        bCertificate = null;
                        foreach (byte[] certificate in certificateAttribute)
				        {
                            bCertificate = certificate;
				        }

                        tempFileName = System.IO.Path.GetTempFileName();
                        tempFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(tempFileName) + ".cer");
                        fs = new System.IO.FileStream(tempFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                        w = new System.IO.BinaryWriter(fs);
                        w.Write(bCertificate);
                        w.Close();
                        fs.Close();

                        certificateFile2 = tempFileName;
                    }

                    return true;
                }

            }
		    catch (Exception oError)
		    {
                errorMessage = oError.Message;
                return false;
            }
        }
    }

}
