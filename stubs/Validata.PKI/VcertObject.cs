// Stand-in for the outside signature library Validata.PKI (not served): see README, "Stand-ins".
// Only what RCSignaContext calls. It signs, verifies, encrypts and decrypts files for real as CMS
// (SignedCms / EnvelopedCms of System.Security), with the algorithms of the certificates' own keys
// (no GOST: the GOST flags are accepted and not used). Keys and certificates come from what the
// settings name:
//  - Initialize(persist, load, ldap, flags): "pse://signed/<folder>" holds the own keys as PFX/P12
//    files without a password, "file://<folder>" the certificate directory (.cer/.crt/.der/.pem/.p7b);
//    the LDAP address is not used;
//  - Initialize(store, flags): the current user's X509Store of that name ("My" or the profile name).
// The signer is the first certificate that has a private key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Validata.PKI
{
    public class VcertObject
    {
        /// <summary>
        /// Bits of the custom mask RCSignaFlags keeps: INIT_FLAG_n is its n-th bit (NoCrlUpdate,
        /// InitCheckExpired, NoLdap, NoKeyUnload, CheckExpiredReq, NoSaveCash, ...), SILENT_LOAD its
        /// SilentKeyLoad bit 0x800. START_ENGINE has no bit there and takes the next one.
        /// </summary>
        [Flags]
        public enum InitializeFlags : uint
        {
            INIT_FLAG_BASE = 0,
            INIT_FLAG_1 = 0x01,
            INIT_FLAG_3 = 0x04,
            INIT_FLAG_5 = 0x10,
            INIT_FLAG_6 = 0x20,
            SILENT_LOAD = 0x800,
            START_ENGINE = 0x1000
        }

        private List<X509Certificate2> certs = new List<X509Certificate2>();

        /// <summary>
        /// Loads the own keys from the persist store folder and the certificate directory from the
        /// load store folder.
        /// </summary>
        public void Initialize(string persistStore, string loadStore, string ldap, InitializeFlags flags)
        {
            List<X509Certificate2> loaded = new List<X509Certificate2>();
            load_folder(loaded, strip_prefix(persistStore, "pse://signed/"));
            load_folder(loaded, strip_prefix(loadStore, "file://"));
            certs = loaded;
        }

        /// <summary>
        /// Loads the certificates of the current user's store of that name.
        /// </summary>
        public void Initialize(string storeName, InitializeFlags flags)
        {
            X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            }
            catch (CryptographicException e)
            {
                throw new VcertException("Хранилище \"" + storeName + "\" не открыто: " + e.Message);
            }
            certs = store.Certificates.Cast<X509Certificate2>().ToList();
            store.Close();
        }

        public void UnInitialize()
        {
            certs = new List<X509Certificate2>();
        }

        /// <summary>
        /// Every loaded certificate.
        /// </summary>
        public CertificateCollection FindCertificates(FindParameters findParams)
        {
            CertificateCollection res = new CertificateCollection();
            foreach (X509Certificate2 c in certs)
            {
                res.Add(new Certificate(c));
            }
            return res;
        }

        public void SignFile(SignParameters signParams, string inFile, string signer, string outFile)
        {
            sign(inFile, outFile, signParams.Detached);
        }

        public void CmsBlkAttSignFile(CmsSignParameters signParams, string inFile, string outFile)
        {
            sign(inFile, outFile, false);
        }

        public void CmsStrDetSignFile(CmsSignParameters signParams, string inFile, string signer, string outFile)
        {
            sign(inFile, outFile, true);
        }

        /// <summary>
        /// Checks an attached signature. True when every signature is intact and its certificate is
        /// one of the loaded ones; then, with DeleteSignature, the data is written to outFile.
        /// </summary>
        public bool VerifyFile(VerifyParameters verifyParams, string signFile, string inFile, string outFile, out VerifyResultCollection results)
        {
            return verify(inFile, verifyParams.DeleteSignature ? outFile : null, out results);
        }

        public bool CmsBlkAttVerifyFile(CmsVerifyParameters verifyParams, string inFile, string outFile, out VerifyResultCollection results)
        {
            bool extract = (verifyParams.Flags & CmsVerifyParameters.CmsVerifyFlags._VERIFY_EXTRACT_AND_REMOVE_DATA) != 0;
            return verify(inFile, extract ? outFile : null, out results);
        }

        public void EncryptFile(EncryptParameters encryptParams, string inFile, string outFile)
        {
            encrypt(encryptParams.Receivers, inFile, outFile);
        }

        public void CmsBlkEncryptFile(CmsEncryptParameters encryptParams, string inFile, string outFile)
        {
            encrypt(encryptParams.Receivers, inFile, outFile);
        }

        public void DecryptFile(DecryptParameters decryptParams, string inFile, string outFile, out DecryptResult decryptResult)
        {
            decrypt(inFile, outFile);
            decryptResult = new DecryptResult();
        }

        public void CmsStrDecryptFile(CmsDecryptParameters decryptParams, string inFile, string outFile)
        {
            decrypt(inFile, outFile);
        }

        private static string strip_prefix(string path, string prefix)
        {
            if (path != null && path.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
            {
                return path.Substring(prefix.Length);
            }
            return path;
        }

        private static void load_folder(List<X509Certificate2> loaded, string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }
            if (!Directory.Exists(folder))
            {
                throw new VcertException("Не найдена папка \"" + folder + "\"");
            }
            foreach (string f in Directory.GetFiles(folder))
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                X509Certificate2Collection coll = new X509Certificate2Collection();
                if (ext == ".pfx" || ext == ".p12")
                {
                    coll.Import(f, "", X509KeyStorageFlags.Exportable);
                }
                else if (ext == ".cer" || ext == ".crt" || ext == ".der" || ext == ".pem" || ext == ".p7b")
                {
                    coll.Import(f);
                }
                foreach (X509Certificate2 c in coll)
                {
                    // an own certificate also in the directory is kept once, with its key
                    if (!loaded.Any(x => x.Thumbprint == c.Thumbprint))
                    {
                        loaded.Add(c);
                    }
                }
            }
        }

        private void sign(string inFile, string outFile, bool detached)
        {
            X509Certificate2 own = certs.FirstOrDefault(c => c.HasPrivateKey);
            if (own == null)
            {
                throw new VcertException("Не найден сертификат с закрытым ключом для подписи");
            }
            SignedCms cms = new SignedCms(new ContentInfo(File.ReadAllBytes(inFile)), detached);
            CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, own);
            signer.IncludeOption = X509IncludeOption.EndCertOnly;
            signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));
            cms.ComputeSignature(signer, true);
            File.WriteAllBytes(outFile, cms.Encode());
        }

        private bool verify(string inFile, string outFile, out VerifyResultCollection results)
        {
            results = new VerifyResultCollection();
            SignedCms cms = new SignedCms();
            cms.Decode(File.ReadAllBytes(inFile));
            bool ok = cms.SignerInfos.Count > 0;
            foreach (SignerInfo si in cms.SignerInfos)
            {
                DateTime time = DateTime.MinValue;
                foreach (CryptographicAttributeObject attr in si.SignedAttributes)
                {
                    if (attr.Values.Count > 0 && attr.Values[0] is Pkcs9SigningTime)
                    {
                        time = ((Pkcs9SigningTime)attr.Values[0]).SigningTime;
                    }
                }
                results.Add(new VerifyResult(si.Certificate == null ? null : new Certificate(si.Certificate), time));
                if (si.Certificate == null || !certs.Any(c => c.Thumbprint == si.Certificate.Thumbprint))
                {
                    ok = false;
                    continue;
                }
                try
                {
                    si.CheckSignature(true);
                }
                catch (CryptographicException)
                {
                    ok = false;
                }
            }
            if (ok && outFile != null)
            {
                File.WriteAllBytes(outFile, cms.ContentInfo.Content);
            }
            return ok;
        }

        /// <summary>
        /// Each receiver is found by subject among the loaded certificates; of several with the same
        /// subject the one valid longest is taken.
        /// </summary>
        private void encrypt(List<Certificate> receivers, string inFile, string outFile)
        {
            CmsRecipientCollection recipients = new CmsRecipientCollection();
            foreach (Certificate r in receivers)
            {
                X509Certificate2 c = certs.Where(x => x.Subject == r.Subject).OrderByDescending(x => x.NotAfter).FirstOrDefault();
                if (c == null)
                {
                    throw new VcertException("Не найден сертификат получателя \"" + r.Subject + "\"");
                }
                recipients.Add(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, c));
            }
            EnvelopedCms cms = new EnvelopedCms(new ContentInfo(File.ReadAllBytes(inFile)));
            cms.Encrypt(recipients);
            File.WriteAllBytes(outFile, cms.Encode());
        }

        private void decrypt(string inFile, string outFile)
        {
            EnvelopedCms cms = new EnvelopedCms();
            cms.Decode(File.ReadAllBytes(inFile));
            X509Certificate2Collection own = new X509Certificate2Collection();
            foreach (X509Certificate2 c in certs.Where(c => c.HasPrivateKey))
            {
                own.Add(c);
            }
            cms.Decrypt(own);
            File.WriteAllBytes(outFile, cms.ContentInfo.Content);
        }
    }

    public class VcertException : Exception
    {
        public VcertException(string message, uint error = 0) : base(message)
        {
            Error = error;
        }

        /// <summary>
        /// The library's error code; the stand-in has none of its own and gives 0.
        /// </summary>
        public uint Error { get; private set; }
    }
}
