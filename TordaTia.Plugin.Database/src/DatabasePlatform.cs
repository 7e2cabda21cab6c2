/*
 * Enumerates the database engines the plugin tells apart, plus an Iso member.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace TordaTia.Plugin.Database;

internal enum DatabasePlatform
{
    Iso,
    PostgreSql,
    SqlServer,
    MySql,
    MariaDb,
    Oracle,
    Sqlite
}
