using System.Reflection;
using DouglasDwyer.CasCore;

namespace CitizenFX.Host.Security;

/// <summary>
/// Builds the CAS policy for running user scripts.
/// </summary>
public static partial class SecurityPolicy
{
    /// <summary>
    /// Allows the user script to use the cryptography and X.509 certificate types, including their public and protected members,
    /// less the factories that create an object by name and the members that add to or remove from a certificate store.
    /// </summary>
    public static CasPolicyBuilder WithSandboxedSystemCryptography(CasPolicyBuilder builder)
    {
        // Each type gets its own TypeBinding, so a concrete class is listed next to its base, as
        // with Aes and AesCng or RSA and RSACng. Removing one line withdraws only that type. A
        // type not on this list, such as another subclass or a nested type, gains nothing from
        // this method.
        return builder
// Allow type System.Security.Cryptography.AesGcm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.AesGcm), Accessibility.Protected))

// Allow type System.Security.Cryptography.AuthenticationTagMismatchException.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.AuthenticationTagMismatchException), Accessibility.Protected))

// Allow type System.Security.Cryptography.CompositeMLDsa.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CompositeMLDsa), Accessibility.Protected))

// Allow type System.Security.Cryptography.CompositeMLDsaAlgorithm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CompositeMLDsaAlgorithm), Accessibility.Protected))

// Allow type System.Security.Cryptography.CompositeMLDsaCng.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CompositeMLDsaCng), Accessibility.Protected))

// Allow type System.Security.Cryptography.MLDsa.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.MLDsa), Accessibility.Protected))

// Allow type System.Security.Cryptography.MLDsaAlgorithm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.MLDsaAlgorithm), Accessibility.Protected))

// Allow type System.Security.Cryptography.MLDsaCng.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.MLDsaCng), Accessibility.Protected))

// Allow type System.Security.Cryptography.MLKem.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.MLKem), Accessibility.Protected))

// Allow type System.Security.Cryptography.MLKemAlgorithm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.MLKemAlgorithm), Accessibility.Protected))

// Allow type System.Security.Cryptography.MLKemCng.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.MLKemCng), Accessibility.Protected))

// Allow type System.Security.Cryptography.PbeEncryptionAlgorithm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.PbeEncryptionAlgorithm), Accessibility.Protected))

// Allow type System.Security.Cryptography.PbeParameters.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.PbeParameters), Accessibility.Protected))

// Allow type System.Security.Cryptography.SlhDsa.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SlhDsa), Accessibility.Protected))

// Allow type System.Security.Cryptography.SlhDsaAlgorithm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SlhDsaAlgorithm), Accessibility.Protected))

// Allow type System.Security.Cryptography.SlhDsaCng.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SlhDsaCng), Accessibility.Protected))

// Allow type System.Security.Cryptography.SP800108HmacCounterKdf.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SP800108HmacCounterKdf), Accessibility.Protected))

// Allow type System.Security.Cryptography.Aes.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.Aes), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.AesCcm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.AesCcm), Accessibility.Protected))

// Allow type System.Security.Cryptography.AesCryptoServiceProvider.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.AesCryptoServiceProvider), Accessibility.Protected))

// Allow type System.Security.Cryptography.AesManaged.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.AesManaged), Accessibility.Protected))

// Allow type System.Security.Cryptography.AsnEncodedData.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.AsnEncodedData), Accessibility.Protected))

// Allow type System.Security.Cryptography.AsnEncodedDataCollection.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.AsnEncodedDataCollection), Accessibility.Protected))

// Allow type System.Security.Cryptography.AsnEncodedDataEnumerator.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.AsnEncodedDataEnumerator), Accessibility.Protected))

// Allow type System.Security.Cryptography.AsymmetricAlgorithm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.AsymmetricAlgorithm), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.AsymmetricKeyExchangeDeformatter.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.AsymmetricKeyExchangeDeformatter), Accessibility.Protected))

// Allow type System.Security.Cryptography.AsymmetricKeyExchangeFormatter.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.AsymmetricKeyExchangeFormatter), Accessibility.Protected))

// Allow type System.Security.Cryptography.AsymmetricSignatureDeformatter.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.AsymmetricSignatureDeformatter), Accessibility.Protected))

// Allow type System.Security.Cryptography.AsymmetricSignatureFormatter.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.AsymmetricSignatureFormatter), Accessibility.Protected))

// Allow type System.Security.Cryptography.FromBase64TransformMode.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.FromBase64TransformMode), Accessibility.Protected))

// Allow type System.Security.Cryptography.ToBase64Transform.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ToBase64Transform), Accessibility.Protected))

// Allow type System.Security.Cryptography.FromBase64Transform.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.FromBase64Transform), Accessibility.Protected))

// Allow type System.Security.Cryptography.ChaCha20Poly1305.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ChaCha20Poly1305), Accessibility.Protected))

// Allow type System.Security.Cryptography.CipherMode.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CipherMode), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngAlgorithm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngAlgorithm), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngAlgorithmGroup.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngAlgorithmGroup), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngExportPolicies.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngExportPolicies), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngKeyBlobFormat.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngKeyBlobFormat), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngKeyCreationOptions.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngKeyCreationOptions), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngKeyCreationParameters.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngKeyCreationParameters), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngKeyHandleOpenOptions.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngKeyHandleOpenOptions), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngKeyOpenOptions.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngKeyOpenOptions), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngKeyUsages.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngKeyUsages), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngProperty.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngProperty), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngPropertyCollection.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngPropertyCollection), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngPropertyOptions.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngPropertyOptions), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngProvider.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngProvider), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngUIPolicy.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngUIPolicy), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngUIProtectionLevels.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngUIProtectionLevels), Accessibility.Protected))

// Allow type System.Security.Cryptography.CryptoConfig.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CryptoConfig), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.CryptographicOperations.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CryptographicOperations), Accessibility.Protected))

// Allow type System.Security.Cryptography.CryptographicUnexpectedOperationException.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CryptographicUnexpectedOperationException), Accessibility.Protected))

// Allow type System.Security.Cryptography.CryptoStream.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CryptoStream), Accessibility.Protected))

// Allow type System.Security.Cryptography.CryptoStreamMode.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CryptoStreamMode), Accessibility.Protected))

// Allow type System.Security.Cryptography.CspParameters.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CspParameters), Accessibility.Protected))

// Allow type System.Security.Cryptography.CspProviderFlags.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CspProviderFlags), Accessibility.Protected))

// Allow type System.Security.Cryptography.DeriveBytes.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.DeriveBytes), Accessibility.Protected))

// Allow type System.Security.Cryptography.DES.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.DES), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.DSA.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.DSA), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.DSAParameters.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.DSAParameters), Accessibility.Protected))

// Allow type System.Security.Cryptography.DSASignatureDeformatter.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.DSASignatureDeformatter), Accessibility.Protected))

// Allow type System.Security.Cryptography.DSASignatureFormat.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.DSASignatureFormat), Accessibility.Protected))

// Allow type System.Security.Cryptography.DSASignatureFormatter.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.DSASignatureFormatter), Accessibility.Protected))

// Allow type System.Security.Cryptography.ECAlgorithm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ECAlgorithm), Accessibility.Protected))

// Allow type System.Security.Cryptography.ECCurve.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ECCurve), Accessibility.Protected))

// Allow type System.Security.Cryptography.ECDiffieHellman.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ECDiffieHellman), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.ECDiffieHellmanKeyDerivationFunction.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ECDiffieHellmanKeyDerivationFunction), Accessibility.Protected))

// Allow type System.Security.Cryptography.ECDiffieHellmanPublicKey.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ECDiffieHellmanPublicKey), Accessibility.Protected))

// Allow type System.Security.Cryptography.ECDsa.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ECDsa), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.ECKeyXmlFormat.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ECKeyXmlFormat), Accessibility.Protected))

// Allow type System.Security.Cryptography.ECParameters.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ECParameters), Accessibility.Protected))

// Allow type System.Security.Cryptography.ECPoint.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ECPoint), Accessibility.Protected))

// Allow type System.Security.Cryptography.HashAlgorithm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.HashAlgorithm), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.HashAlgorithmName.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.HashAlgorithmName), Accessibility.Protected))

// Allow type System.Security.Cryptography.HKDF.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.HKDF), Accessibility.Protected))

// Allow type System.Security.Cryptography.HMAC.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.HMAC), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.HMACMD5.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.HMACMD5), Accessibility.Protected))

// Allow type System.Security.Cryptography.HMACSHA1.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.HMACSHA1), Accessibility.Protected))

// Allow type System.Security.Cryptography.HMACSHA256.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.HMACSHA256), Accessibility.Protected))

// Allow type System.Security.Cryptography.HMACSHA384.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.HMACSHA384), Accessibility.Protected))

// Allow type System.Security.Cryptography.HMACSHA512.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.HMACSHA512), Accessibility.Protected))

// Allow type System.Security.Cryptography.HMACSHA3_256.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.HMACSHA3_256), Accessibility.Protected))

// Allow type System.Security.Cryptography.HMACSHA3_384.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.HMACSHA3_384), Accessibility.Protected))

// Allow type System.Security.Cryptography.HMACSHA3_512.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.HMACSHA3_512), Accessibility.Protected))

// Allow type System.Security.Cryptography.ICryptoTransform.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ICryptoTransform), Accessibility.Protected))

// Allow type System.Security.Cryptography.ICspAsymmetricAlgorithm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ICspAsymmetricAlgorithm), Accessibility.Protected))

// Allow type System.Security.Cryptography.IncrementalHash.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.IncrementalHash), Accessibility.Protected))

// Allow type System.Security.Cryptography.KeyedHashAlgorithm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.KeyedHashAlgorithm), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.KeyNumber.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.KeyNumber), Accessibility.Protected))

// Allow type System.Security.Cryptography.KeySizes.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.KeySizes), Accessibility.Protected))

// Allow type System.Security.Cryptography.Kmac128.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.Kmac128), Accessibility.Protected))

// Allow type System.Security.Cryptography.Kmac256.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.Kmac256), Accessibility.Protected))

// Allow type System.Security.Cryptography.KmacXof128.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.KmacXof128), Accessibility.Protected))

// Allow type System.Security.Cryptography.KmacXof256.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.KmacXof256), Accessibility.Protected))

// Allow type System.Security.Cryptography.MaskGenerationMethod.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.MaskGenerationMethod), Accessibility.Protected))

// Allow type System.Security.Cryptography.MD5.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.MD5), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.MD5CryptoServiceProvider.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.MD5CryptoServiceProvider), Accessibility.Protected))

// Allow type System.Security.Cryptography.MLDsaOpenSsl.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.MLDsaOpenSsl), Accessibility.Protected))

// Allow type System.Security.Cryptography.MLKemOpenSsl.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.MLKemOpenSsl), Accessibility.Protected))

// Allow type System.Security.Cryptography.Oid.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.Oid), Accessibility.Protected))

// Allow type System.Security.Cryptography.OidCollection.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.OidCollection), Accessibility.Protected))

// Allow type System.Security.Cryptography.OidEnumerator.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.OidEnumerator), Accessibility.Protected))

// Allow type System.Security.Cryptography.OidGroup.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.OidGroup), Accessibility.Protected))

// Allow type System.Security.Cryptography.PaddingMode.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.PaddingMode), Accessibility.Protected))

// Allow type System.Security.Cryptography.PasswordDeriveBytes.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.PasswordDeriveBytes), Accessibility.Protected))

// Allow type System.Security.Cryptography.PemEncoding.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.PemEncoding), Accessibility.Protected))

// Allow type System.Security.Cryptography.PemFields.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.PemFields), Accessibility.Protected))

// Allow type System.Security.Cryptography.PKCS1MaskGenerationMethod.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.PKCS1MaskGenerationMethod), Accessibility.Protected))

// Allow type System.Security.Cryptography.RandomNumberGenerator.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RandomNumberGenerator), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.RC2.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RC2), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.Rijndael.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.Rijndael), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.RijndaelManaged.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RijndaelManaged), Accessibility.Protected))

// Allow type System.Security.Cryptography.Rfc2898DeriveBytes.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.Rfc2898DeriveBytes), Accessibility.Protected))

// Allow type System.Security.Cryptography.RNGCryptoServiceProvider.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RNGCryptoServiceProvider), Accessibility.Protected))

// Allow type System.Security.Cryptography.RSA.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSA), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.RSAEncryptionPadding.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSAEncryptionPadding), Accessibility.Protected))

// Allow type System.Security.Cryptography.RSAEncryptionPaddingMode.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSAEncryptionPaddingMode), Accessibility.Protected))

// Allow type System.Security.Cryptography.RSAOAEPKeyExchangeDeformatter.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSAOAEPKeyExchangeDeformatter), Accessibility.Protected))

// Allow type System.Security.Cryptography.RSAOAEPKeyExchangeFormatter.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSAOAEPKeyExchangeFormatter), Accessibility.Protected))

// Allow type System.Security.Cryptography.RSAParameters.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSAParameters), Accessibility.Protected))

// Allow type System.Security.Cryptography.RSAPKCS1KeyExchangeDeformatter.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSAPKCS1KeyExchangeDeformatter), Accessibility.Protected))

// Allow type System.Security.Cryptography.RSAPKCS1KeyExchangeFormatter.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSAPKCS1KeyExchangeFormatter), Accessibility.Protected))

// Allow type System.Security.Cryptography.RSAPKCS1SignatureDeformatter.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSAPKCS1SignatureDeformatter), Accessibility.Protected))

// Allow type System.Security.Cryptography.RSAPKCS1SignatureFormatter.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSAPKCS1SignatureFormatter), Accessibility.Protected))

// Allow type System.Security.Cryptography.RSASignaturePadding.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSASignaturePadding), Accessibility.Protected))

// Allow type System.Security.Cryptography.RSASignaturePaddingMode.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSASignaturePaddingMode), Accessibility.Protected))

// Allow type System.Security.Cryptography.SHA1.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA1), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.SHA1CryptoServiceProvider.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA1CryptoServiceProvider), Accessibility.Protected))

// Allow type System.Security.Cryptography.SHA1Managed.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA1Managed), Accessibility.Protected))

// Allow type System.Security.Cryptography.SHA256.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA256), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.SHA256CryptoServiceProvider.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA256CryptoServiceProvider), Accessibility.Protected))

// Allow type System.Security.Cryptography.SHA256Managed.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA256Managed), Accessibility.Protected))

// Allow type System.Security.Cryptography.SHA384.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA384), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.SHA384CryptoServiceProvider.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA384CryptoServiceProvider), Accessibility.Protected))

// Allow type System.Security.Cryptography.SHA384Managed.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA384Managed), Accessibility.Protected))

// Allow type System.Security.Cryptography.SHA512.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA512), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.SHA512CryptoServiceProvider.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA512CryptoServiceProvider), Accessibility.Protected))

// Allow type System.Security.Cryptography.SHA512Managed.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA512Managed), Accessibility.Protected))

// Allow type System.Security.Cryptography.SHA3_256.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA3_256), Accessibility.Protected))

// Allow type System.Security.Cryptography.SHA3_384.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA3_384), Accessibility.Protected))

// Allow type System.Security.Cryptography.SHA3_512.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SHA3_512), Accessibility.Protected))

// Allow type System.Security.Cryptography.Shake128.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.Shake128), Accessibility.Protected))

// Allow type System.Security.Cryptography.Shake256.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.Shake256), Accessibility.Protected))

// Allow type System.Security.Cryptography.SignatureDescription.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SignatureDescription), Accessibility.Protected))

// Allow type System.Security.Cryptography.SlhDsaOpenSsl.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SlhDsaOpenSsl), Accessibility.Protected))

// Allow type System.Security.Cryptography.SymmetricAlgorithm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SymmetricAlgorithm), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.TripleDES.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.TripleDES), Accessibility.Protected).Where(x => !CreatesByName(x)))

// Allow type System.Security.Cryptography.DSACng.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.DSACng), Accessibility.Protected))

// Allow type System.Security.Cryptography.ECDiffieHellmanCng.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ECDiffieHellmanCng), Accessibility.Protected))

// Allow type System.Security.Cryptography.ECDsaCng.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ECDsaCng), Accessibility.Protected))

// Allow type System.Security.Cryptography.RSACng.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSACng), Accessibility.Protected))

// Allow type System.Security.Cryptography.AesCng.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.AesCng), Accessibility.Protected))

// Allow type System.Security.Cryptography.CngKey.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CngKey), Accessibility.Protected))

// Allow type System.Security.Cryptography.CspKeyContainerInfo.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.CspKeyContainerInfo), Accessibility.Protected))

// Allow type System.Security.Cryptography.DESCryptoServiceProvider.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.DESCryptoServiceProvider), Accessibility.Protected))

// Allow type System.Security.Cryptography.DSACryptoServiceProvider.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.DSACryptoServiceProvider), Accessibility.Protected))

// Allow type System.Security.Cryptography.ECDiffieHellmanCngPublicKey.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ECDiffieHellmanCngPublicKey), Accessibility.Protected))

// Allow type System.Security.Cryptography.DSAOpenSsl.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.DSAOpenSsl), Accessibility.Protected))

// Allow type System.Security.Cryptography.ECDiffieHellmanOpenSsl.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ECDiffieHellmanOpenSsl), Accessibility.Protected))

// Allow type System.Security.Cryptography.ECDsaOpenSsl.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.ECDsaOpenSsl), Accessibility.Protected))

// Allow type System.Security.Cryptography.RSAOpenSsl.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSAOpenSsl), Accessibility.Protected))

// Allow type System.Security.Cryptography.SafeEvpPKeyHandle.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.SafeEvpPKeyHandle), Accessibility.Protected))

// Allow type System.Security.Cryptography.RC2CryptoServiceProvider.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RC2CryptoServiceProvider), Accessibility.Protected))

// Allow type System.Security.Cryptography.RSACryptoServiceProvider.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.RSACryptoServiceProvider), Accessibility.Protected))

// Allow type System.Security.Cryptography.TripleDESCng.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.TripleDESCng), Accessibility.Protected))

// Allow type System.Security.Cryptography.TripleDESCryptoServiceProvider.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.TripleDESCryptoServiceProvider), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.Pkcs12LoaderLimits.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.Pkcs12LoaderLimits), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.Pkcs12LoadLimitExceededException.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.Pkcs12LoadLimitExceededException), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509CertificateLoader.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509CertificateLoader), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.CertificateRequest.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.CertificateRequest), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.CertificateRequestLoadOptions.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.CertificateRequestLoadOptions), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.CertificateRevocationListBuilder.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.CertificateRevocationListBuilder), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.DSACertificateExtensions.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.DSACertificateExtensions), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.ECDsaCertificateExtensions.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.ECDsaCertificateExtensions), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.OpenFlags.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.OpenFlags), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.Pkcs12ExportPbeParameters.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.Pkcs12ExportPbeParameters), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.PublicKey.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.PublicKey), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.RSACertificateExtensions.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.RSACertificateExtensions), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.StoreLocation.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.StoreLocation), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.StoreName.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.StoreName), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X500DistinguishedName.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X500DistinguishedName), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X500DistinguishedNameBuilder.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X500DistinguishedNameBuilder), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X500DistinguishedNameFlags.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X500DistinguishedNameFlags), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X500RelativeDistinguishedName.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X500RelativeDistinguishedName), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509AuthorityInformationAccessExtension.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509AuthorityInformationAccessExtension), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509AuthorityKeyIdentifierExtension.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509AuthorityKeyIdentifierExtension), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509Certificate.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509Certificate), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509Certificate2.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509Certificate2), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509Certificate2Collection.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509Certificate2Collection), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509Certificate2Enumerator.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509Certificate2Enumerator), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509CertificateCollection.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509CertificateCollection), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509Chain.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509Chain), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509ChainElement.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509ChainElement), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509ChainElementCollection.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509ChainElementCollection), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509ChainElementEnumerator.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509ChainElementEnumerator), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509ChainPolicy.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509ChainPolicy), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509ChainStatus.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509ChainStatus), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509ChainStatusFlags), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509ChainTrustMode.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509ChainTrustMode), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509ContentType.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509ContentType), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509Extension.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509Extension), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509ExtensionCollection.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509ExtensionCollection), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509ExtensionEnumerator.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509ExtensionEnumerator), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509FindType.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509FindType), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509IncludeOption.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509IncludeOption), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509KeyStorageFlags), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509KeyUsageExtension.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509KeyUsageExtension), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509KeyUsageFlags), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509NameType.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509NameType), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509RevocationFlag.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509RevocationFlag), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509RevocationMode.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509RevocationMode), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509RevocationReason.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509RevocationReason), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509SignatureGenerator.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509SignatureGenerator), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509Store.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509Store), Accessibility.Protected).Where(x => x.Name is not ("Add" or "AddRange" or "Remove" or "RemoveRange")))

// Allow type System.Security.Cryptography.X509Certificates.X509SubjectAlternativeNameExtension.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509SubjectAlternativeNameExtension), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509SubjectKeyIdentifierExtension.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509SubjectKeyIdentifierExtension), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509SubjectKeyIdentifierHashAlgorithm.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509SubjectKeyIdentifierHashAlgorithm), Accessibility.Protected))

// Allow type System.Security.Cryptography.X509Certificates.X509VerificationFlags.
.Allow(new TypeBinding(typeof(System.Security.Cryptography.X509Certificates.X509VerificationFlags), Accessibility.Protected));
    }

    /// <summary>
    /// Whether the member creates an object from a name: CryptoConfig creates any public type the
    /// name gives, and the algorithms' Create(string) hands the name on to it.
    /// </summary>
    private static bool CreatesByName(MemberInfo member)
    {
        return member.Name == nameof(System.Security.Cryptography.CryptoConfig.CreateFromName)
            || member is MethodInfo { Name: "Create" } method && method.GetParameters() is [{ ParameterType: var parameter }] && parameter == typeof(string);
    }
}
