/*
 * Groups a database connection with its transaction, offering sync and async begin, commit and
 * rollback, and disposal.
 */
using System.Data;

namespace PririVel.Abstractions.Persistence;

public interface IUnitOfWork : IDisposable, IAsyncDisposable
{
    IDbConnection Connection { get; }
    IDbTransaction Transaction { get; }

    void Begin();
    Task BeginAsync(CancellationToken ct = default);
    void Commit();
    Task CommitAsync(CancellationToken ct = default);
    void Rollback();
    Task RollbackAsync(CancellationToken ct = default);
}
