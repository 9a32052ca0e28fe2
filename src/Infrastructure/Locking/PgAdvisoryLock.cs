/*
 * Postgres transaction-scoped advisory locks, with 64-bit keys derived from strings.
 */
using System.Data;
using Dapper;

namespace PririVel.Infrastructure.Locking;

public static class PgAdvisoryLock
{
    /// <summary>
    /// Waits until the lock is granted and holds it until tx commits or rolls back. With a null tx
    /// the lock ends together with the statement's own implicit transaction.
    /// </summary>
    public static Task AcquireXactAsync(
        IDbConnection conn,
        long lockKey,
        IDbTransaction? tx,
        CancellationToken ct)
    {
        return conn.ExecuteAsync(
            new CommandDefinition(
                "select pg_advisory_xact_lock(@k);",
                new { k = lockKey },
                tx,
                cancellationToken: ct));
    }

    /// <summary>
    /// 64-bit FNV-1a over UTF-16 code units, so the same string gives the same key in every
    /// process.
    /// </summary>
    public static long StableKey64(string input)
    {
        ulong hash = 14695981039346656037UL;
        foreach (var ch in input)
        {
            hash ^= ch;
            hash *= 1099511628211UL;
        }

        return unchecked((long)hash);
    }
}
