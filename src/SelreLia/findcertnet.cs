/*
 * Verifies detached RSA signatures over a file against a certificate found by its SHA1 fingerprint
 * in the current user's certificate store, and reads details from that certificate, shows it or
 * exports it. Every lookup opens the store through CAPICOM and filters by fingerprint. The verify
 * methods then load the signed file and signature file and record results on the passed Signature
 * object through addProperty. They also append German progress text to strMessage and write
 * entries to the "Imageviewer" event source. verifySignature checks the signature against the
 * public key that GetCertPublicKey writes into static fields, so that extraction must run before
 * the RSA check. verifySignatureBouncyCastle verifies with BouncyCastle, trying SHA1 and then
 * SHA256, and applies a signing-date rule to SHA1 results.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Diagnostics;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using System.DirectoryServices.Protocols;
using Org.BouncyCastle.Asn1.X509;

namespace SelreLia
{
    /// <summary>
    /// Store, collection and key fields are static, so every instance and call shares them, and
    /// each lookup overwrites the collection left by the previous one.
    /// </summary>
    [ComVisible(false)]
    class FindCertnet
    {
        private const uint X509_ASN_ENCODING = 1;
        private const uint PKCS_7_ASN_ENCODING = 65536;

        /// <summary>
        /// Structure type passed to CryptDecodeObject so that the certificate's encoded public key
        /// is decoded into a CryptoAPI PUBLICKEYBLOB.
        /// </summary>
        private const uint RSA_CSP_PUBLICKEYBLOB = 19;
        #pragma warning disable 618
        /// <summary>
        /// Replaced with a new store object at the start of every public method, so a value from an
        /// earlier call is never reused.
        /// </summary>
        private static CAPICOM.StoreClass oStore;
        private static CAPICOM.Certificates oCerts;
        private static CAPICOM.Certificate theCert;
        private byte[] PublicKey;
        /// <summary>
        /// Store opened first by every lookup; only the two verify methods fall back to "MY" when
        /// opening it fails.
        /// </summary>
        private static String storeName = "ADDRESSBOOK";
        /// <summary>
        /// While true, GetCertPublicKey dumps the encoded key, blob headers, exponent and modulus
        /// to the console.
        /// </summary>
        private static bool verbose = true;
        /// <summary>
        /// Set by GetCertPublicKey from the blob's bit length; for a 2048-bit key this holds 2048.
        /// </summary>
        private static uint certkeysize;
        /// <summary>
        /// Big-endian modulus and exponent written by GetCertPublicKey and read by verifySignature
        /// when building RSAParameters; they keep the last extracted key until the next extraction.
        /// </summary>
        private static byte[] certkeymodulus;
        private static byte[] certkeyexponent;
        /// <summary>
        /// Both ASN encoding flags ORed together, so CryptDecodeObject accepts X.509 or PKCS#7
        /// encoded input.
        /// </summary>
        private static uint ENCODING_TYPE = (PKCS_7_ASN_ENCODING | X509_ASN_ENCODING);

        /// <summary>
        /// Returns 1 when the signature matches, 2 when no certificate has the fingerprint, and 3
        /// when the signature does not match or any step throws. Certificate validity is reported
        /// separately through bValidCertificate, so a matching signature can come with an invalid
        /// certificate.
        /// </summary>
        public Int32 verifySignature(String strSignatureFile, String strFingerPrint, String strTextFile, out Boolean bValidCertificate, ref String strMessage, Signature sign)
	{
			string source = "Imageviewer";
			string LogName = "Application"; 
			// The event source must exist before any WriteEntry call below, so it is registered in
			// the Application log the first time it is missing.
			if (!EventLog.SourceExists(source))
			{
				EventLog.CreateEventSource(source, LogName);
			}

			// A failure to log only shows a message box; verification continues. strMessage is
			// reset here, so text the caller passed in is discarded.
			try
			{
				string strTemp = String.Format("Starte Überprüfung Signatur. Signaturdatei:{0}, FingerPrint:{1}, Text:{2}", strSignatureFile, strFingerPrint, strTextFile);
				strMessage = strTemp + "\n";
				EventLog.WriteEntry(source, strTemp);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString());
			}

			// An out parameter must be assigned on every path, including the early return 2 and
			// the catch block, so it is set to false before anything can fail.
			bValidCertificate = false;

            try
            {
				bValidCertificate = false;
				oStore = new CAPICOM.StoreClass();
				Boolean bReturn = true;

				// When opening the configured store throws, the failure is only logged and "MY" is
				// tried next; if that also throws, the outer catch returns 3.
				try
				{
					EventLog.WriteEntry(source, "Öffne Zertifikatspeicher¨lokaler Benutzer");
					oStore.Open(CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE, storeName, CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_EXISTING_ONLY);
				}
				catch (Exception)
				{
					EventLog.WriteEntry(source, "Zertifikatspeicher konnte nicht geöffnet werden");
					bReturn = false;
				}
				if (bReturn == false)
				{
					EventLog.WriteEntry(source, "Öffne MY Zertifikatsspeicher");
					oStore.Open(CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE, "MY", CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_EXISTING_ONLY);
				}
				
				oCerts = oStore.Certificates;

				EventLog.WriteEntry(source, "Search for certificate from fingerprint");
				strMessage += "Suche für Zertifikate die dem Fingerprint entsprechen\n";
				// The fingerprint is matched as a SHA1 hash. Find returns a new collection that
				// replaces the full store listing held in the shared field.
				oCerts = oCerts.Find(CAPICOM.CAPICOM_CERTIFICATE_FIND_TYPE.CAPICOM_CERTIFICATE_FIND_SHA1_HASH, strFingerPrint, false);
				
				EventLog.WriteEntry(source, String.Format("{0} Zertifikate gefunden.", oCerts.Count));
				

				if (oCerts.Count > 0)
                {
					EventLog.WriteEntry(source, String.Format("{0} Zertifikate gefunden", oCerts.Count));
					strMessage += String.Format("{0} Zertifikate gefunden\n", oCerts.Count);
					// CAPICOM collections are indexed from 1, so this takes the first match;
					// further matches are counted but ignored.
					CAPICOM.Certificate oCert = (CAPICOM.Certificate)oCerts[1];
					CAPICOM.ICertContext context = (CAPICOM.ICertContext)oCert;
					// The CAPICOM object exposes its native certificate context as an int, which
					// is wrapped in an IntPtr so that a .NET X509Certificate can be built over the
					// same certificate.
					int certContext = context.CertContext;
					IntPtr certPointer = new IntPtr(certContext);
                    if (certPointer != IntPtr.Zero)
                    {
                        X509Certificate cert = new X509Certificate(certPointer);
						EventLog.WriteEntry(source, "Herauslesen des öffentlichen Zertifikatsschlüssels\n");
                        // Fills certkeymodulus and certkeyexponent, which the RSA import below
                        // reads. Its bool result is not checked, so a failed decode leaves the
                        // fields from an earlier call in place.
                        GetCertPublicKey(cert);
                    }
                    // CAPICOM's own validity check; it only affects bValidCertificate and never
                    // the return code.
                    bValidCertificate = oCert.IsValid().Result;
					EventLog.WriteEntry(source, String.Format("Status of certificate {0}", bValidCertificate));
                }
                else 
                {
					EventLog.WriteEntry(source, "Return from verifySignature with returncode 2");
					strMessage += String.Format("Keine Zertifikate mit dem angegebenen Fingerprint im Zertifikatsspeicher gefunden\n");
                    return 2;
                }

                FileStream fs = new FileStream(strTextFile, FileMode.Open, FileAccess.Read);
                BinaryReader br = new BinaryReader(fs);
                // Reads the whole signed file at once; the cast to int limits it to files under 2
                // GB.
                byte[] textToSign = br.ReadBytes((int)fs.Length);
				// A 1,000-byte document records "1000" as the document length.
				sign.addProperty("&&DOCLENGTH&&", textToSign.GetLength(0).ToString());
				sign.addProperty("&&SIGALG&&", "SHA1");

				br.Close();
                fs.Close();

                SHA1Managed SHA1 = new SHA1Managed();
				Byte[] hashBytes = SHA1.ComputeHash(textToSign, 0, textToSign.Length);
				strMessage += String.Format("SHA1 Hash der Daten:{0}\n",getStringFromByteArray(hashBytes));

				SHA256Managed SHA256 = new SHA256Managed();
				Byte[] hashBytes256 = SHA256.ComputeHash(textToSign, 0, textToSign.Length);
				strMessage += String.Format("SHA256 Hash der Daten:{0}\n", getStringFromByteArray(hashBytes256));


				// All three digests are written to fixed names in the temp folder, and
				// FileMode.Create overwrites the files left by the previous call.
				fs = new FileStream(Path.Combine(System.IO.Path.GetTempPath(),"hashSHA1.bin"), FileMode.Create, FileAccess.Write);
				BinaryWriter bw = new BinaryWriter(fs);
				bw.Write(hashBytes);
				fs.Close();

				fs = new FileStream(Path.Combine(System.IO.Path.GetTempPath(), "hashSHA256.bin"), FileMode.Create, FileAccess.Write);
				bw = new BinaryWriter(fs);
				bw.Write(hashBytes256);
				fs.Close();

				MD5 md5 = new MD5CryptoServiceProvider();
				Byte[] hashMD5 = md5.ComputeHash(textToSign, 0, textToSign.Length);
				fs = new FileStream(Path.Combine(System.IO.Path.GetTempPath(),"hashMD5.bin"), FileMode.Create, FileAccess.Write);
				bw = new BinaryWriter(fs);
				bw.Write(hashMD5);
				fs.Close();


				fs = new FileStream(strSignatureFile, FileMode.Open, FileAccess.Read);
                br = new BinaryReader(fs);
                // Reads at most 20000 bytes; a shorter file yields an array of exactly its length,
                // which becomes the signature bytes.
                Byte[] signature = br.ReadBytes(20000);
                br.Close();
                fs.Close();

				// Signature length is recorded in bits: a 256-byte signature gives "2048".
				sign.addProperty("&&SIGLEN&&", (signature.GetLength(0) * 8).ToString());
				// Create byte arrays to hold the key information.
				RSAParameters RSAParams = new RSAParameters();

				// The key comes from the static fields, not from the certificate object found
				// above, so this relies on GetCertPublicKey having run first.
				RSAParams.Modulus = certkeymodulus;
				RSAParams.Exponent = certkeyexponent;

				// Create a RSACryptoServiceProvider instance.
				RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();

				// Import the key information.
				RSA.ImportParameters(RSAParams);

				// Create an RSAPKCS1SignatureDeformatter object and pass it the 
				// RSACryptoServiceProvider to transfer the public key.
				RSAPKCS1SignatureDeformatter RSADeformatter = new RSAPKCS1SignatureDeformatter(RSA);

				// Set the hash algorithm to SHA1.
                RSADeformatter.SetHashAlgorithm("SHA1");

				strMessage += String.Format("Überprüfen der Signatur mit SHA1\n");

				EventLog.WriteEntry(source, "Verify Signature with RSA");

				// Verify the signature and display the result.
				if (RSADeformatter.VerifySignature(hashBytes, signature))
                {
					strMessage += String.Format("Die Signatur ist gültig\n");
					EventLog.WriteEntry(source, "Die Signatur ist gültig");

					sign.addProperty("&&HASHOK&&", "Die Signatur ist gültig");
					return 1;
                }
                else
                {
					sign.addProperty("&&HASHOK&&", "Die Signatur ist nicht gültig");
					strMessage += String.Format("Die Signatur ist nicht gültig\n");
					EventLog.WriteEntry(source, "Die Signatur ist nicht gültig");
					return 3;

				}
                


            }
            catch (Exception ex)
            {
				// The exception text goes both into the HASHOK property and into strMessage, so
				// the caller sees the error wherever it shows the result.
				string strErrTemp = String.Format("Fehler in FindCertnet.verifySignature{0}\n", ex.ToString());
				sign.addProperty("&&HASHOK&&", strErrTemp);
				strMessage += strErrTemp ;

				return 3;
            }
        }


        /// <summary>
        /// Converts the certificate's DER-encoded public key into a CryptoAPI PUBLICKEYBLOB, then
        /// splits it into a big-endian exponent and modulus for RSAParameters. It returns false if
        /// the decode or the modulus copy fails; in that case the static key fields may keep
        /// earlier values.
        /// </summary>
        public static bool GetCertPublicKey(X509Certificate cert)
        {
            byte[] cryptoByteArr;

            // Extract encoded publickeyblob from certificate

            byte[] publicKeyArr = cert.GetPublicKey();
            // On input this is the buffer size; CryptDecodeObject overwrites it with the number of
            // bytes needed or written.
            uint typeData = 0; 

            // Retrieve info. to generate properly formatted publickeyblob
            if (verbose)
            {
                Console.WriteLine();
                showBytes("Encoded publickey", publicKeyArr);
                Console.WriteLine();
            }
            // First call of the two-call pattern: with a null buffer it only reports the needed
            // size in typeData, which then sizes cryptoByteArr.
            if (Win32.CryptDecodeObject(ENCODING_TYPE,        // encoding type
                                            RSA_CSP_PUBLICKEYBLOB,      // type of encoded content
                                            publicKeyArr,                        // encoded information
                                            (uint)publicKeyArr.Length,                 // size of encoded info
                                            0,                          // 
                                            null,                       // buffer to send info back in
                                            ref typeData) == true)                     // field size needed
            {

                cryptoByteArr = new byte[typeData];

                // The second call fills the buffer. Its result only gates the verbose dump, so the
                // parsing below goes ahead even if this call reports failure.
                if (Win32.CryptDecodeObject(ENCODING_TYPE,                 //encoding type
                                                RSA_CSP_PUBLICKEYBLOB,               //type of encoded content
                                                publicKeyArr,                        //encoded information
                                                (uint)publicKeyArr.Length,           //size of encoded info
                                                0,
                                                cryptoByteArr,               //buffer to send info back in
                                                ref typeData) == true && verbose)
                {
                    showBytes("CryptoAPI publickeyblob", cryptoByteArr);
                }

            }
            else
            {
                Console.WriteLine("Couldn't decode publickeyblob from certificate publickey");
                return false;
            }
            // Copy formatted headers from publickeyblob 
            PUBKEYBLOBHEADERS pubkeyheaders;
            pubkeyheaders = new PUBKEYBLOBHEADERS( );

            // The fixed-size header struct is copied out through unmanaged memory, since
            // Marshal.PtrToStructure reads from a pointer and not from a managed array. The memory
            // is freed right after.
            int pheadersize = Marshal.SizeOf(pubkeyheaders);
            IntPtr headerPtr = Marshal.AllocHGlobal(pheadersize);
            Marshal.Copy(cryptoByteArr, 0, headerPtr, pheadersize);
            pubkeyheaders = (PUBKEYBLOBHEADERS)Marshal.PtrToStructure(headerPtr, typeof(PUBKEYBLOBHEADERS));
            Marshal.FreeHGlobal(headerPtr);

            // display headers from publickeyblob
            if (verbose)
            {
                Console.WriteLine("\n ---- PUBLICKEYBLOB headers ------");
                Console.WriteLine("  btype     {0}", pubkeyheaders.bType);
                Console.WriteLine("  bversion  {0}", pubkeyheaders.bVersion);
                Console.WriteLine("  reserved  {0}", pubkeyheaders.reserved);
                Console.WriteLine("  aiKeyAlg  0x{0:x8}", pubkeyheaders.aiKeyAlg);
                // Prints the four bytes of the magic field as ASCII characters next to their hex
                // value.
                string magicText = (new ASCIIEncoding()).GetString(BitConverter.GetBytes(pubkeyheaders.magic));
                Console.WriteLine("  magic     0x{0:x8}     '{1}'", pubkeyheaders.magic, magicText);
                Console.WriteLine("  bitlen    {0}", pubkeyheaders.bitlen);
                Console.WriteLine("  pubexp    {0}", pubkeyheaders.pubexp);
                Console.WriteLine(" --------------------------------");
            }

            // Bit length from the header; it also sets the modulus size in bytes below.
            certkeysize = pubkeyheaders.bitlen;  // key size

            // RSA public key exponent
            byte[] rsaExponent = BitConverter.GetBytes(pubkeyheaders.pubexp);
            // The blob stores the exponent as a little-endian uint, while RSAParameters expects
            // big-endian bytes. For 65537, GetBytes gives 01 00 01 00 and the reverse gives 00 01
            // 00 01, keeping the leading zero byte.
            Array.Reverse(rsaExponent);
            certkeyexponent = rsaExponent;

            if (verbose)
            {
                showBytes("\nPublic key exponent (big-endian order):", rsaExponent);
            }

            // RSA public key modulus
            int bytelengthKeysize = (int)(pubkeyheaders.bitlen) / 8;
            // A 2048-bit key gives a 256-byte modulus; bit lengths that are not a multiple of 8
            // are truncated by the integer division.
            byte[] rsaModulus = new byte[bytelengthKeysize];


            // If the blob is shorter than header plus modulus, Array.Copy throws. The catch
            // reports it and returns false without touching certkeymodulus.
            try
            {
                // modulus starts after the public key blob header (12) plus 4 bytes of the 'magic' field
                // plus bitlength field [piggybacking on the bit count to get modulus size]
                Array.Copy(cryptoByteArr, pheadersize, rsaModulus, 0, bytelengthKeysize);

                // reverse modulus bytes for big-endian storage
                Array.Reverse(rsaModulus);
                // The blob stores the modulus little-endian, and reversing it gives the big-endian
                // order RSAParameters needs.
                certkeymodulus = rsaModulus;

                if (verbose)
                {
                    showBytes("\nPublic key modulus  (big-endian order):", rsaModulus);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Problem getting modulus from publickeyblob");
                return false;

            }

            return true;
        }

        /// <summary>
        /// Writes a title with the byte count, then each byte as two hex digits, starting a new
        /// line after every 16 bytes; i counts from 1 so that i % 16 marks the end of each row.
        /// </summary>
        private static void showBytes(string info, byte[] data)
        {
            Console.WriteLine("{0}  [{1} bytes]", info, data.Length);
            for (int i = 1; i <= data.Length; i++)
            {
                Console.Write("{0:X2}  ", data[i - 1]);
                if (i % 16 == 0)
                    Console.WriteLine();
            }
            Console.WriteLine();
        }

		/// <summary>
		/// Returns 1 and fills the out strings from the first certificate matching the fingerprint,
		/// or returns 2 with all strings empty. If the native context pointer is zero, it still
		/// returns 1 with empty strings.
		/// </summary>
		public Int32 GetCertificateInfo(String strFingerPrint, out String strOwner, out String strAussteller, out String strAlgorithm, out String strValidFrom, out String strValidTo)
		{
			oStore = new CAPICOM.StoreClass();
			strOwner = "";
			strAussteller = "";
			strValidFrom = "";
			strValidTo = "";
			strAlgorithm = "";
			
			// Only the configured store is tried here, without the "MY" fallback, and an exception
			// from Open reaches the caller.
			oStore.Open(
				CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE,
				storeName,
				CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_EXISTING_ONLY);

			// Get CertificateCollection
			oCerts = oStore.Certificates;

			oCerts = oCerts.Find(CAPICOM.CAPICOM_CERTIFICATE_FIND_TYPE.CAPICOM_CERTIFICATE_FIND_SHA1_HASH, strFingerPrint, false);



			if (oCerts.Count > 0)
			{
				CAPICOM.Certificate oCert = (CAPICOM.Certificate)oCerts[1];
				CAPICOM.ICertContext context = (CAPICOM.ICertContext)oCert;
				int certContext = context.CertContext;
				IntPtr certPointer = new IntPtr(certContext);
				if (certPointer != IntPtr.Zero)
				{
					X509Certificate cert = new X509Certificate(certPointer);
					strOwner = cert.GetName();
					// Keeps only the common name: a subject like "CN=Anna, O=Org" becomes "Anna".
					// With no "CN=" the full name stays, and with no comma after it the rest of
					// the string stays.
					int it = strOwner.IndexOf("CN=");
					if (it != -1)
					{
						strOwner = strOwner.Substring(it + 3);
						it = strOwner.IndexOf(",");
						if (it != -1)
						{
							strOwner = strOwner.Substring(0, it);
						}
					}
					strAussteller = cert.GetIssuerName();
					it = strAussteller.IndexOf("CN=");
					if (it != -1)
					{
						strAussteller = strAussteller.Substring(it + 3);
						it = strAussteller.IndexOf(",");
						if (it != -1)
						{
							strAussteller = strAussteller.Substring(0, it);
						}
					}
					strAlgorithm = cert.GetKeyAlgorithm();
					// Both dates are cut at the first space, so only the date part of the string
					// remains and the time part is dropped.
					strValidFrom = cert.GetEffectiveDateString();
					it = strValidFrom.IndexOf(" ");
					if (it != -1)
					{
						strValidFrom = strValidFrom.Substring(0, it);
					}

					strValidTo = cert.GetExpirationDateString();
					it = strValidTo.IndexOf(" ");
					if (it != -1)
					{
						strValidTo = strValidTo.Substring(0, it);
					}
					
				}
			}
			else 
			{
				// 2 means no certificate matched, the same code the other lookups use.
				return 2;
			}
			return 1;
		}

		/// <summary>
		/// Opens CAPICOM's certificate dialog for the first match and returns 1, or returns 2 when
		/// none matches.
		/// </summary>
		public Int32 ShowCertificate(String strFingerPrint)
		{
			oStore = new CAPICOM.StoreClass();
			
			oStore.Open(
				CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE,
				storeName,
				CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_EXISTING_ONLY);

			// Get CertificateCollection
			oCerts = oStore.Certificates;
			oCerts = oCerts.Find(CAPICOM.CAPICOM_CERTIFICATE_FIND_TYPE.CAPICOM_CERTIFICATE_FIND_SHA1_HASH, strFingerPrint, false);

			if (oCerts.Count > 0)
			{
				CAPICOM.Certificate oCert = (CAPICOM.Certificate)oCerts[1];
				oCert.Display();
			}
			else
			{
				return 2;
			}
			return 1;
		}

		/// <summary>
		/// Returns the first match exported as a string by CAPICOM, or an empty string when no
		/// certificate has the fingerprint.
		/// </summary>
		public String ExportCertificate(String strFingerPrint)
		{
			oStore = new CAPICOM.StoreClass();

			oStore.Open(
				CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE,
				storeName,
				CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_EXISTING_ONLY);

			// Get CertificateCollection
			oCerts = oStore.Certificates;
			oCerts = oCerts.Find(
				CAPICOM.CAPICOM_CERTIFICATE_FIND_TYPE.CAPICOM_CERTIFICATE_FIND_SHA1_HASH, strFingerPrint, false);

			if (oCerts.Count > 0)
			{
				CAPICOM.Certificate oCert = (CAPICOM.Certificate)oCerts[1];
				string outputString = oCert.Export(CAPICOM.CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_ANY);

				return outputString;
				

			}
			return "";
		}
		#pragma warning restore 618

		/// <summary>
		/// Builds a string such as "[20 bytes]-&gt;" followed by each byte as two hex digits and
		/// two spaces; for a SHA1 digest that is 20 pairs.
		/// </summary>
		private static string getStringFromByteArray(byte[] data)
		{

			string strReturn;

			strReturn = String.Format("[{0} bytes]->", data.Length);
            for (int i = 1; i <= data.Length; i++)
            {
                strReturn += String.Format("{0:X2}  ", data[i - 1]);
            }
			return strReturn;

		}

		/// <summary>
		/// Uses the same return codes as verifySignature. The signature is checked with
		/// BouncyCastle over the raw file data, first as SHA1 with RSA and then as SHA256 with RSA.
		/// A SHA1 match counts as valid only when the recorded signing time passes the date rule
		/// below.
		/// </summary>
		public Int32 verifySignatureBouncyCastle(String strSignatureFile, String strFingerPrint, String strTextFile, out Boolean bValidCertificate, ref String strMessage, Signature sign)
		{
			string source = "Imageviewer";
			string LogName = "Application";
			if (!EventLog.SourceExists(source))
			{
				EventLog.CreateEventSource(source, LogName);
			}

			try
			{
				string strTemp = String.Format("Starte Überprüfung Signatur. Signaturdatei:{0}, FingerPrint:{1}, Text:{2}", strSignatureFile, strFingerPrint, strTextFile);
				strMessage = strTemp + "\n";
				EventLog.WriteEntry(source, strTemp);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString());
			}

			bValidCertificate = false;

			try
			{
				bValidCertificate = false;
				oStore = new CAPICOM.StoreClass();
				Boolean bReturn = true;

				try
				{
					EventLog.WriteEntry(source, "Öffne Zertifikatspeicher¨lokaler Benutzer");
					oStore.Open(CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE, storeName, CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_EXISTING_ONLY);
				}
				catch (Exception)
				{
					EventLog.WriteEntry(source, "Zertifikatspeicher konnte nicht geöffnet werden");
					bReturn = false;
				}
				if (bReturn == false)
				{
					EventLog.WriteEntry(source, "Öffne MY Zertifikatsspeicher");
					oStore.Open(CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE, "MY", CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_EXISTING_ONLY);
				}

				oCerts = oStore.Certificates;

				EventLog.WriteEntry(source, "Search for certificate from fingerprint");
				strMessage += "Suche für Zertifikate die dem Fingerprint entsprechen\n";
				oCerts = oCerts.Find(CAPICOM.CAPICOM_CERTIFICATE_FIND_TYPE.CAPICOM_CERTIFICATE_FIND_SHA1_HASH, strFingerPrint, false);

				EventLog.WriteEntry(source, String.Format("{0} Zertifikate gefunden.", oCerts.Count));


				// Declared outside the if so that the certificate's subject name can be used after
				// the lookup.
				X509Certificate cert = null;
				if (oCerts.Count > 0)
				{
					EventLog.WriteEntry(source, String.Format("{0} Zertifikate gefunden", oCerts.Count));
					strMessage += String.Format("{0} Zertifikate gefunden\n", oCerts.Count);
					CAPICOM.Certificate oCert = (CAPICOM.Certificate)oCerts[1];
					CAPICOM.ICertContext context = (CAPICOM.ICertContext)oCert;
					int certContext = context.CertContext;
					IntPtr certPointer = new IntPtr(certContext);
					if (certPointer != IntPtr.Zero)
					{
						cert = new X509Certificate(certPointer);
						EventLog.WriteEntry(source, "Herauslesen des öffentlichen Zertifikatsschlüssels\n");
						GetCertPublicKey(cert);
					}
					bValidCertificate = oCert.IsValid().Result;
					EventLog.WriteEntry(source, String.Format("Status of certificate {0}", bValidCertificate));
				}
				else
				{
					EventLog.WriteEntry(source, "Return from verifySignature with returncode 2");
					strMessage += String.Format("Keine Zertifikate mit dem angegebenen Fingerprint im Zertifikatsspeicher gefunden\n");
					return 2;
				}


				// The signature class is recorded as the same fixed text for every document.
				sign.addProperty("&&SIGCLASS&&", "qualifizierte Signatur mit Anbieterakkreditierung");
				// The subject name is HTML-encoded before it is stored as a property.
				sign.addProperty("&&SIGOWNER&&", System.Net.WebUtility.HtmlEncode(cert.GetName()));


				byte[] hashBytes;
				byte[] signature;
				byte[] textToSign;
				FileStream fs = new FileStream(strTextFile, FileMode.Open, FileAccess.Read);
				BinaryReader br = new BinaryReader(fs);
				textToSign = br.ReadBytes((int)fs.Length);
				br.Close();
				fs.Close();

				SHA1Managed SHA1 = new SHA1Managed();
				hashBytes = SHA1.ComputeHash(textToSign, 0, textToSign.Length);
				// Unlike verifySignature, the length and algorithm properties are set after
				// hashing; SIGALG is later overwritten with SHA256 if the second attempt runs.
				sign.addProperty("&&DOCLENGTH&&", textToSign.GetLength(0).ToString());
				sign.addProperty("&&SIGALG&&", "SHA1");

				strMessage += String.Format("SHA1 Hash der Daten:{0}\n", getStringFromByteArray(hashBytes));

				SHA256Managed SHA256 = new SHA256Managed();
				byte[] hashBytes256 = SHA256.ComputeHash(textToSign, 0, textToSign.Length);
				strMessage += String.Format("SHA256 Hash der Daten:{0}\n", getStringFromByteArray(hashBytes256));



				fs = new FileStream(Path.Combine(System.IO.Path.GetTempPath(), "hashSHA1.bin"), FileMode.Create, FileAccess.Write);
				BinaryWriter bw = new BinaryWriter(fs);
				bw.Write(hashBytes);
				fs.Close();

				fs = new FileStream(Path.Combine(System.IO.Path.GetTempPath(), "hashSHA256.bin"), FileMode.Create, FileAccess.Write);
				bw = new BinaryWriter(fs);
				bw.Write(hashBytes256);
				fs.Close();

				MD5 md5 = new MD5CryptoServiceProvider();
				Byte[] hashMD5 = md5.ComputeHash(textToSign, 0, textToSign.Length);
				fs = new FileStream(Path.Combine(System.IO.Path.GetTempPath(), "hashMD5.bin"), FileMode.Create, FileAccess.Write);
				bw = new BinaryWriter(fs);
				bw.Write(hashMD5);
				fs.Close();

				// Reads at most 20000 bytes, like verifySignature.
				fs = new FileStream(strSignatureFile, FileMode.Open, FileAccess.Read);
				br = new BinaryReader(fs);
				signature = br.ReadBytes(20000);
				br.Close();
				fs.Close();
				sign.addProperty("&&SIGLEN&&", (signature.GetLength(0) * 8).ToString());
				// Create byte arrays to hold the key information.
				RSAParameters RSAParams = new RSAParameters();

				RSAParams.Modulus = certkeymodulus;
				RSAParams.Exponent = certkeyexponent;

				// Create a RSACryptoServiceProvider instance.
				RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();

				// Import the key information.
				RSA.ImportParameters(RSAParams);

				// Create an RSAPKCS1SignatureDeformatter object and pass it the 
				// RSACryptoServiceProvider to transfer the public key.
				RSAPKCS1SignatureDeformatter RSADeformatter = new RSAPKCS1SignatureDeformatter(RSA);

				// Set the hash algorithm to SHA1.
				RSADeformatter.SetHashAlgorithm("SHA1");

				strMessage += String.Format("Überprüfen der Signatur mit SHA1\n");

				EventLog.WriteEntry(source, "Verify Signature with RSA");

				// The certificate is loaded again through Signature's helpers and converted to a
				// BouncyCastle certificate, whose public key initializes the signer. The RSA
				// deformatter set up above is not used for the check.
				X509Certificate2 certToCheck = Signature.LoadFromFingerPrint(strFingerPrint);
				Org.BouncyCastle.X509.X509Certificate bouncyCert = Signature.LoadBouncyFromX509Certificate(certToCheck);

				ISigner signer;


				// The signer hashes the data itself, so it is fed the full file bytes, not the
				// precomputed digest.
				signer = SignerUtilities.GetSigner("SHA1WithRSAEncryption");

				signer.Init(false, bouncyCert.GetPublicKey());
				signer.BlockUpdate(textToSign, 0, textToSign.Length);


				//Get signing time
				string signingTimeString = sign.getProperty("&&SIGTIME&&");
				// SIGTIME must already be on the Signature object. The year is read from the last
				// four characters and the month name from characters 4 to 6, so any other layout
				// parses wrong or throws.
				signingTimeString = signingTimeString.Replace("\n", "");
				signingTimeString = signingTimeString.Trim();
				string yearString = signingTimeString.Substring(signingTimeString.Length - 4);

				string monthString = signingTimeString.Substring(4, 3);
				bool isSHAPossible = false;
				// Marks the first half of the year, which the rule below needs only for year 2008.
				if (monthString == "Jan" || monthString == "Feb" || monthString == "Mar" || monthString == "Apr" || monthString == "May" || monthString == "Jun")
				{
					isSHAPossible = true;
				}


				// A non-numeric year makes int.Parse throw, and the outer catch returns 3.
				int year = int.Parse(yearString);

				if (signer.VerifySignature(signature))
				{
					// A SHA1 match is rejected with 3 when it is dated after 2008, or in 2008
					// after June. For example, 2009 returns 3, 2008 with "Mar" returns 1, 2008
					// with "Jul" returns 3, and 2007 returns 1. A rejected SHA1 match is not
					// retried with SHA256.
					if (year > 2008 || (year == 2008 && isSHAPossible == false))
					{
						strMessage += String.Format("Die Gültigkeit der Signatur kann nicht festgestellt werden. Der verwendete Hashalgorithmus war zum Prüfzeitpunkt nicht mehr zur Erstellung qualifizierter Signaturen geeignet\n");
						sign.addProperty("&&HASHOK&&", "Die Gültigkeit der Signatur kann nicht festgestellt werden. Der verwendete Hashalgorithmus war zum Prüfzeitpunkt nicht mehr zur Erstellung qualifizierter Signaturen geeignet\n");
						EventLog.WriteEntry(source, "Die Gültigkeit der Signatur kann nicht festgestellt werden. Der verwendete Hashalgorithmus war zum Prüfzeitpunkt nicht mehr zur Erstellung qualifizierter Signaturen geeignet\n");
						return 3;
					}
					else
					{
						strMessage += String.Format("Die Signatur ist gültig\n");
						sign.addProperty("&&HASHOK&&", "Die Signatur ist gültig");
						EventLog.WriteEntry(source, "Die Signatur ist gültig");
					}
					return 1;
				}

				// Reached only when the SHA1 check failed; a new signer is created because the
				// first one has already used up its data.
				strMessage += String.Format("Überprüfen der Signatur mit SHA256\n");
				sign.addProperty("&&SIGALG&&", "SHA256");

				signer = SignerUtilities.GetSigner("SHA256WithRSAEncryption");
				signer.Init(false, bouncyCert.GetPublicKey());
				signer.BlockUpdate(textToSign, 0, textToSign.Length);

				if (signer.VerifySignature(signature))
				{
					sign.addProperty("&&HASHOK&&", "Die Signatur ist gültig");
					strMessage += String.Format("Die Signatur ist gültig\n");
					EventLog.WriteEntry(source, "Die Signatur ist gültig");

					return 1;
				}
				else
				{
					sign.addProperty("&&HASHOK&&", "Die Signatur ist nicht gültig");
					strMessage += String.Format("Die Signatur ist nicht gültig\n");
					EventLog.WriteEntry(source, "Die Signatur ist nicht gültig");
					return 3;

				}



			}
			catch (Exception ex)
			{
				// Unlike verifySignature, the error is only added to strMessage and no HASHOK
				// property is set.
				strMessage += String.Format("Fehler in FindCertnet.verifySignature{0}\n", ex.ToString());
				return 3;
			}
		}


	}
}
