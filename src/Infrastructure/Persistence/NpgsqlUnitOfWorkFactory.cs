namespace PririVel.Infrastructure.Persistence;

using PririVel.Abstractions.Persistence;
using Npgsql;

/// <summary>
/// Creates Npgsql units of work over one shared data source.
/// </summary>
public sealed class NpgsqlUnitOfWorkFactory : IUnitOfWorkFactory
{
    /// <summary>
    /// Shared across every unit of work this factory creates, so they all draw from one connection
    /// pool.
    /// </summary>
    private readonly NpgsqlDataSource _dataSource;

    /// <summary>Initializes a factory.</summary>
    /// <param name="dataSource">Pooled Npgsql data source.</param>
    public NpgsqlUnitOfWorkFactory(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    /// <summary>Creates a transient unit of work.</summary>
    public IUnitOfWork Create()
    {
        // Each call returns a fresh unit of work with no connection opened; the caller owns and
        // disposes it.
        return new NpgsqlUnitOfWork(_dataSource);
    }
}
