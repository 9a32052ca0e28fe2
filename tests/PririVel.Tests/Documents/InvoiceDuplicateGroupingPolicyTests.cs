/*
 * Checks how InvoiceDuplicateGroupingPolicy groups duplicate candidates. Candidates with the same
 * content hash are grouped first. The rest are compared on normalized invoice number and ATCUD,
 * or, when these are absent, on supplier, issue day and total. Each group also reports whether
 * some or all of its invoices already have a bank allocation.
 */
using PririVel.Application.Invoices;
using PririVel.Domain.Invoices;

namespace PririVel.Tests.Documents;

public class InvoiceDuplicateGroupingPolicyTests
{
    /// <summary>
    /// Builds a candidate whose NIF, number and ATCUD keys come from the policy's own
    /// NormalizeAlphaNumericKey. The int becomes both a Guid and a Drive file id f1, f2 and so on.
    /// Only id 1 has an active bank allocation.
    /// </summary>
    private static InvoiceDuplicateCandidate Candidate(
        int id, string? hash = null, decimal? total = 10m, string? nif = "501234567",
        string? number = null, string? atcud = null, DateTime? issued = null) => new()
    {
        Id = new Guid(id, 0, 0, new byte[8]),
        DriveFileId = $"f{id}",
        Source = InvoiceFileSource.upload,
        OriginalFileName = $"f{id}.pdf",
        Currency = "EUR",
        ContentSha256 = hash,
        TotalAmount = total,
        IssueDate = issued,
        SupplierNif = nif,
        SupplierNifKey = InvoiceDuplicateGroupingPolicy.NormalizeAlphaNumericKey(nif),
        InvoiceNumber = number,
        InvoiceNumberKey = InvoiceDuplicateGroupingPolicy.NormalizeAlphaNumericKey(number),
        Atcud = atcud,
        AtcudKey = InvoiceDuplicateGroupingPolicy.NormalizeAlphaNumericKey(atcud),
        HasActiveEFaturaMatch = false,
        HasActiveBankAllocation = id == 1,
    };

    [Fact]
    public void SameContentGroupsFirstAndLeavesTheRestToSemanticMatching()
    {
        // Candidates 1 and 2 share a hash and form the ContentHash group, which is only partly
        // reconciled because just 1 has an allocation. Candidates 3 and 4 have no hash, and FT 1
        // and ft-1 match once normalized, forming the Semantic group.
        var groups = InvoiceDuplicateGroupingPolicy.BuildGroups(
        [
            Candidate(1, hash: "abc"),
            Candidate(2, hash: "abc"),
            Candidate(3, number: "FT 1"),
            Candidate(4, number: "ft-1"),
        ]);

        Assert.Equal(2, groups.Count);
        Assert.Equal(InvoiceDuplicateMatchType.ContentHash, groups[0].MatchType);
        Assert.True(groups[0].HasReconciledInvoice);
        Assert.False(groups[0].AllInvoicesReconciled);
        Assert.Equal(InvoiceDuplicateMatchType.Semantic, groups[1].MatchType);
        Assert.Equal(["f3", "f4"], groups[1].Candidates.Select(c => c.DriveFileId).Order());
    }

    /// <summary>
    /// Different numbers with no ATCUD keep two same-day candidates apart, as do different ATCUDs
    /// with no numbers. In the middle row the ATCUDs match despite case and zero padding, and the
    /// pair is grouped even though the numbers differ.
    /// </summary>
    [Theory]
    [InlineData("FT 1", null, "FT 2", null, 0)]
    [InlineData("FT 1", "ABCD-007", "FT 2", "abcd-7", 1)]
    [InlineData(null, "ABCD-1", null, "ABCD-2", 0)]
    public void DifferentNumbersOrAtcudsProveDifferentDocuments(string? n1, string? a1, string? n2, string? a2, int expectedGroups)
    {
        var day = new DateTime(2024, 3, 5);
        var groups = InvoiceDuplicateGroupingPolicy.BuildGroups(
        [
            Candidate(1, number: n1, atcud: a1, issued: day),
            Candidate(2, number: n2, atcud: a2, issued: day),
        ]);

        Assert.Equal(expectedGroups, groups.Count);
    }

    [Fact]
    public void DatedCandidatesGroupOnlyWithinOneDayAndOneAmount()
    {
        // All four share a NIF and have no number, so day and amount decide. Candidate 1 is on
        // another day and 4 has another amount, while 10.004 still counts as the same amount as
        // 10, so candidate 3 joins candidate 2.
        var groups = InvoiceDuplicateGroupingPolicy.BuildGroups(
        [
            Candidate(1, issued: new DateTime(2024, 3, 5)),
            Candidate(2, issued: new DateTime(2024, 3, 6)),
            Candidate(3, total: 10.004m, issued: new DateTime(2024, 3, 6)),
            Candidate(4, total: 11m, issued: new DateTime(2024, 3, 6)),
        ]);

        var group = Assert.Single(groups);
        Assert.Equal(["f2", "f3"], group.Candidates.Select(c => c.DriveFileId).Order());
    }
}
