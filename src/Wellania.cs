/*
 * Wraps a bearer-authenticated HTTP API for reading and updating events by request id, checks
 * HMAC-SHA256 webhook signatures, and decrypts AES-GCM sealed results. The two event methods build
 * their URL through EventUrl and pass it to SendAsync. SendAsync adds the auth and SDK headers and
 * parses the response body as JSON. Any non-2xx status is turned into a WellaniaException that
 * carries the status and an error code. Each instance uses one HttpClient and one key, while
 * VerifyWebhook and UnsealResult are static and need no instance.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Wellania;

/// <summary>
/// Wellania server-side wrapper. Bearer-auth `sk_` client for /v1/events,
/// webhook HMAC verification, and AES-256-GCM result unsealing.
/// </summary>
public sealed class WellaniaServer
{
    public const string DefaultEndpoint = "https://api.sdk-vendor.example";
    public const string Version = "1.0.0";

    private readonly string _secretKey;
    private readonly string _endpoint;
    private readonly HttpClient _http;

    public WellaniaServer(string secretKey, string endpoint = DefaultEndpoint, int timeoutSeconds = 5)
    {
        // The key is checked before any field is assigned, so no client is created for a missing
        // key or one without the sk_ prefix; the comparison is case-sensitive.
        if (string.IsNullOrEmpty(secretKey) || !secretKey.StartsWith("sk_", StringComparison.Ordinal))
        {
            throw new ArgumentException("[Wellania] secretKey must be set and start with sk_");
        }
        _secretKey = secretKey;
        _endpoint = (string.IsNullOrEmpty(endpoint) ? DefaultEndpoint : endpoint).TrimEnd('/');
        // The timeout applies to every request sent through this instance.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
    }

    public Task<JsonElement> GetEventAsync(string requestId)
        => SendAsync(HttpMethod.Get, EventUrl(requestId), null);

    public Task<JsonElement> UpdateEventAsync(string requestId, string linkedId)
    {
        // The URL is built first, so a missing requestId is reported before linkedId is checked.
        var url = EventUrl(requestId);
        if (string.IsNullOrWhiteSpace(linkedId))
        {
            throw new ArgumentException("[Wellania] linkedId is required");
        }
        var body = JsonSerializer.Serialize(new { linkedId = linkedId });
        return SendAsync(HttpMethod.Put, url, new StringContent(body, Encoding.UTF8, "application/json"));
    }

    private string EventUrl(string requestId)
    {
        if (string.IsNullOrEmpty(requestId))
        {
            throw new ArgumentException("[Wellania] requestId is required");
        }
        // Escaping keeps the id as a single path segment; for example, "a/b" becomes "a%2Fb".
        return _endpoint + "/v1/events/" + Uri.EscapeDataString(requestId);
    }

    private async Task<JsonElement> SendAsync(HttpMethod method, string url, HttpContent? content)
    {
        using var req = new HttpRequestMessage(method, url) { Content = content };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _secretKey);
        req.Headers.TryAddWithoutValidation("User-Agent", "wellania-dotnet/" + Version);
        req.Headers.TryAddWithoutValidation("X-Wellania-SDK", "dotnet/" + Version);
        using var res = await _http.SendAsync(req).ConfigureAwait(false);
        var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonDocument doc;
        // Empty or non-JSON bodies become an empty object, so error responses still raise
        // WellaniaException with the status, and a 2xx with such a body returns an empty object.
        try { doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body); }
        catch (JsonException) { doc = JsonDocument.Parse("{}"); }
        // Disposing the document frees its buffers, which is why the success path returns a Clone
        // that stays valid afterwards.
        using (doc)
        {
            if ((int)res.StatusCode < 200 || (int)res.StatusCode >= 300)
            {
                // These defaults apply when the body has no "error" object; for example, a 404
                // with an HTML body yields code "error" and the message "request failed (404)".
                string code = "error";
                string msg = $"request failed ({(int)res.StatusCode})";
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("error", out var err)
                    && err.ValueKind == JsonValueKind.Object)
                {
                    if (err.TryGetProperty("code", out var c)) code = c.GetString() ?? code;
                    if (err.TryGetProperty("message", out var m)) msg = m.GetString() ?? msg;
                }
                throw new WellaniaException(msg, (int)res.StatusCode, code);
            }
            return doc.RootElement.Clone();
        }
    }

    /// <summary>Verify `X-Wellania-Signature: sha256=&lt;hex&gt;` against the raw body.</summary>
    public static bool VerifyWebhook(byte[] rawBody, string? signatureHeader, string? timestamp, string? secret, long toleranceSec = 300)
    {
        if (string.IsNullOrEmpty(signatureHeader) || string.IsNullOrEmpty(timestamp) || string.IsNullOrEmpty(secret))
        {
            return false;
        }
        // "sha256=" is 7 characters long; a header without that prefix is compared as given.
        var provided = signatureHeader.StartsWith("sha256=", StringComparison.Ordinal)
            ? signatureHeader.Substring(7)
            : signatureHeader;
        // A tolerance of zero or less skips the freshness check, but the timestamp is still
        // signed. With a tolerance of 300 and a now of 1000, a ts of 700 passes and a ts of 699
        // fails.
        if (toleranceSec > 0)
        {
            if (!long.TryParse(timestamp, out long ts)) return false;
            if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) > toleranceSec) return false;
        }

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // The signed bytes are the timestamp, a dot, and then the raw body, for example "123."
        // followed by the body.
        var prefix = Encoding.UTF8.GetBytes(timestamp + ".");
        var payload = new byte[prefix.Length + rawBody.Length];
        Buffer.BlockCopy(prefix, 0, payload, 0, prefix.Length);
        Buffer.BlockCopy(rawBody, 0, payload, prefix.Length, rawBody.Length);
        // The expected value is lowercase hex, so an uppercase signature does not match;
        // FixedTimeEquals returns false when the lengths differ.
        var expected = ToHex(hmac.ComputeHash(payload));
        // Constant-time comparison over the hex strings.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(provided));
    }

    /// <summary>Decrypt a sealed result into its plain JSON object (synchronous).</summary>
    public static JsonElement UnsealResult(string sealed_, string sealingKeyBase64)
    {
        // AES-256 requires exactly 32 key bytes.
        var key = Convert.FromBase64String(sealingKeyBase64);
        if (key.Length != 32)
        {
            throw new WellaniaException("[Wellania] sealing key must decode to 32 bytes", 0, "bad_key");
        }
        var blob = Convert.FromBase64String(sealed_);
        // The layout is nonce (12) | ciphertext | tag (16), so 28 bytes is the minimum and an
        // empty ciphertext is allowed; a 60-byte blob gives 32 ciphertext bytes.
        if (blob.Length < 12 + 16)
        {
            throw new WellaniaException("[Wellania] malformed sealed result", 0, "bad_sealed");
        }
        var nonce = new byte[12];
        var tag = new byte[16];
        var ct = new byte[blob.Length - 12 - 16];
        Buffer.BlockCopy(blob, 0, nonce, 0, 12);
        Buffer.BlockCopy(blob, blob.Length - 16, tag, 0, 16);
        Buffer.BlockCopy(blob, 12, ct, 0, ct.Length);
        var pt = new byte[ct.Length];
        try
        {
            // The tag size of 16 must match the length of the tag sliced above.
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(nonce, ct, tag, pt, associatedData: null);
        }
        catch (CryptographicException)
        {
            // A key mismatch and a modified blob both fail tag verification and cannot be told
            // apart.
            throw new WellaniaException("[Wellania] unseal failed (wrong key or tampered result)", 0, "unseal_failed");
        }
        // Invalid base64 in either argument surfaces as FormatException and non-JSON plaintext as
        // JsonException, not WellaniaException.
        using var doc = JsonDocument.Parse(pt);
        return doc.RootElement.Clone();
    }

    private static string ToHex(byte[] b)
    {
        // The capacity is two characters per byte, so a 32-byte hash gives 64 characters.
        var sb = new StringBuilder(b.Length * 2);
        foreach (byte x in b)
        {
            sb.Append(x.ToString("x2"));
        }
        return sb.ToString();
    }
}

/// <summary>Error raised by the wrapper on a non-2xx response or unseal failure.</summary>
public sealed class WellaniaException : Exception
{
    /// <summary>
    /// Status is 0 for errors raised by UnsealResult, which involve no HTTP response.
    /// </summary>
    public int Status { get; }
    public string Code { get; }
    public WellaniaException(string message, int status, string code) : base(message)
    {
        Status = status;
        Code = code;
    }
}
