namespace PririVel.Infrastructure.Persistence;

using System.Data;
using PririVel.Abstractions.Persistence;
using Npgsql;

/// <summary>
/// Provides per-request unit of work over one Npgsql connection and optional transaction.
/// </summary>
public sealed class NpgsqlUnitOfWork : IUnitOfWork
{
    private readonly NpgsqlDataSource _dataSource;
    private IDbConnection? _connection;
    private bool _disposed;

    /// <summary>Gets the lazily opened database connection.</summary>
    public IDbConnection Connection => _connection ??= _dataSource.OpenConnection();

    /// <summary>Gets the active transaction, when one has begun.</summary>
    public IDbTransaction? Transaction { get; private set; }

    /// <summary>Initializes a transient unit of work.</summary>
    /// <param name="dataSource">Pooled Npgsql data source.</param>
    public NpgsqlUnitOfWork(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    /// <summary>Begins a synchronous transaction when absent.</summary>
    public void Begin()
    {
        ThrowIfDisposed();

        // Calling Begin twice is harmless: the open transaction is kept, so nesting never creates
        // a second one.
        if (Transaction is null)
        {
            Transaction = Connection.BeginTransaction();
        }
    }

    /// <summary>Begins an asynchronous transaction when absent.</summary>
    /// <param name="ct">Cancellation token.</param>
    public async Task BeginAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();

        if (Transaction is not null)
        {
            return;
        }

        // The async begin needs the Npgsql type; any other connection type throws here instead of
        // falling back to the synchronous path.
        if (Connection is not NpgsqlConnection connection)
        {
            throw new InvalidOperationException("Connection is not NpgsqlConnection.");
        }

        Transaction = await connection.BeginTransactionAsync(ct);
    }

    /// <summary>Commits the active transaction.</summary>
    public void Commit()
    {
        ThrowIfDisposed();
        // Commit with no transaction open does nothing, and the property is cleared so a later
        // Begin starts fresh.
        Transaction?.Commit();
        Transaction?.Dispose();
        Transaction = null;
    }

    /// <summary>Commits the active transaction.</summary>
    /// <param name="ct">Cancellation token.</param>
    public async Task CommitAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();

        // A transaction that is not an NpgsqlTransaction falls through to the synchronous Commit.
        if (Transaction is NpgsqlTransaction transaction)
        {
            await transaction.CommitAsync(ct);
            await transaction.DisposeAsync();
            Transaction = null;
            return;
        }

        Commit();
    }

    /// <summary>Rolls back the active transaction.</summary>
    public void Rollback()
    {
        ThrowIfDisposed();
        // Rollback with no transaction open does nothing, so it can run on any error path.
        Transaction?.Rollback();
        Transaction?.Dispose();
        Transaction = null;
    }

    /// <summary>Rolls back the active transaction.</summary>
    /// <param name="ct">Cancellation token.</param>
    public async Task RollbackAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();

        if (Transaction is NpgsqlTransaction transaction)
        {
            await transaction.RollbackAsync(ct);
            await transaction.DisposeAsync();
            Transaction = null;
            return;
        }

        Rollback();
    }

    /// <summary>Disposes transaction and connection synchronously.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The transaction is disposed before the connection it runs on; the pooled connection then
        // goes back to the data source.
        Transaction?.Dispose();
        _connection?.Dispose();
        _disposed = true;
    }

    /// <summary>Disposes transaction and connection asynchronously when supported.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Async and sync disposal follow the same order as Dispose, transaction first and
        // connection second.
        if (Transaction is NpgsqlTransaction transaction)
        {
            await transaction.DisposeAsync();
        }
        else
        {
            Transaction?.Dispose();
        }

        if (_connection is NpgsqlConnection connection)
        {
            await connection.DisposeAsync();
        }
        else
        {
            _connection?.Dispose();
        }

        _disposed = true;
    }

    /// <summary>
    /// Guards every operation after disposal, but Connection and Transaction are not guarded.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NpgsqlUnitOfWork));
        }
    }
}
