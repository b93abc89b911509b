using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Cerberus.Crypto.Ca;

/// <summary>
/// Manages protected storage of the CA private key (AES-256 wrapped with PBKDF2).
/// </summary>
public class CaKeyStorage
{
    /// <summary>
    /// Each decrypt costs 600,000 PBKDF2 rounds, so loading the key is slow on purpose; changing
    /// this only affects newly written keys.
    /// </summary>
    private const int IterationCount = 600_000;
    private static readonly PbeParameters PbeParams = new(
        PbeEncryptionAlgorithm.Aes256Cbc,
        HashAlgorithmName.SHA256,
        IterationCount);

    /// <summary>
    /// Serialize RSA private key to PKCS #8 PrivateKeyInfo (PEM), encrypted with passphrase via PBKDF2.
    /// Uses 600,000 iterations per OWASP 2023 recommendations for PBKDF2-SHA256.
    /// </summary>
    /// <param name="key">The RSA key to encrypt.</param>
    /// <param name="passphrase">The passphrase. Must not be <c>null</c> or empty.</param>
    /// <returns>Encrypted PKCS #8 bytes. Zero the input passphrase immediately after this call.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="key"/> or <paramref name="passphrase"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException"><paramref name="passphrase"/> is empty.</exception>
    public byte[] EncryptPrivateKey(RSA key, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(passphrase);
        // The null case is already handled above; this check rejects only the empty string.
        if (string.IsNullOrEmpty(passphrase))
        {
            throw new ArgumentException("Passphrase must not be empty.", nameof(passphrase));
        }

        // The salt and iteration count are stored in the PKCS#8 output, so decryption needs only
        // the passphrase.
        return key.ExportEncryptedPkcs8PrivateKey(passphrase.AsSpan(), PbeParams);
    }

    /// <summary>
    /// Decrypt PKCS #8 PrivateKeyInfo using passphrase via PBKDF2 (600,000 iterations).
    /// </summary>
    /// <param name="encryptedKey">The PKCS #8 bytes produced by <see cref="EncryptPrivateKey"/>.</param>
    /// <param name="passphrase">The passphrase used to encrypt the key. Must not be <c>null</c> or empty.</param>
    /// <returns>The decrypted RSA key. The caller owns and must dispose the returned instance.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="encryptedKey"/> or <paramref name="passphrase"/> is <c>null</c>.</exception>
    /// <exception cref="CryptographicException">The passphrase is wrong or the data is corrupt.</exception>
    public RSA DecryptPrivateKey(byte[] encryptedKey, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(encryptedKey);
        ArgumentNullException.ThrowIfNull(passphrase);

        // The new key is disposed if import fails, so a wrong passphrase or corrupt bytes leaks
        // nothing; on success the caller owns it.
        var rsa = RSA.Create();
        try
        {
            // Bytes read count is discarded, so trailing data after the PKCS#8 structure goes
            // unnoticed.
            rsa.ImportEncryptedPkcs8PrivateKey(passphrase.AsSpan(), encryptedKey, out _);
            return rsa;
        }
        catch
        {
            rsa.Dispose();
            throw;
        }
    }

    /// <summary>Encrypt and write an RSA private key to disk.</summary>
    public void SaveEncryptedKey(RSA key, string filePath, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        var bytes = EncryptPrivateKey(key, passphrase);
        // The output is binary encrypted PKCS#8 and any existing file is overwritten.
        File.WriteAllBytes(filePath, bytes);
    }

    /// <summary>Read an encrypted RSA private key from disk and decrypt it.</summary>
    public RSA LoadEncryptedKey(string filePath, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        var bytes = File.ReadAllBytes(filePath);
        return DecryptPrivateKey(bytes, passphrase);
    }

    /// <summary>Write a CA public certificate to disk in DER (binary X.509) format.</summary>
    public void SavePublicCertificate(X509Certificate2 cert, string filePath)
    {
        ArgumentNullException.ThrowIfNull(cert);
        ArgumentNullException.ThrowIfNull(filePath);
        File.WriteAllBytes(filePath, cert.RawData);
    }

    /// <summary>Load a DER-encoded public certificate from disk.</summary>
    public X509Certificate2 LoadPublicCertificate(string filePath)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        // Accepts the DER written by SavePublicCertificate; the result holds no private key.
        return X509CertificateLoader.LoadCertificate(File.ReadAllBytes(filePath));
    }
}
