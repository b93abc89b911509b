using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Cerberus.Core.Models;

namespace Cerberus.Crypto.Extensions;

/// <summary>
/// Encodes and decodes structured data as X.509 v3 extensions using ASN.1 DER encoding.
/// Uses custom OIDs under 1.3.6.1.4.1.66965.
/// </summary>
public class OidExtensionCodec
{
    /// <summary>
    /// Camel-case names and skipped null properties; decoding must use matching options or fields
    /// will not bind.
    /// </summary>
    private static readonly JsonSerializerOptions DefaultJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Encodes a string as a DERUTF8String in an X509Extension.</summary>
    public X509Extension EncodeUtf8String(string oid, string value)
    {
        // DER gives a single canonical encoding, so the extension bytes are the same each time for
        // the same value.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        writer.WriteCharacterString(UniversalTagNumber.UTF8String, value);
        
        var encoded = writer.Encode();
        // Non-critical, so verifiers that do not know these OIDs can still accept the certificate.
        return new X509Extension(new Oid(oid), encoded, critical: false);
    }

    /// <summary>Encodes an integer as DERInteger in an X509Extension.</summary>
    public X509Extension EncodeInteger(string oid, int value)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        // DER stores the minimal two's-complement form, so 30 fits in one content byte and 300
        // takes two.
        writer.WriteInteger(value);
        
        var encoded = writer.Encode();
        return new X509Extension(new Oid(oid), encoded, critical: false);
    }

    /// <summary>Encodes complex data as JSON within a DERUTF8String extension.</summary>
    public X509Extension EncodeJson<T>(string oid, T value, JsonSerializerOptions? options = null)
    {
        // Serialization uses these options when none are given, so encode and decode agree by
        // default.
        var json = JsonSerializer.Serialize(value, options ?? DefaultJsonOptions);
        return EncodeUtf8String(oid, json);
    }

    /// <summary>Decodes a DERUTF8String from an X509Extension.</summary>
    public string DecodeUtf8String(X509Certificate2 cert, string oid)
    {
        // Throws rather than returning a default when the extension is absent, so a missing field
        // fails loudly.
        var ext = cert.Extensions[oid] 
            ?? throw new InvalidOperationException($"Extension with OID '{oid}' not found in certificate.");
        
        var reader = new AsnReader(ext.RawData, AsnEncodingRules.DER);
        // Throws if the payload is not a UTF8String, for example if an INTEGER extension is read
        // through this method.
        return reader.ReadCharacterString(UniversalTagNumber.UTF8String);
    }

    /// <summary>Decodes a DERInteger from an X509Extension.</summary>
    public int DecodeInteger(X509Certificate2 cert, string oid)
    {
        var ext = cert.Extensions[oid] 
            ?? throw new InvalidOperationException($"Extension with OID '{oid}' not found in certificate.");
        
        var reader = new AsnReader(ext.RawData, AsnEncodingRules.DER);
        // ReadInteger returns a BigInteger; convert explicitly to int.
        return (int)reader.ReadInteger();
    }

    /// <summary>Decodes JSON from a DERUTF8String extension.</summary>
    public T? DecodeJson<T>(X509Certificate2 cert, string oid, JsonSerializerOptions? options = null)
    {
        var json = DecodeUtf8String(cert, oid);
        // Throws JsonException on malformed JSON; a literal "null" returns null for reference
        // types.
        return JsonSerializer.Deserialize<T>(json, options ?? DefaultJsonOptions);
    }

    /// <summary>Encodes a LicenseId extension.</summary>
    public X509Extension EncodeLicenseId(string licenseId)
    {
        // These OIDs must match those read in CertificateValidator.DecodeLicenseInfo, or decoding
        // will not find the extensions.
        return EncodeUtf8String("1.3.6.1.4.1.66965.10.1.1", licenseId);
    }

    /// <summary>Encodes a LicenseType extension.</summary>
    public X509Extension EncodeLicenseType(Core.Enums.LicenseType type)
    {
        // The enum name, not its number, is stored, so renaming a LicenseType member breaks
        // parsing of certificates already issued.
        return EncodeUtf8String("1.3.6.1.4.1.66965.10.1.2", type.ToString());
    }

    /// <summary>Encodes a GracePeriodDays extension.</summary>
    public X509Extension EncodeGracePeriodDays(int days)
    {
        return EncodeInteger("1.3.6.1.4.1.66965.10.1.3", days);
    }

    /// <summary>Encodes a Products extension as JSON.</summary>
    public X509Extension EncodeProducts(List<ProductInfo> products)
    {
        return EncodeJson("1.3.6.1.4.1.66965.10.2.0", products);
    }

    /// <summary>Encodes a Customer extension as JSON.</summary>
    public X509Extension EncodeCustomer(CustomerInfo customer)
    {
        return EncodeJson("1.3.6.1.4.1.66965.10.3.0", customer);
    }

    /// <summary>Encodes extended metadata extension as JSON.</summary>
    public X509Extension EncodeMetadata(LicenseMetadata metadata)
    {
        return EncodeJson("1.3.6.1.4.1.66965.10.4.0", metadata);
    }
}
