// Stand-in for the maker's library Obrotro.CloudServices.Security.Cryptography:
// a real 2048-bit RSA key pair, each half as the base64 of its CSP blob.
using System;
using System.Security.Cryptography;

namespace Obrotro.CloudServices.Security.Cryptography
{
    public class KeyPair
    {
        public string PublicKey { get; set; }

        public string PrivateKey { get; set; }
    }

    public static class CryptoServiceProvider
    {
        public static KeyPair GenerateKeyPair()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                return new KeyPair
                {
                    PublicKey = Convert.ToBase64String(rsa.ExportCspBlob(false)),
                    PrivateKey = Convert.ToBase64String(rsa.ExportCspBlob(true)),
                };
            }
        }
    }
}
