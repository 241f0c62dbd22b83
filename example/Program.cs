// The host's part, which a Windows host program does through COM: creates Signature as ISignature
// and runs one job per command word, printing the return value and every out and ref value.
using System;
using System.Linq;
using SelreLia;

class Program
{
    static void Main(string[] args)
    {
        // The job runs through the ISignature interface only, so the example exercises exactly the
        // members the interface exposes. Every string starts as "" because a ref argument must be
        // assigned before the call.
        ISignature signature = new Signature();
        string message = "", reason = "", time = "", certificate = "", file = "", file2 = "";
        int status = 0;
        // With no argument the empty string matches no case and falls to the usage text.
        switch (args.Length > 0 ? args[0] : "")
        {
            case "check":
                // The fourth argument after the word goes in as a property before the check, under
                // the same key whose placeholder the report fills, so Report below can show the
                // signature time.
                signature.addProperty("&&SIGTIME&&", args[4]);
                bool valid;
                int result = signature.CheckSignature(args[1], args[2], args[3], out valid, out message);
                Print("CheckSignature", result, "bValidCertificate", valid, "strMessage", message);
                // Only a result of exactly 1 turns the status green. Every other code turns it
                // red, such as 2 for a fingerprint found in no store.
                Report(signature, result == 1);
                break;
            case "info":
                string owner, issuer, algorithm, from, to;
                result = signature.GetCertificateInfo(args[1], out owner, out issuer, out algorithm, out from, out to);
                Print("GetCertificateInfo", result, "strOwner", owner, "strAussteller", issuer, "strAlgorithm", algorithm, "strValidFrom", from, "ValidTo", to);
                break;
            case "show":
                Print("ShowCertificate", signature.ShowCertificate(args[1]));
                break;
            case "ocsp":
                bool ok = signature.VerifyOCSP(args[1], args[2], ref message, ref status, ref reason, ref time);
                Print("VerifyOCSP", ok, "errorMessage", message, "CertStatus", status, "RevocationReason", reason, "RevocationTime", time);
                break;
            case "issuer":
            case "verifyissuer":
                // Both words take the same two values, shifted by one. For "issuer LDAP NAME" they
                // are args[1] and args[2]. "verifyissuer OCSPURL LDAP NAME" puts the OCSP URL in
                // args[1], so there they are args[2] and args[3].
                string ldapServer = args[0] == "issuer" ? args[1] : args[2];
                string issuerName = args[0] == "issuer" ? args[2] : args[3];
                ok = signature.GetAusstellerCertificate(ldapServer, issuerName, out message, out certificate);
                // The certificate comes back as a string holding one char per byte, so each char
                // is printed as two hex digits; for example, char 0x30 becomes "30".
                Print("GetAusstellerCertificate", ok, "message", message, "strCertificate (hex)", string.Concat(certificate.Select(c => ((int)c).ToString("X2"))));
                if (args[0] == "verifyissuer")
                {
                    // The message is cleared so that VerifyIssuerCertificate's ref message does
                    // not start out holding the lookup's text.
                    message = "";
                    // The string just fetched from LDAP is passed on unchanged as the certificate
                    // to check at the OCSP URL in args[1].
                    ok = signature.VerifyIssuerCertificate(args[1], certificate, ref message, ref status, ref reason, ref time);
                    Print("VerifyIssuerCertificate", ok, "errorMessage", message, "CertStatus", status, "RevocationReason", reason, "RevocationTime", time);
                }
                break;
            case "import":
                ok = signature.ImportFromLDAP(args[1], ref message, ref file, ref file2);
                Print("ImportFromLDAP", ok, "errorMessage", message, "certificateFile", file, "certificateFile2", file2);
                break;
            case "chain":
                string progress = "";
                ok = signature.VerifyChain(args[1], args[2], args[3], ref message, ref status, ref reason, ref time, ref progress);
                Print("VerifyChain", ok, "errorMessage", message, "certStatus", status, "RevocationReason", reason, "RevocationTime", time, "progress", progress);
                Report(signature, ok);
                break;
            default:
                Console.WriteLine("check SIGFILE FINGERPRINT TEXTFILE SIGTIME | info FINGERPRINT | show FINGERPRINT | ocsp URL FINGERPRINT | issuer LDAPSERVER ISSUERNAME"
                    + " | verifyissuer OCSPURL LDAPSERVER ISSUERNAME | import URL | chain OCSPURL FINGERPRINT TIME");
                break;
        }
    }

    // as a host ends a check: the status colour by the result, then the report
    static void Report(ISignature signature, bool ok)
    {
        // The colour is set before the report is generated, because the report template takes it.
        signature.setStatusColor(ok ? "green" : "red");
        Print("generateAndDisplayReport", signature.generateAndDisplayReport());
    }

    // the job's return value, then name and value of each out and ref value
    static void Print(string job, object result, params object[] values)
    {
        Console.WriteLine("{0}: {1}", job, result);
        // The values must come in name, value pairs, so i steps by two. For example,
        // Print("ShowCertificate", 2) prints only "ShowCertificate: 2".
        for (int i = 0; i < values.Length; i += 2)
        {
            Console.WriteLine("  {0} = {1}", values[i], values[i + 1]);
        }
    }
}
