/*
 * Creates RSA key pairs with Bouncy Castle and turns a Bouncy Castle private key into a Windows
 * RSA provider. GenerateKeyPair takes its randomness from a per-thread SecureRandom backed by the
 * CryptoAPI generator. ToRSA converts the key to RSAParameters, padding the private fields to the
 * lengths the Windows import expects. It then imports them into a new container in the machine key
 * store.
 */
using System;
using System.Threading;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Crypto.Prng;

namespace LorroTix.CSE.Client.Security
{
    static class X509CertificateUtils
    {
        /// <summary>
        /// Each thread builds its own SecureRandom lazily on first use, so key generation on
        /// different threads never shares one generator instance.
        /// </summary>
        static readonly ThreadLocal<SecureRandom> s_secureRandom = new ThreadLocal<SecureRandom>(() =>
        {
            var gen = new CryptoApiRandomGenerator();
            var random = new SecureRandom(gen);
            return random;
        });

        internal static AsymmetricCipherKeyPair GenerateKeyPair(int strength)
        {
            // strength is the key size in bits, for example 2048; the generator's other settings
            // keep Bouncy Castle's defaults.
            var genParam = new KeyGenerationParameters(s_secureRandom.Value, strength);
            var keyPairGen = new RsaKeyPairGenerator();

            keyPairGen.Init(genParam);

            return keyPairGen.GenerateKeyPair();
        }

        internal static RSA ToRSA(RsaPrivateCrtKeyParameters privKey, bool persistKeyInCsp)
        {
            return CreateRSAProvider(ToRSAParameters(privKey), persistKeyInCsp);
        }

        public static RSAParameters ToRSAParameters(RsaPrivateCrtKeyParameters privKey)
        {
            RSAParameters rp = new RSAParameters();
            // Modulus, public exponent, P and Q keep their natural unsigned length. D is padded to
            // the modulus length, and DP, DQ and InverseQ to the prime lengths, because the
            // Windows import requires those fixed sizes.
            rp.Modulus = privKey.Modulus.ToByteArrayUnsigned();
            rp.Exponent = privKey.PublicExponent.ToByteArrayUnsigned();
            rp.P = privKey.P.ToByteArrayUnsigned();
            rp.Q = privKey.Q.ToByteArrayUnsigned();
            rp.D = ConvertRSAParametersField(privKey.Exponent, rp.Modulus.Length);
            rp.DP = ConvertRSAParametersField(privKey.DP, rp.P.Length);
            rp.DQ = ConvertRSAParametersField(privKey.DQ, rp.Q.Length);
            rp.InverseQ = ConvertRSAParametersField(privKey.QInv, rp.Q.Length);
            return rp;
        }

        /// <summary>
        /// Left-pads the big-endian unsigned bytes of n with zeros up to size. For example, a
        /// 255-byte D with a 256-byte modulus gets one leading zero byte; a value longer than size
        /// throws.
        /// </summary>
        private static byte[] ConvertRSAParametersField(BigInteger n, int size)
        {
            byte[] bs = n.ToByteArrayUnsigned();

            if (bs.Length == size)
                return bs;

            if (bs.Length > size)
                throw new ArgumentException("Specified size too small", "size");

            byte[] padded = new byte[size];
            Array.Copy(bs, 0, padded, size - bs.Length, bs.Length);
            return padded;
        }

        private static RSA CreateRSAProvider(RSAParameters rp, bool persistKeyInCsp)
        {
            // A fresh GUID as container name gives every call its own container in the machine key
            // store, so two converted keys never overwrite each other.
            var cp = new CspParameters
            {
                KeyContainerName = Guid.NewGuid().ToString(),
                KeyNumber = 1,
                Flags = CspProviderFlags.UseMachineKeyStore
            };

            var rsaKey = new RSACryptoServiceProvider(cp);
            rsaKey.ImportParameters(rp);
            // Set after the import; false makes the key leave the container when the provider is
            // disposed, and true keeps it there.
            rsaKey.PersistKeyInCsp = persistKeyInCsp;
            return rsaKey;
        }
    }
}
