// Stand-in for the outside GOST provider CryptoPro.Sharpei (vendor SDK, not served): see README, "Stand-ins".
// No GOST key container can be opened here, so making the provider fails with CryptographicException;
// RCCryptoContext.sign_bytes turns that, like a certificate whose key is not of this type, into its
// own error text.
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CryptoPro.Sharpei
{
    public class Gost3410_2012_512CryptoServiceProvider : AsymmetricAlgorithm
    {
        public Gost3410_2012_512CryptoServiceProvider(CspParameters parameters)
        {
            throw new CryptographicException("Криптопровайдер ГОСТ (ГОСТ Р 34.10-2012 512) недоступен.");
        }

        public CspKeyContainerInfo CspKeyContainerInfo { get { throw new CryptographicException("Криптопровайдер ГОСТ недоступен."); } }

        public X509Certificate2 ContainerCertificate { get { throw new CryptographicException("Криптопровайдер ГОСТ недоступен."); } }

        public void SetContainerPassword(SecureString password)
        {
            throw new CryptographicException("Криптопровайдер ГОСТ недоступен.");
        }
    }
}
