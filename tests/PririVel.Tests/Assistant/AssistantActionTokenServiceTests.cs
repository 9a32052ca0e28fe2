/*
 * Tests the signing service for assistant action tokens with a fixed key and an injected clock.
 * Expiry is checked by building services at chosen times. A token verifies until its ten-minute
 * lifetime ends. Tampered tokens are refused without a payload, and a service with no key refuses
 * to issue.
 */
using PririVel.Application.Assistant;
using PririVel.Domain.Assistant;
using PririVel.Options;

namespace PririVel.Tests.Assistant;

public class AssistantActionTokenServiceTests
{
    private const string Key = "0123456789abcdef0123456789abcdef";
    private static readonly DateTimeOffset Issued = new(2025, 6, 1, 9, 0, 0, TimeSpan.Zero);

    private static AssistantActionTokenService Service(DateTimeOffset now, string key = Key) =>
        new(new AssistantActionOptions { SigningKey = key, TokenLifetimeMinutes = 10 }, () => now);

    private static AssistantActionTokenPayload Payload() => new(
        "5f2c1d9e-0000-4000-8000-000000000001", AssistantActionType.SendDocumentReminder, "user-1", "firm-1", "client-1",
        ["a1f0c2de-0000-4000-8000-000000000002"], Issued, Issued.AddMinutes(10));

    [Fact]
    public void A_signed_token_verifies_with_its_payload_until_it_expires()
    {
        var token = Service(Issued).Issue(Payload());

        var (status, payload) = Service(Issued.AddMinutes(9)).Verify(token);
        Assert.Equal(AssistantActionTokenStatus.Valid, status);
        // Targets is copied from the result so the record comparison covers the other fields. The
        // next line compares the targets by their items.
        Assert.Equal(Payload() with { Targets = payload!.Targets }, payload);
        Assert.Equal(Payload().Targets, payload.Targets);

        // At exactly ten minutes after issue the token is already expired, so the end is
        // exclusive. An expired token still returns its payload, unlike a forged one.
        var (expired, expiredPayload) = Service(Issued.AddMinutes(10)).Verify(token);
        Assert.Equal(AssistantActionTokenStatus.Expired, expired);
        Assert.Equal("firm-1", expiredPayload!.Firm);
    }

    [Theory]
    [InlineData("payload", AssistantActionTokenStatus.InvalidSignature)]
    [InlineData("signature", AssistantActionTokenStatus.InvalidSignature)]
    [InlineData("key", AssistantActionTokenStatus.InvalidSignature)]
    [InlineData("parts", AssistantActionTokenStatus.Malformed)]
    public void A_tampered_token_is_refused_without_a_payload(string tamper, AssistantActionTokenStatus expected)
    {
        var token = Service(Issued).Issue(Payload());
        // The first dot splits the token into the payload part before it and the signature part
        // from it on.
        var dot = token.IndexOf('.');
        var verifier = Service(Issued);
        // Four forgeries are tried. The first is the payload of a token for client-2 joined to the
        // original signature. The second always changes the second-to-last character. The third is
        // the untouched token checked under another key. The fourth adds an extra dot-separated
        // part, which is reported as Malformed rather than as a bad signature.
        var forged = tamper switch
        {
            "payload" => Service(Issued).Issue(Payload() with { Client = "client-2" })[..dot] + token[dot..],
            "signature" => token[..^2] + (token[^2] == 'A' ? "BA" : "AA"),
            "key" => token,
            _ => token + ".x",
        };
        if (tamper == "key")
        {
            verifier = Service(Issued, key: new string('z', 32));
        }

        var (status, payload) = verifier.Verify(forged);

        Assert.Equal(expected, status);
        Assert.Null(payload);
    }

    [Fact]
    public void Without_a_signing_key_nothing_is_issued()
    {
        // Default options carry no signing key, so the service reports itself unconfigured and
        // Issue throws.
        var service = new AssistantActionTokenService(new AssistantActionOptions(), null);

        Assert.False(service.IsConfigured);
        Assert.Throws<InvalidOperationException>(() => service.Issue(Payload()));
    }
}
