/*
 * Synchronously maps a description, with optional origin and movement type, to an operation-type
 * string.
 */
namespace PririVel.Abstractions.Application
{
    public interface IBankStatementOperationTypeResolver
    {
        string ResolveOperationType(string? description, string? origin = null, string? movType = null);
    }
}
