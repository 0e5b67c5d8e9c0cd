// Stand-in for the outside signature library Validata.PKI (not served): see README, "Stand-ins".
// Certificate, its collection and the results of verifying and decrypting, as RCSignaContext reads them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Validata.PKI
{
    public class Certificate
    {
        public Certificate()
        {
        }

        internal Certificate(X509Certificate2 cert)
        {
            Subject = cert.Subject;
            X509SubjectKeyIdentifierExtension ski = cert.Extensions["2.5.29.14"] as X509SubjectKeyIdentifierExtension;
            KeyIdentifier = ski != null ? ski.SubjectKeyIdentifier : "";
            NotBeforePrivate = cert.NotBefore;
            NotAfterPrivate = cert.NotAfter;
            SubjectAlternativeName = new CertificateName(cert.SubjectName);
        }

        public string Subject { get; set; }

        public string KeyIdentifier { get; private set; }

        /// <summary>
        /// The validity of the certificate stands for that of its private key.
        /// </summary>
        public DateTime NotBeforePrivate { get; private set; }

        public DateTime NotAfterPrivate { get; private set; }

        public CertificateName SubjectAlternativeName { get; private set; }
    }

    /// <summary>
    /// The owner's surname (SN) and organization (O) from the subject name.
    /// </summary>
    public class CertificateName
    {
        internal CertificateName(X500DistinguishedName name)
        {
            Surname = "";
            OrganizationName = "";
            foreach (string line in name.Decode(X500DistinguishedNameFlags.UseNewLines).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("SN="))
                {
                    Surname = line.Substring(3);
                }
                else if (line.StartsWith("O="))
                {
                    OrganizationName = line.Substring(2);
                }
            }
        }

        public string Surname { get; private set; }

        public string OrganizationName { get; private set; }
    }

    public class CertificateCollection : IEnumerable
    {
        private readonly List<Certificate> items = new List<Certificate>();

        public int Count { get { return items.Count; } }

        internal void Add(Certificate cert)
        {
            items.Add(cert);
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class VerifyResult
    {
        internal VerifyResult(Certificate signer, DateTime time)
        {
            SignerCertificate = signer;
            Time = time;
        }

        public Certificate SignerCertificate { get; private set; }

        /// <summary>
        /// The signing time the signature carries, DateTime.MinValue when it carries none.
        /// </summary>
        public DateTime Time { get; private set; }
    }

    public class VerifyResultCollection : IEnumerable
    {
        private readonly List<VerifyResult> items = new List<VerifyResult>();

        internal void Add(VerifyResult res)
        {
            items.Add(res);
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class DecryptResult
    {
    }
}
