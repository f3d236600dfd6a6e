/*
 * Static helpers run one SQL string through Dapper on a MySQL connection from GetConnection,
 * returning the affected-row count, the mapped rows, or a single long scalar; the optional conn
 * argument replaces the configured connection string.
 */
using Dapper;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace PriroRo.IndexClean.Infrastructure
{
    /// <summary>
    /// Each call opens its own connection and disposes it when the query finishes.
    /// </summary>
    public class RepositoryHelper
    {
        /// <summary>
        /// The connection is returned unopened, and Dapper opens it for the call.
        /// </summary>
        public static IDbConnection GetConnection(string conn = null)
        {
            string conn_str = @"Data Source=mysql;port=3306;Database=priroro2v5;user id=user;password=<password>;Pooling=true;Max Pool Size=32767;Min Pool Size=0;protocol=sockets;Charset=utf8;SslMode=none;Allow User Variables=true;";
            // Precedence is the explicit argument, then configuration, then the built-in default
            // string.
            return new MySqlConnection(conn ?? ConfigHelper.ConnectionStrings ?? conn_str);
        }

        public static async Task<int> ExecuteAsync(string sql, string conn = null)
        {
            using (IDbConnection connection = GetConnection(conn))
            {
                return await connection.ExecuteAsync(sql);
            }
        }
        public static async Task<IEnumerable<T>> QueryAsync<T>(string sql, string conn = null)
        {
            using (IDbConnection connection = GetConnection(conn))
            {
                // Dapper buffers rows by default, so every row is read before the using block
                // disposes the connection.
                return await connection.QueryAsync<T>(sql);
            }
        }

        public static async Task<long> CountAsync(string sql, string conn = null)
        {
            using (IDbConnection connection = GetConnection(conn))
            {
                // Only the first column of the first row is read and converted to long, as with
                // the count(1) queries.
                return await connection.ExecuteScalarAsync<long>(sql);
            }
        }
    }
}
