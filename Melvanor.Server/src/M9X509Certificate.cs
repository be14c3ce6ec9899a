/*
 * Finds the server's SSL certificate in the current user's personal store by matching the
 * configured friendly name. If it is missing, the certificate is loaded from a .pfx file under the
 * install path, added to that store and looked up again. The remaining methods write a readable
 * report of an authenticated SslStream, or of the certificate itself, to the console. The logging
 * delegates are static and stay null until Init runs, so Init has to be called before any other
 * method.
 */
using System;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Security.Principal;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;
using System.Net.Security;
using Melvanor.Common;

namespace Melvanor.Server
{
    public class M9X509Certificate
    {
        /// <summary>
        /// Each delegate wraps the matching method of the diagnostics object passed to Init.
        /// </summary>
        private static M911StatusAndDiagnostics M911LogInformation;
        private static M911StatusAndDiagnostics M911LogWarning;
        private static M911StatusAndDiagnostics M911LogError;
        
        private static M9StatusAndDiagnostics m_m9StatusAndDiagnostics = null;

        // Initialize any private static objects; this needs to be done once at the service level
        public static void Init(M9StatusAndDiagnostics m9StatusAndDiagnostics)
        {
            m_m9StatusAndDiagnostics = m9StatusAndDiagnostics;

            
            M911LogInformation = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogInformation);
            M911LogWarning = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogWarning);
            M911LogError = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogError);
        }

        // Find the Certificate in the store:
        private static X509Certificate2 findCertificateInStore(X509Certificate2Collection certCollection)
        {
            X509Certificate2 fndCert = null;

            // Linear scan in which the first match wins. String equality is exact and
            // case-sensitive. An empty collection, or one with no match, returns null.
            for (int i = 0; i < certCollection.Count; ++i)
            {
                if (certCollection[i].FriendlyName == M9ServerConfiguration.SSLCertName)
                {
                    fndCert = certCollection[i];
                    break;
                }
            }

            return fndCert;
        }

        // Grab the M9 Server SSL .pfx certificate (expected to be already installed)
        public static X509Certificate2 GetX509Certificate()
        {
            try
            {
                X509Store store = new X509Store(StoreName.My);
                // ReadWrite is needed because the certificate may be added to the store further
                // down.
                store.Open( OpenFlags.ReadWrite);

                // Check to see if if the cert is already installed
                X509Certificate2Collection certCollection = store.Certificates;
                X509Certificate2 fndCert = findCertificateInStore(certCollection);

                if (fndCert == null)
                {
                    // Temp hack for pfx files we still use
                    SecureString passWord = new SecureString();
                    // The SecureString is filled one character at a time from the literal, since
                    // it cannot be built from a string directly.
                    foreach (char c in "<PFX_PASSWORD>")
                    {
                        passWord.AppendChar(c);
                    }
                    string path = M9ServerConfiguration.ServerInstallPath;
                    // The install path and file name are joined without a separator, so the
                    // configured install path must end with one. PersistKeySet keeps the private
                    // key stored after this object is released, so the store entry added below
                    // stays usable.
                    fndCert = new X509Certificate2(path + M9ServerConfiguration.SSLCertFile, passWord, X509KeyStorageFlags.PersistKeySet);
                    if (fndCert == null)
                    {
                        return null;
                    }

                    store.Add(fndCert);		// Add the cert to the store for future setups

                    // Verify that we were able to install the cert
                    certCollection = store.Certificates;
                    // Reads the store again to confirm the add. If the new entry is found, the
                    // store's copy is returned; otherwise execution falls through and the
                    // certificate loaded from file is returned.
                    X509Certificate2 fndNewCert = findCertificateInStore(certCollection);

                    if (fndNewCert != null)
                    {
                        return fndNewCert;
                    }
                }

                return fndCert;
            }
            catch (CryptographicException ex)
            {
                // Each catch logs to display and console and then falls through to the null
                // return, so callers see the same null for a missing certificate and for a
                // failure.
                M911LogError(M911OutputTarget.Display | M911OutputTarget.Console, M911EventCategory.SecurityInstall,
                    "X509 Certificate CryptographicException caught: Source: {0}, Message: {1}", ex.Source, ex.Message);
            }
            catch (SecurityException ex)
            {
                M911LogError(M911OutputTarget.Display | M911OutputTarget.Console, M911EventCategory.SecurityInstall,
                    "X509 Certificate ArgumentOutOfRangeException caught: Source: {0}, Message: {1}", ex.Source, ex.Message);
            }
            catch (ArgumentException ex)
            {
                M911LogError(M911OutputTarget.Display | M911OutputTarget.Console, M911EventCategory.SecurityInstall,
                    "X509 Certificate InvalidOperationException caught: Source: {0}, Message: {1}", ex.Source, ex.Message);
            }
            catch (Exception e)
            {
                M911LogError(M911OutputTarget.Display | M911OutputTarget.Console, M911EventCategory.SecurityInstall,
                    "X509 Certificate Exception: {0}", e.Message);

                // Only this general branch also logs the inner exception's message.
                if (e.InnerException != null)
                {
                    M911LogError(M911OutputTarget.Display | M911OutputTarget.Console, M911EventCategory.SecurityInstall,
                        "Inner exception: {0}", e.InnerException.Message);
                }
            }

            return null;
        }

        // Display certificate "stream" information:
        private static void DisplaySecurityLevel(SslStream stream)
        {
            // Each Display method builds one string and logs it once, to the console only.
            string str = "\nCertificate Security Level:\n";
            str += string.Format("Cipher: {0} strength {1}\n", stream.CipherAlgorithm, stream.CipherStrength);
            try
            {
                // Catching here lets the key-exchange and protocol lines still be added when the
                // hash property throws.
                str += string.Format("Hash: {0} strength {1}\n", stream.HashAlgorithm, stream.HashStrength);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Mono names no hash type for some cipher suites.
                str += "Hash: not reported\n";
            }
            str += string.Format("Key exchange: {0} strength {1}\n", stream.KeyExchangeAlgorithm, stream.KeyExchangeStrength);
            str += string.Format("Protocol: {0}\n", stream.SslProtocol);

            M911LogInformation(M911OutputTarget.Console, M911EventCategory.SecurityInstall, "{0}\n", str);
        }

        private static void DisplaySecurityServices(SslStream stream)
        {
            string str = "\nCertificate Security Services:\n";
            str += string.Format("Is authenticated: {0} as server? {1}\n", stream.IsAuthenticated, stream.IsServer);
            str += string.Format("IsSigned: {0}\n", stream.IsSigned);
            str += string.Format("Is Encrypted: {0}\n", stream.IsEncrypted);

            M911LogInformation(M911OutputTarget.Console, M911EventCategory.SecurityInstall, "{0}\n", str);
        }

        private static void DisplayStreamProperties(SslStream stream)
        {
            string str = "\nCertificate Stream Properties:\n";
            str += string.Format("Can read: {0}, write {1}\n", stream.CanRead, stream.CanWrite);
            str += string.Format("Can timeout: {0}\n", stream.CanTimeout);

            M911LogInformation(M911OutputTarget.Console, M911EventCategory.SecurityInstall, "{0}\n", str);
        }

        private static void DisplayCertificateInformation(SslStream stream)
        {
            string str = "\nCertificate Information:\n";
            try
            {
                // The same pattern keeps the certificate lines in the report when this property
                // throws.
                str += string.Format("Certificate revocation list checked: {0}\n", stream.CheckCertRevocationStatus);
            }
            catch (NotImplementedException)
            {
                // Mono's SslStream does not report it.
                str += "Certificate revocation list checked: not reported\n";
            }

            X509Certificate localCertificate = stream.LocalCertificate;
            // Without this check, the formatting below would read Subject from a null certificate.
            if (stream.LocalCertificate != null)
            {
                str += string.Format("Local cert was issued to {0} and is valid from {1} until {2}.\n",
                    localCertificate.Subject,
                    localCertificate.GetEffectiveDateString(),
                    localCertificate.GetExpirationDateString());
            }
            else
            {
                str += "Local certificate is null.\n";
            }

            // Display the properties of the client's certificate.
            X509Certificate remoteCertificate = stream.RemoteCertificate;
            if (stream.RemoteCertificate != null)
            {
                str += string.Format("Remote cert was issued to {0} and is valid from {1} until {2}.\n",
                remoteCertificate.Subject,
                remoteCertificate.GetEffectiveDateString(),
                remoteCertificate.GetExpirationDateString());
            }
            else
            {
                str += "Remote certificate is null.\n";
            }

            M911LogInformation(M911OutputTarget.Console, M911EventCategory.SecurityInstall, "{0}\n", str);
        }

        // Simplification of all SSLStream display stats
        public static void DisplayAuthenticatedStreamProperties(SslStream sslStream)
        {
            // Indicate the type of authentication operation.
            DisplaySecurityLevel(sslStream);

            // Display message integrity and confidentiality information.
            DisplaySecurityServices(sslStream);

            // Display the properties of the client's certificate.
            DisplayCertificateInformation(sslStream);

            // Display the properties of the stream.
            DisplayStreamProperties(sslStream);
        }

        /// <summary>
        /// Because it calls GetX509Certificate, this can install the certificate into the store as
        /// a side effect. ToString(true) produces the verbose form, including extensions.
        /// </summary>
        public static void ShowX509Certificate()
        {
            X509Certificate2 cert = GetX509Certificate();
            // Null here covers both a missing certificate and any exception that
            // GetX509Certificate caught.
            if (cert == null)
            {
                M911LogError(M911OutputTarget.Console, M911EventCategory.SecurityInstall, "Certificate not found.");
                return;
            }

            M911LogInformation(M911OutputTarget.Console, M911EventCategory.SecurityInstall, "{0}", cert.ToString(true));
        }
    }
}
