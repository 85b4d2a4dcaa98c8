/*
 * Checks webhook signature checks and the unsealing of sealed results against values the tests
 * build themselves. WebhookTests signs with HMAC-SHA256 over the timestamp, a dot and the raw
 * body, with timestamps set relative to the current clock. UnsealTests seals JSON with AES-GCM
 * under a random key made once for the class. It expects UnsealResult to give the object back, or
 * to raise a WellaniaException whose Code names what failed.
 */
using System.Security.Cryptography;
using System.Text;
using Wellania;
using Xunit;

public class WebhookTests
{
    private const string Secret = "whsec_test";
    private static readonly byte[] Body = Encoding.UTF8.GetBytes("{\"type\":\"event\"}");

    /// <summary>
    /// The signature is lowercase hex of HMAC-SHA256 keyed by the secret over "timestamp." and then
    /// the body bytes, so changing either the timestamp or the body changes it.
    /// </summary>
    private static string Sign(string timestamp, byte[] body)
        => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(timestamp + ".").Concat(body).ToArray()));

    private static string Now(int offset = 0) => (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + offset).ToString();

    [Fact]
    public void SignatureOverTimestampAndBodyPassesWithOrWithoutPrefix()
    {
        var ts = Now();
        Assert.True(WellaniaServer.VerifyWebhook(Body, "sha256=" + Sign(ts, Body), ts, Secret));
        Assert.True(WellaniaServer.VerifyWebhook(Body, Sign(ts, Body), ts, Secret));
    }

    [Fact]
    public void ChangedBodyOrMissingHeaderFails()
    {
        var ts = Now();
        Assert.False(WellaniaServer.VerifyWebhook(Encoding.UTF8.GetBytes("{}"), Sign(ts, Body), ts, Secret));
        Assert.False(WellaniaServer.VerifyWebhook(Body, null, ts, Secret));
    }

    [Fact]
    public void TimestampMustBeNumericAndWithinTolerance()
    {
        var old = Now(-600);
        // A timestamp 600 seconds old fails under the default tolerance. The same signature passes
        // with toleranceSec 0, so 0 turns the age check off.
        Assert.False(WellaniaServer.VerifyWebhook(Body, Sign(old, Body), old, Secret));
        Assert.True(WellaniaServer.VerifyWebhook(Body, Sign(old, Body), old, Secret, toleranceSec: 0));
        // A timestamp that is not a number fails even though the signature matches it.
        Assert.False(WellaniaServer.VerifyWebhook(Body, Sign("soon", Body), "soon", Secret));
    }
}

public class UnsealTests
{
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    private static string Seal(string json)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes(json);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(Key, 16);
        aes.Encrypt(nonce, plain, cipher, tag);
        // Sealed layout, then Base64: a 12-byte nonce, ciphertext the same length as the
        // plaintext, and a 16-byte tag.
        return Convert.ToBase64String([.. nonce, .. cipher, .. tag]);
    }

    [Fact]
    public void SealedObjectComesBackWithItsValues()
    {
        var result = WellaniaServer.UnsealResult(Seal("{\"visitorId\":\"v1\",\"score\":0.9}"), Convert.ToBase64String(Key));
        Assert.Equal("v1", result.GetProperty("visitorId").GetString());
        Assert.Equal(0.9, result.GetProperty("score").GetDouble());
    }

    [Fact]
    public void BadKeyOrBlobRaisesWellaniaException()
    {
        var sealedResult = Seal("{}");
        string Code(string blob, byte[] key) => Assert.Throws<WellaniaException>(() => WellaniaServer.UnsealResult(blob, Convert.ToBase64String(key))).Code;
        // A wrong key of the right length (32 bytes) fails the GCM tag check and gives
        // unseal_failed, while a 16-byte key is refused as bad_key.
        Assert.Equal("unseal_failed", Code(sealedResult, RandomNumberGenerator.GetBytes(32)));
        Assert.Equal("bad_key", Code(sealedResult, RandomNumberGenerator.GetBytes(16)));
        // 27 bytes is one short of nonce plus tag (12 + 16 = 28), so the blob is refused as
        // bad_sealed.
        Assert.Equal("bad_sealed", Code(Convert.ToBase64String(new byte[27]), Key));
    }
}
