/*
 * Removes certificate material left on the machine. Cleanup deletes two .cer files from the
 * logging directory, then calls RemoveCertificates. That method deletes matching certificates from
 * the LocalMachine TrustedPeople store, by a fixed thumbprint and by the SSL subject name, then
 * from the Root store by the legacy CA subject name. Each method logs any exception and returns
 * without rethrowing.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using DSASharedCore;
using DSASharedCore.Controllers;

namespace DSARestService
{
    public class SslCertificateController : LoggingBaseClass
    {
        private const string LEGACY_ROOT_CA_CERT_NAME = "DSA Root CA"; //Root CA certificate subject common name for legacy IDSA certs.
        private const string SSL_CERT_NAME = "dsalocal.intel.com"; //SSL certificate subject common name for IDSA certs.
        private const string LEGACY_CERT_THUMBPRINT = "91259F6FDFD393892F845FE6DA04875F4EACBFD3"; //Thumbprint to find and delete legacy certs.

        public void Cleanup()
        {
            try
            {
                // Each file is deleted only if present, so a repeat call finds nothing and moves
                // on.
                var localCertificatePath = Path.Combine(DsaSharedCore.Logging.LogDirectory, "DSA_Local.cer");
                var rootCaCertificatePath = Path.Combine(DsaSharedCore.Logging.LogDirectory, "DSA_Root_CA.cer");

                if (File.Exists(localCertificatePath))
                {
                    File.Delete(localCertificatePath);
                }
                if (File.Exists(rootCaCertificatePath))
                {
                    File.Delete(rootCaCertificatePath);
                }

                // Reached only if both deletions succeed. An IO exception above skips certificate
                // removal for this call, and the catch only logs it.
                RemoveCertificates();
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError(ex, GetType());
            }
        }

        /// <summary>
        /// Remove DSA certificates from certificate store if present.
        /// </summary>
        public void RemoveCertificates()
        {
            TraceMethodStart();

            try
            {
                var trustedPeopleStore = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
                // ReadWrite access is needed for Remove. These are LocalMachine stores, so the
                // changes apply machine-wide.
                trustedPeopleStore.Open(OpenFlags.ReadWrite);

                //DSA Machine Certificate. Old Cert
                var certificatesToDelete = trustedPeopleStore.Certificates.Find(X509FindType.FindByThumbprint, LEGACY_CERT_THUMBPRINT, false);

                // Find returns a separate collection, so removing from the store while looping
                // over it does not alter what is iterated.
                foreach (var cert in certificatesToDelete)
                {
                    DsaSharedCore.Logging.TraceInformation("Removing certificate " + cert.FriendlyName, GetType());
                    trustedPeopleStore.Remove(cert);
                }

                // Uses the same open store handle, so it has to run before Close.
                RemoveSslCertificate(trustedPeopleStore);

                trustedPeopleStore.Close();

                // If any earlier step throws, control jumps to the catch and this Root store step
                // is skipped for that call.
                var rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                rootStore.Open(OpenFlags.ReadWrite);
                //DSA Root CA. Old Cert
                certificatesToDelete = rootStore.Certificates.Find(X509FindType.FindBySubjectName, LEGACY_ROOT_CA_CERT_NAME, false);

                foreach (var cert in certificatesToDelete)
                {
                    DsaSharedCore.Logging.TraceInformation("Removing certificate " + cert.FriendlyName, GetType());
                    rootStore.Remove(cert);
                }

                rootStore.Close();
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError(ex, GetType());
            }

            TraceMethodEnd();
        }

        private void RemoveSslCertificate(X509Store trustedPeopleStore)
        {
            // Passing false for validOnly also matches expired or untrusted certificates, so they
            // are removed too.
            var certificatesToDelete = trustedPeopleStore.Certificates.Find(X509FindType.FindBySubjectName, SSL_CERT_NAME, false); //false is for non valid certs.

            foreach (var cert in certificatesToDelete)
            {
                DsaSharedCore.Logging.TraceInformation("Removing certificate " + cert.FriendlyName, GetType());
                trustedPeopleStore.Remove(cert);
            }
        }
    }
}
