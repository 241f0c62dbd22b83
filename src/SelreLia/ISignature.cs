using System;

namespace SelreLia
{
    public interface ISignature
    {
        /// <summary>
        /// CheckSignature
        /// </summary>
        /// <param name="strFingerPrint">Fingerprint des Zertifikates</param>
        /// <param name="strSignatureFile">Signaturdatei auf Festplatte zu verifizieren</param>
        /// <param name="strTextFile">Zu überprüfende Datei auf der Festplatte</param>
        /// <param name="bValidCertificate">Angabe darüber ob das Zertifikat gültig ist</param>
        /// <param name="strMessage">Nachrichtenergebnis der Überprüfung</param>
        /// <returns>Verifizierungsergebniss 1 für gültige Signatur</returns>
        int CheckSignature(string strSignatureFile, string strFingerPrint, string strTextFile, out bool bValidCertificate, out string strMessage);
        
        int GetCertificateInfo(string strFingerPrint, out string strOwner, out string strAussteller, out string strAlgorithm, out string strValidFrom, out string ValidTo);
        int ShowCertificate(string strFingerPrint);
        bool VerifyOCSP(string OCSPURL, string strFingerPrint, ref string errorMessage, ref int CertStatus, ref string RevocationReason, ref string RevocationTime);
        
        /// <summary>
        /// retrieves the serialized certificate of an issuer such as "DTAG Signaturanbieter Classb3 CA"
        /// e.g.
        /// - "DTAG Signaturanbieter Classb3 CA" -> "DTAG Signaturanbieter Class3 Root"
        ///   (there are in fact two sub-CAs of the Classb3... one static one for signing CAs and another one for enterprise CAs)
        /// - "DTAG Signaturanbieter Classb4 CA" -> "DTAG Signaturanbieter Class4 Root"
        ///   (there is only one)
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="AusstellerName"></param>
        /// <param name="message"></param>
        /// <param name="strCertificate"></param>
        /// <returns></returns>
        bool GetAusstellerCertificate(string serverName, string AusstellerName, out string message, out string strCertificate);
        bool VerifyIssuerCertificate(string OCSPURL, string strCertificateAsString, ref string errorMessage, ref int CertStatus, ref string RevocationReason, ref string RevocationTime);
        bool ImportFromLDAP(string LDAPURL, ref string errorMessage, ref string certificateFile, ref string certificateFile2);

        /// <summary>
        /// VerifyChain
        /// </summary>
        /// <param name="OCSPURL"></param>
        /// <param name="strCertificate"></param>
        /// <param name="errorMessage"></param>
        /// <param name="certStatus"></param>
        /// <param name="RevocationReason"></param>
        /// <param name="RevocationTime"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        bool VerifyChain(string OCSPURL, string strCertificate, string strTime, ref string errorMessage, ref int certStatus, ref string RevocationReason, ref string RevocationTime, ref String progress);

        void clearProperties();
        void addProperty(string prop_name, string prop_value);
        bool generateAndDisplayReport();
        void setStatusColor(string color);
    }
}
