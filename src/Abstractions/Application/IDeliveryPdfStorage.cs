namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Durable private PDF artifact storage for invoice delivery. The
    /// database stores only <c>RelativePath</c> + <c>Sha256</c>; bytes never enter
    /// public Drive. Implementations live in service layers (e.g. Api.FiscalRecords).
    /// </summary>
    public interface IDeliveryPdfStorage
    {
        /// <summary>
        /// Relative artifact path under tenant scope, e.g.
        /// <c>delivery/v1/{tenant}/{user}/{document}.pdf</c>. User id avoids collisions
        /// when multiple users deliver the same invoice GUID across runs.
        /// </summary>
        string GetRelativePath(string tenantId, string userId, Guid documentId);

        /// <summary>
        /// Writes the generated PDF inside <paramref name="write"/>; the storage layer
        /// handles atomic temp-file commit. Returns artifact SHA-256 (64 lowercase hex).
        /// </summary>
        Task<string> WriteAtomicAsync(
            string relativePath,
            Func<Stream, CancellationToken, Task> write,
            CancellationToken ct);
    }
}
