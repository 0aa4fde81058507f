/*
 * Stand-in for the framework's System.Security.Cryptography.ECDsa, compiled in only off Windows,
 * because Mono does not implement ECDsa.Create(ECParameters). It has only the members this
 * project calls and hands the elliptic-curve work to BouncyCastle. Signatures are 64 bytes, r
 * followed by s, over the data hashed with the named algorithm, as the framework's ECDsa makes.
 */
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography
{
    internal sealed class ECDsa : IDisposable
    {
        readonly ECPublicKeyParameters _publicKey;
        readonly ECPrivateKeyParameters _privateKey;

        ECDsa(ECPublicKeyParameters publicKey, ECPrivateKeyParameters privateKey)
        {
            _publicKey = publicKey;
            _privateKey = privateKey;
        }

        /// <summary>
        /// Takes the curve by its OID. Q gives the public key for VerifyData and D the private key
        /// for SignData; a point that is not on the curve throws.
        /// </summary>
        public static ECDsa Create(ECParameters parameters)
        {
            X9ECParameters curve = ECNamedCurveTable.GetByOid(new DerObjectIdentifier(parameters.Curve.Oid.Value));
            var domain = new ECDomainParameters(curve);
            ECPublicKeyParameters publicKey = parameters.Q.X == null ? null : new ECPublicKeyParameters(
                curve.Curve.CreatePoint(new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y)), domain);
            ECPrivateKeyParameters privateKey = parameters.D == null ? null
                : new ECPrivateKeyParameters(new BigInteger(1, parameters.D), domain);
            return new ECDsa(publicKey, privateKey);
        }

        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
        {
            ISigner signer = Signer(hashAlgorithm, false, _publicKey, data);
            return signer.VerifySignature(signature);
        }

        public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
        {
            return Signer(hashAlgorithm, true, _privateKey, data).GenerateSignature();
        }

        /// <summary>
        /// "PLAIN-ECDSA" is BouncyCastle's name for the r-then-s form; SHA256 becomes "SHA256withPLAIN-ECDSA".
        /// </summary>
        static ISigner Signer(HashAlgorithmName hashAlgorithm, bool forSigning, ICipherParameters key, byte[] data)
        {
            ISigner signer = SignerUtilities.GetSigner(hashAlgorithm.Name + "withPLAIN-ECDSA");
            signer.Init(forSigning, key);
            signer.BlockUpdate(data, 0, data.Length);
            return signer;
        }

        public void Dispose() { }
    }
}
