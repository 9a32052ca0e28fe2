using System.Threading.Tasks;

namespace PririVel.Abstractions.Application
{
    public interface ILocalFileStorageService
    {
        /// <summary>
        /// Guarda un archivo físicamente y devuelve el nombre guardado, su URL pública, la ruta
        /// completa y la ruta relativa.
        /// </summary>
        Task<(string storedFileName, string publicUrl, string fullPath, string relativePath)> SaveAsync(
            string tenantId,
            string userId,
            string originalFileName,
            Stream content,
            CancellationToken ct = default);

        /// <summary>
        /// Obtiene un archivo físico del almacenamiento para enviarlo al cliente.
        /// </summary>
        bool TryOpen(
            string tenantId,
            string userId,
            string fileName,
            out string fullPath,
            out string contentType);
        /// <summary>
        /// Resolves a relative path, as returned by SaveAsync, to a full path. Check the result
        /// before using fullPath.
        /// </summary>
        bool TryResolve(string relativePath, out string fullPath);
        /// <summary>
        /// Takes the same relative path; the bool reports the outcome.
        /// </summary>
        Task<bool> DeleteAsync(string relativePath, CancellationToken ct = default);
    }
}
