using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace _valmeTia.MonitoringModulu.Storage
{
    /// <summary>
    /// One connection to a project's monitoring.db. Positional parameters are named @p0, @p1...
    /// Times are stored as round-trip UTC text, so values are read back as the provider gives them.
    /// </summary>
    internal sealed class MonitoringDatabase : IDisposable
    {
        private readonly SQLiteConnection connection;
        private SQLiteTransaction transaction;

        internal MonitoringDatabase(string path, bool readOnly)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Veritabanı yolu gerekli.");
            var builder = new SQLiteConnectionStringBuilder { DataSource = path, FailIfMissing = readOnly, ReadOnly = readOnly };
            connection = new SQLiteConnection(builder.ToString());
            connection.Open();
        }

        internal int SchemaVersion
        {
            get { return Convert.ToInt32(Scalar("PRAGMA user_version")); }
            set { Execute("PRAGMA user_version=" + value.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        }

        internal DataTable Query(string sql, params object[] values)
        {
            using (SQLiteCommand command = Command(sql, values))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                var table = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string name = reader.GetName(i);
                    while (table.Columns.Contains(name)) name += "_";
                    table.Columns.Add(name, typeof(object));
                }
                var row = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(row);
                    table.Rows.Add(row);
                }
                return table;
            }
        }

        internal object Scalar(string sql, params object[] values)
        {
            using (SQLiteCommand command = Command(sql, values)) return command.ExecuteScalar();
        }

        internal int Execute(string sql, params object[] values)
        {
            using (SQLiteCommand command = Command(sql, values)) return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs the action in one transaction. A nested call joins the outer transaction.
        /// </summary>
        internal void Atomic(Action action)
        {
            if (transaction != null) { action(); return; }
            transaction = connection.BeginTransaction();
            try
            {
                action();
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
            finally
            {
                transaction.Dispose();
                transaction = null;
            }
        }

        /// <summary>
        /// A command with named parameters, in the current transaction. The caller disposes it.
        /// </summary>
        internal SQLiteCommand Prepare(string sql)
        {
            return new SQLiteCommand(sql, connection, transaction);
        }

        /// <summary>
        /// Writes a consistent copy of the database; an existing file is replaced only after the
        /// copy is complete.
        /// </summary>
        internal void Backup(string destination)
        {
            string full = Path.GetFullPath(destination);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            string temporary = full + ".tmp";
            if (File.Exists(temporary)) File.Delete(temporary);
            Execute("VACUUM INTO @p0", temporary);
            if (File.Exists(full)) File.Delete(full);
            File.Move(temporary, full);
        }

        private SQLiteCommand Command(string sql, object[] values)
        {
            SQLiteCommand command = Prepare(sql);
            for (int i = 0; values != null && i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
