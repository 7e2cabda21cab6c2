/*
 * Data records for check-in, checkout, subscription status and error messages, plus SignedToken,
 * which turns a value into a tamper-evident string. Sign serializes with the shared web JSON
 * options, signs the bytes with ECDSA over SHA-256 and joins base64url payload and signature with
 * a dot. Verify splits at the first dot, checks the signature and only then deserializes,
 * returning null for any malformed or unsigned token. Public keys travel as standard base64
 * SubjectPublicKeyInfo.
 */
using System;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace TordaTia.Core.Registration;

public sealed record CheckInRequest(string Email, string DeviceToken, string Product);

public sealed record CheckInResponse(string Status);

public sealed record CheckoutRequest(string Email, string DeviceToken);

public sealed record CheckoutResponse(string Url);

public sealed record SubscriptionStatus(
    string Email,
    string Product,
    string State,
    DateTimeOffset IssuedAt,
    DateTimeOffset? PaidThrough = null,
    DateTimeOffset? TrialStarted = null);

public sealed record ErrorResponse(string Error);

public static class SignedToken
{
    /// <summary>
    /// Sign and Verify must share these options (camelCase names) or payload fields would not
    /// round-trip.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string Sign<T>(T value, ECDsa key)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        // Verify expects the same fixed-length r‖s format, not DER.
        var signature = key.SignData(
            bytes,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // Base64url never contains '.', so the first dot splits the token unambiguously.
        return Base64Url.EncodeToString(bytes) + "." + Base64Url.EncodeToString(signature);
    }

    public static T? Verify<T>(string token, ECDsa publicKey)
        where T : class
    {
        var dot = token.IndexOf('.');
        // Rejects no dot, an empty payload (".abc") or an empty signature ("abc.").
        if (dot <= 0 || dot == token.Length - 1)
        {
            return null;
        }

        try
        {
            var payload = Base64Url.DecodeFromChars(token.AsSpan(0, dot));
            var signature = Base64Url.DecodeFromChars(token.AsSpan(dot + 1));

            // JSON is parsed only after the exact signed bytes check out.
            if (!publicKey.VerifyData(
                    payload,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return null;
            }

            return JsonSerializer.Deserialize<T>(payload, JsonOptions);
        }
        catch (Exception exception) when (
            exception is FormatException or JsonException or CryptographicException)
        {
            // Bad base64url, mismatched JSON and crypto errors all become null.
            return null;
        }
    }

    public static ECDsa PublicKey(string subjectPublicKeyInfo)
    {
        var key = ECDsa.Create();
        // Bad base64 throws FormatException here; the caller owns the returned key.
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(subjectPublicKeyInfo), out _);
        return key;
    }

    public static string ExportPublicKey(ECDsa key) =>
        Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    public static string NormalizeEmail(string email) => email.Trim().ToLowerInvariant();
}
