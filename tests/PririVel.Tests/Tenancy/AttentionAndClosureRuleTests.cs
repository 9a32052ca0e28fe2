/*
 * Unit tests, with no database, for the accounting attention rules and the closure
 * reauthentication. The policy tests cover key stability and encoding, order-insensitive evidence
 * fingerprints and the next action for each category. The reauthentication test uses a stubbed
 * credential repository that accepts only the password secret.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.Identity;
using PririVel.Domain.Tenancy;
using PririVel.Tests.Billing;

namespace PririVel.Tests.Tenancy;

public class AttentionAndClosureRuleTests
{
    /// <summary>
    /// 43 characters with no +, / or = is the length of 32 bytes in unpadded URL-safe Base64. The
    /// ids ab and c must give a different key from a and bc, so the ids are not joined in a way
    /// that lets the two pairs collide.
    /// </summary>
    [Fact]
    public void AttentionKeysAreStableUrlSafeAndSplitTheIdsUnambiguously()
    {
        var key = AccountingAttentionPolicy.ComputeKey(AccountingAttentionCategory.EFaturaDocumentMissing, "ab", "c");

        Assert.Equal(key, AccountingAttentionPolicy.ComputeKey(AccountingAttentionCategory.EFaturaDocumentMissing, "ab", "c"));
        Assert.Equal(43, key.Length);
        Assert.DoesNotContain(key, c => c is '+' or '/' or '=');
        Assert.NotEqual(key, AccountingAttentionPolicy.ComputeKey(AccountingAttentionCategory.EFaturaDocumentMissing, "a", "bc"));
        Assert.NotEqual(key, AccountingAttentionPolicy.ComputeKey(AccountingAttentionCategory.EFaturaDocumentRequested, "ab", "c"));
    }

    /// <summary>
    /// The set {a, b} given as [b, a, b] must fingerprint the same as [a, b], while adding b to [a]
    /// must change it.
    /// </summary>
    [Fact]
    public void AnEvidenceFingerprintIgnoresOrderAndRepeats()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();

        Assert.Equal(
            AccountingAttentionPolicy.ComputeEvidenceFingerprint([a, b]),
            AccountingAttentionPolicy.ComputeEvidenceFingerprint([b, a, b]));
        Assert.NotEqual(
            AccountingAttentionPolicy.ComputeEvidenceFingerprint([a]),
            AccountingAttentionPolicy.ComputeEvidenceFingerprint([a, b]));
    }

    [Theory]
    [InlineData(AccountingAttentionCategory.DocumentProcessingFailed, AccountingAttentionNextAction.ReviewFailedDocuments, false)]
    [InlineData(AccountingAttentionCategory.EFaturaDocumentMissing, AccountingAttentionNextAction.RequestMissingDocuments, false)]
    [InlineData(AccountingAttentionCategory.EFaturaDocumentRequested, AccountingAttentionNextAction.FollowUpRequestedDocuments, true)]
    public void EachCategoryHasItsNextActionAndOnlyRequestsMayBeNotApplicable(
        AccountingAttentionCategory category, AccountingAttentionNextAction action, bool notApplicable)
    {
        Assert.Equal(action, AccountingAttentionPolicy.NextActionFor(category));
        Assert.Equal(notApplicable, AccountingAttentionPolicy.AllowsNotApplicable(category));
    }

    /// <summary>
    /// The token is issued by one instance and checked by another, so verification does not need
    /// the issuing instance. It fails for a different user, succeeds once for the owner and fails
    /// on reuse.
    /// </summary>
    [Fact]
    public async Task AReauthenticationTokenVerifiesOnceFromAnotherScope()
    {
        var credentials = Stub<IUserCredentialRepository>.Of(
            ("HasPasswordAsync", _ => Task.FromResult(true)),
            ("ValidatePasswordAsync", a => Task.FromResult((string)a[1]! == "secret")));
        var userId = "closure-" + Guid.NewGuid();

        Assert.Null(await new PasswordClosureReauthentication(credentials).IssueAsync(userId, "wrong", CancellationToken.None));
        var token = await new PasswordClosureReauthentication(credentials).IssueAsync(userId, "secret", CancellationToken.None);

        var laterScope = new PasswordClosureReauthentication(credentials);
        Assert.False(await laterScope.VerifyAndConsumeAsync("someone-else", token!, CancellationToken.None));
        Assert.True(await laterScope.VerifyAndConsumeAsync(userId, token!, CancellationToken.None));
        Assert.False(await laterScope.VerifyAndConsumeAsync(userId, token!, CancellationToken.None));
    }
}
