namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Durable-but-temporary artifact storage for accounting exports.
    /// Every export format (Soldipro, Excel, ODS) writes a file under a single
    /// root and references it from the <c>accounting_export</c> ledger. This
    /// interface is the seam needed to inject the ledger writer
    /// into the export workflows without coupling the service layer to a
    /// particular filesystem implementation.
    /// </summary>
    /// <remarks>
    /// Implementations MUST:
    /// <list type="bullet">
    /// <item>Resolve every <c>relativePath</c> through a boundary check that
    /// rejects empty paths, rooted paths, drive-rooted paths, and any traversal
    /// (<c>..</c>) segment. Callers never see the absolute path.</item>
    /// <item>Stream the artifact with constant memory; the round-trip production
    /// usage is Files API → disk → Drive, so buffering full files would leak.</item>
    /// <item>Compute the SHA-256 hex of the written bytes using
    /// <c>HashUtilities.Sha256HexLower</c> (lib online) or an equivalent helper
    /// that lower-cases the digest so the value is comparable to the
    /// <c>accounting_export.artifact_sha256_lower</c> CHECK.</item>
    /// <item>Be restart-safe: the artifact MUST come from a configured durable
    /// volume (e.g. /data), not from process-temp.</item>
    /// </list>
    /// </remarks>
    public interface IExportArtifactStorage
    {
        /// <summary>
        /// Streams <paramref name="write"/>'s output into a temp file under the
        /// configured root and commits it atomically at <paramref name="relativePath"/>.
        /// Returns the <c>artifact_sha256_lower</c> and the byte length. The path
        /// is an opaque, partition-prefixed relative reference (caller decides
        /// the layout, e.g. <c>exports/v1/{tenant}/{user}/{exportId}.{kind}</c>)
        /// — the storage implementation only guarantees defence in depth.
        /// </summary>
        Task<(string Sha256, long SizeBytes)> WriteArtifactAtomicAsync(
            string relativePath,
            Func<Stream, CancellationToken, Task> write,
            CancellationToken ct);

        /// <summary>
        /// Opens a read-only stream against <paramref name="relativePath"/>.
        /// Throws <see cref="FileNotFoundException"/> when the path does not
        /// resolve to a file under the configured root.
        /// </summary>
        Stream OpenReadArtifact(string relativePath);

        /// <summary>
        /// Reports whether a file currently exists at <paramref name="relativePath"/>
        /// (after boundary check). Useful for callers that want to short-circuit
        /// uploads of artifacts that already live on disk.
        /// </summary>
        bool ArtifactExists(string relativePath);

        /// <summary>
        /// Best-effort cleanup helper for callers that want to drop a temporary
        /// export file once the Drive upload completes. Callers are responsible
        /// for ignoring missing-file outcomes.
        /// </summary>
        Task DeleteArtifactPrefixAsync(string relativePath, CancellationToken ct);
    }
}
