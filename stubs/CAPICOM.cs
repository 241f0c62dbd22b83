// Stand-in for CAPICOM, the Windows COM library for certificate stores: the members SelreLia calls,
// on Mono's own certificate stores (X509Store, current user). There is no CryptoAPI off Windows.
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace CAPICOM
{
    public enum CAPICOM_STORE_LOCATION
    {
        CAPICOM_CURRENT_USER_STORE
    }

    public enum CAPICOM_STORE_OPEN_MODE
    {
        CAPICOM_STORE_OPEN_EXISTING_ONLY
    }

    public enum CAPICOM_CERTIFICATE_FIND_TYPE
    {
        CAPICOM_CERTIFICATE_FIND_SHA1_HASH
    }

    public enum CAPICOM_ENCODING_TYPE
    {
        CAPICOM_ENCODE_ANY
    }

    public interface ICertContext
    {
        int CertContext { get; }
    }

    public class StoreClass
    {
        public Certificates Certificates { get; private set; }

        // ADDRESSBOOK and MY are StoreName.AddressBook and StoreName.My; a store that does not exist fails
        public void Open(CAPICOM_STORE_LOCATION StoreLocation, string StoreName, CAPICOM_STORE_OPEN_MODE OpenMode)
        {
            X509Store store = new X509Store((StoreName)Enum.Parse(typeof(StoreName), StoreName, true), System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            Certificates = new Certificates(new X509Certificate2Collection(store.Certificates));
            store.Close();
        }
    }

    public class Certificates
    {
        private readonly X509Certificate2Collection certificates;

        internal Certificates(X509Certificate2Collection certificates)
        {
            this.certificates = certificates;
        }

        public int Count
        {
            get { return certificates.Count; }
        }

        // 1-based, as in CAPICOM
        public Certificate this[int Index]
        {
            get { return new Certificate(certificates[Index - 1]); }
        }

        public Certificates Find(CAPICOM_CERTIFICATE_FIND_TYPE FindType, object varCriteria, bool bFindValidOnly)
        {
            return new Certificates(certificates.Find(X509FindType.FindByThumbprint, varCriteria, bFindValidOnly));
        }
    }

    public class CertificateStatus
    {
        public bool Result { get; private set; }

        internal CertificateStatus(bool result)
        {
            Result = result;
        }
    }

    public class Certificate : ICertContext
    {
        private readonly X509Certificate2 certificate;

        internal Certificate(X509Certificate2 certificate)
        {
            this.certificate = certificate;
        }

        // CAPICOM hands out the address of a CryptoAPI CERT_CONTEXT: there is none off Windows
        public int CertContext
        {
            get { throw new PlatformNotSupportedException("CAPICOM stand-in: no CryptoAPI CERT_CONTEXT off Windows, and Mono's X509Certificate(IntPtr) refuses every handle"); }
        }

        public CertificateStatus IsValid()
        {
            return new CertificateStatus(certificate.Verify());
        }

        public string Export(CAPICOM_ENCODING_TYPE EncodingType)
        {
            return Convert.ToBase64String(certificate.RawData);
        }

        /// <summary>
        /// This stub fills a plain WinForms window with the certificate's text dump and one OK
        /// button. CAPICOM's Display opens the standard Windows certificate dialog instead.
        /// </summary>
        public void Display()
        {
            Form form = new Form();
            form.Text = certificate.Subject;
            form.Width = 640;
            form.Height = 480;
            TextBox details = new TextBox();
            details.Multiline = true;
            details.ReadOnly = true;
            details.ScrollBars = ScrollBars.Both;
            details.Dock = DockStyle.Fill;
            details.Text = certificate.ToString(true).Replace("\n", Environment.NewLine);
            form.Controls.Add(details);
            Button ok = new Button();
            ok.Text = "OK";
            ok.Dock = DockStyle.Bottom;
            ok.DialogResult = DialogResult.OK;
            form.Controls.Add(ok);
            form.AcceptButton = ok;
            form.CancelButton = ok;
            form.ShowDialog();
            form.Dispose();
        }
    }
}
