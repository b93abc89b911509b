using System.Security.Cryptography.X509Certificates;

namespace Cerberus.Crypto.Ca;

/// <summary>
/// Result of CA certificate generation.
/// </summary>
public record CaGenerationResult(
    X509Certificate2 PublicCertificate,
    byte[] EncryptedPrivateKey
);
