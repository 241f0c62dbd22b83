/*
 * This fixture starts the test servers once for the whole "servers" collection and undoes
 * everything in Dispose. It reserves four free loopback ports and hands them to servers.sh
 * together with a new temp folder. It waits for the script, then places the generated certificates
 * into the current user's stores. Certificate reads any generated .cer file by name. Dispose
 * removes exactly the certificates it added, kills each process listed in a .pid file, and deletes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace SelreLia.Tests
{
    // Runs servers.sh (certificates, slapd, OCSP responders, http) in a fresh temp folder on free loopback ports,
    // puts root, sub CA, user and responder certificate into Mono's stores, and removes all again after.
    public class Servers : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly int LdapPort, OcspPort, RevokedPort, HttpPort;
        /// <summary>
        /// Each store and certificate pair added is recorded here, so Dispose removes only these.
        /// </summary>
        private readonly List<Tuple<StoreName, X509Certificate2>> added = new List<Tuple<StoreName, X509Certificate2>>();

        public Servers()
        {
            Directory.CreateDirectory(Dir);
            // All four listeners are bound at once on port 0, so the system hands out four
            // different free ports. They are stopped again so the servers can bind those ports.
            TcpListener[] listeners = new TcpListener[4];
            for (int i = 0; i < listeners.Length; i++)
            {
                listeners[i] = new TcpListener(IPAddress.Loopback, 0);
                listeners[i].Start();
            }
            int[] ports = Array.ConvertAll(listeners, l => ((IPEndPoint)l.LocalEndpoint).Port);
            Array.ForEach(listeners, l => l.Stop());
            LdapPort = ports[0];
            OcspPort = ports[1];
            RevokedPort = ports[2];
            HttpPort = ports[3];
            string script = Path.Combine(Path.GetDirectoryName(typeof(Servers).Assembly.Location), "servers.sh");
            // The script gets its own path, the folder, and the ports in the order LDAP, OCSP
            // good, OCSP revoked, http.
            Process run = Process.Start(new ProcessStartInfo("bash", string.Format("\"{0}\" \"{1}\" {2}", script, Dir, string.Join(" ", ports))) { UseShellExecute = false });
            // The script must start its servers in the background and return, leaving .pid files
            // behind for Dispose.
            run.WaitForExit();
            if (run.ExitCode != 0)
            {
                throw new InvalidOperationException("servers.sh failed: " + run.ExitCode);
            }
            // The root goes to the trusted roots and the sub CA to the CA store. The user and
            // resproot certificates go to AddressBook, where the store jobs look them up.
            Add(StoreName.Root, "root");
            Add(StoreName.CertificateAuthority, "sub");
            Add(StoreName.AddressBook, "user");
            Add(StoreName.AddressBook, "resproot");
        }

        public X509Certificate2 Certificate(string name)
        {
            // Each call loads a new X509Certificate2 from name.cer in the fixture folder.
            return new X509Certificate2(Path.Combine(Dir, name + ".cer"));
        }

        private void Add(StoreName storeName, string name)
        {
            X509Certificate2 certificate = Certificate(name);
            X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
            added.Add(Tuple.Create(storeName, certificate));
        }

        public void Dispose()
        {
            foreach (Tuple<StoreName, X509Certificate2> entry in added)
            {
                X509Store store = new X509Store(entry.Item1, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(entry.Item2);
                store.Close();
            }
            // Each .pid file holds the id of one server process, which is killed and waited for
            // before the folder is deleted.
            foreach (string pidFile in Directory.GetFiles(Dir, "*.pid"))
            {
                Process server = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim()));
                server.Kill();
                server.WaitForExit();
            }
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// This marks Servers as one shared instance for every class tagged [Collection("servers")].
    /// xUnit creates it before the first of those tests, disposes it after the last, and runs those
    /// classes one after another.
    /// </summary>
    [CollectionDefinition("servers")]
    public class ServersCollection : ICollectionFixture<Servers>
    {
    }
}
