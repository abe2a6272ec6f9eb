using System;
using System.Collections.Generic;
using System.Data;
using Encore.Utilities;
using Npgsql;

namespace Encore.DAL
{
    /// <summary>
    /// Opens connections to the library's PostgreSQL database, named by the ConnectionString
    /// setting, and runs parameterized SQL on them.
    /// </summary>
    internal static class Database
    {
        /// <summary>The database that scripts/setup-database.sh makes on this machine.</summary>
        internal const string DefaultConnectionString = "Host=localhost;Username=recalc;Password=recalc;Database=recalculation";

        internal static NpgsqlConnection Open()
        {
            NpgsqlConnection connection = new NpgsqlConnection(Config.GetString("ConnectionString", DefaultConnectionString));
            connection.Open();
            return connection;
        }

        /// <summary>A command on the connection, with its parameters given as name, value pairs.</summary>
        internal static NpgsqlCommand Command(NpgsqlConnection connection, string sql, params object[] parameters)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < parameters.Length; i += 2)
            {
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
            }
            return command;
        }

        internal static int Execute(string sql, params object[] parameters)
        {
            using (NpgsqlConnection connection = Open())
            {
                return Execute(connection, sql, parameters);
            }
        }

        /// <summary>Runs a statement on an open connection, inside its transaction where one is open.</summary>
        internal static int Execute(NpgsqlConnection connection, string sql, params object[] parameters)
        {
            using (NpgsqlCommand command = Command(connection, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        internal static object Scalar(string sql, params object[] parameters)
        {
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = Command(connection, sql, parameters))
            {
                return command.ExecuteScalar();
            }
        }

        internal static List<T> Query<T>(string sql, Func<NpgsqlDataReader, T> map, params object[] parameters)
        {
            List<T> rows = new List<T>();
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = Command(connection, sql, parameters))
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(map(reader));
                }
            }
            return rows;
        }

        /// <summary>Runs work on one connection inside one transaction, committed when work returns.</summary>
        internal static void InTransaction(Action<NpgsqlConnection> work)
        {
            using (NpgsqlConnection connection = Open())
            using (NpgsqlTransaction transaction = connection.BeginTransaction())
            {
                work(connection);
                transaction.Commit();
            }
        }

        /// <summary>The rows that a select returns, in a DataTable that Save can write back.</summary>
        internal static DataTable Fill(string sql, params object[] parameters)
        {
            DataTable table = new DataTable();
            using (NpgsqlConnection connection = Open())
            using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(Command(connection, sql, parameters)))
            {
                adapter.Fill(table);
            }
            return table;
        }

        /// <summary>Saves the rows of a table filled with all the columns of tableName that were changed in memory, matching them by key.</summary>
        internal static void Save(string tableName, DataTable table)
        {
            using (NpgsqlConnection connection = Open())
            using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(Command(connection, "SELECT * FROM " + tableName)))
            using (NpgsqlCommandBuilder builder = new NpgsqlCommandBuilder(adapter))
            {
                builder.ConflictOption = ConflictOption.OverwriteChanges;
                adapter.Update(table);
            }
        }
    }
}
