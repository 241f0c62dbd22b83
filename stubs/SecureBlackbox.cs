// Stand-in for SecureBlackbox (commercial, needs a licence key): the members SelreLia calls.
// SetLicenseKey refuses every key, so the licence check stays in force.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SBCRL;
using SBUtils;
using SBX509;

namespace SBUtils
{
    public class TMessageDigest160
    {
        internal byte[] Bytes = new byte[20];
    }

    public static class __Global
    {
        public static void SetLicenseKey(byte[] key)
        {
            throw new UnauthorizedAccessException("SecureBlackbox stand-in: licence key refused; no key is accepted");
        }

        // one byte to one char and back
        public static byte[] BytesOfString(string s)
        {
            return Array.ConvertAll(s.ToCharArray(), c => (byte)c);
        }

        public static string StringOfBytes(byte[] bytes)
        {
            return new string(Array.ConvertAll(bytes, b => (char)b));
        }

        // a SHA1 of 40 hex digits
        public static bool StrToDigest160(string s, ref TMessageDigest160 digest)
        {
            if (s == null || s.Length != 40)
            {
                return false;
            }
            TMessageDigest160 result = new TMessageDigest160();
            for (int i = 0; i < 20; i++)
            {
                if (!byte.TryParse(s.Substring(2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out result.Bytes[i]))
                {
                    return false;
                }
            }
            digest = result;
            return true;
        }

        public static bool CompareMD160(TMessageDigest160 a, TMessageDigest160 b)
        {
            return a.Bytes.SequenceEqual(b.Bytes);
        }
    }
}

namespace SBX509
{
    public class TElX509Certificate
    {
        public byte[] CertificateBinary { get; private set; }

        // DER only: anything else throws
        public void LoadFromBuffer(byte[] buffer)
        {
            Org.BouncyCastle.Asn1.X509.X509CertificateStructure.GetInstance(Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(buffer));
            CertificateBinary = buffer;
        }

        public TMessageDigest160 GetHashSHA1()
        {
            TMessageDigest160 digest = new TMessageDigest160();
            digest.Bytes = new SHA1Managed().ComputeHash(CertificateBinary);
            return digest;
        }
    }
}

namespace SBCRL
{
    /// <summary>
    /// This class is empty here, with none of the loading members of the library's revocation list
    /// class.
    /// </summary>
    public class TElCertificateRevocationList
    {
    }
}

namespace SBCustomCertStorage
{
    public abstract class TElCustomCertStorage
    {
        public TElCertificateRevocationList CRL { get; set; }

        protected abstract List<TElX509Certificate> Load();

        public int Count
        {
            get { return Load().Count; }
        }

        public TElX509Certificate get_Certificates(int index)
        {
            return Load()[index];
        }

        public int FindByHashSHA1(TMessageDigest160 hash)
        {
            return Load().FindIndex(c => __Global.CompareMD160(c.GetHashSHA1(), hash));
        }
    }
}

namespace SBWinCertStorage
{
    public enum TSBStorageAccessType
    {
        atCurrentUser
    }

    public enum TSBStorageProviderType
    {
        ptDefault
    }

    public enum TSBStorageType
    {
        stSystem
    }

    // the current user's Mono stores named in SystemStores
    public class TElWinCertStorage : SBCustomCertStorage.TElCustomCertStorage
    {
        public TSBStorageAccessType AccessType { get; set; }
        public TSBStorageProviderType Provider { get; set; }
        public TSBStorageType StorageType { get; set; }
        public List<string> SystemStores { get; private set; }

        public TElWinCertStorage()
        {
            SystemStores = new List<string>();
        }

        protected override List<TElX509Certificate> Load()
        {
            List<TElX509Certificate> result = new List<TElX509Certificate>();
            foreach (string name in SystemStores)
            {
                X509Store store = new X509Store((StoreName)Enum.Parse(typeof(StoreName), name, true), StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    TElX509Certificate element = new TElX509Certificate();
                    element.LoadFromBuffer(certificate.RawData);
                    result.Add(element);
                }
                store.Close();
            }
            return result;
        }
    }
}
