using System.Data.Common;

namespace TordaTia.Plugin.Database;

/// What the MySQL, SQL Server, SQLite and Oracle drivers share; the drivers import it with <c>using static</c>.
internal static class DriverCommon
{
    /// <summary>Executes <paramref name="sql"/> and reads every row; the tuples bind as named parameters.</summary>
    public static Task<List<T>> QueryAsync<T>(DbConnection connection, string sql, Func<DbDataReader, T> read,
        CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
        => QueryAsync(connection, null, sql, read, cancellationToken, parameters);

    /// <summary>As above; <paramref name="prepare"/> sets what the provider needs on the command first
    /// (Oracle's BindByName).</summary>
    public static async Task<List<T>> QueryAsync<T>(DbConnection connection, Action<DbCommand>? prepare, string sql,
        Func<DbDataReader, T> read, CancellationToken cancellationToken, (string Name, object Value)[] parameters)
    {
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        prepare?.Invoke(command);
        foreach ((string name, object value) in parameters)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
        var rows = new List<T>();
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            rows.Add(read(reader));
        return rows;
    }

    /// <summary>Opens <paramref name="connection"/>; one that fails to open is disposed before the error goes on.</summary>
    public static async Task<DbConnection> OpenedAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            await connection.OpenAsync(cancellationToken);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>Adapts a delegate into <see cref="IDisposable"/> for message unsubscription.</summary>
    public sealed class Unsubscribe(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
