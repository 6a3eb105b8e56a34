// Stand-in for the outside embedded database engine whose provider Perf10 uses; it is not that engine.
// It runs CREATE DATABASE, DROP DATABASE, CLOSE and COMMIT itself and hands every other statement to
// SQLite through Mono.Data.Sqlite. A database NAME is the file NAME.db in the working directory.
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;

namespace Raima.Rdm
{
    public enum RdmType
    {
        Integer
    }

    public class RdmParameter
    {
        internal readonly String Name;

        internal RdmParameter(String name)
        {
            Name = name;
        }

        public Object Value { get; set; }
    }

    public class RdmParameterCollection : List<RdmParameter>
    {
        // SQLite binds each value as it is, so the type needs no behaviour.
        public RdmParameter Add(String name, RdmType type)
        {
            RdmParameter parameter = new RdmParameter(name);
            Add(parameter);
            return parameter;
        }
    }

    public class RdmTransaction
    {
        readonly RdmConnection conn;

        internal RdmTransaction(RdmConnection conn)
        {
            this.conn = conn;
        }

        public void Commit()
        {
            conn.Commit();
        }
    }

    public class RdmCommand
    {
        readonly RdmConnection conn;

        internal RdmCommand(RdmConnection conn)
        {
            this.conn = conn;
        }

        public String CommandText { get; set; }

        public RdmParameterCollection Parameters { get; } = new RdmParameterCollection();

        public int ExecuteNonQuery()
        {
            return (int)conn.Execute(CommandText, Parameters, false);
        }

        public Object ExecuteScalar()
        {
            return conn.Execute(CommandText, Parameters, true);
        }
    }

    public class RdmConnection
    {
        readonly String database;
        readonly bool autocommit = true;
        SqliteConnection db;
        bool inTransaction = false;

        public RdmConnection(String connectionString)
        {
            foreach (String pair in connectionString.Split(';'))
            {
                String[] keyValue = pair.Split(new char[] { '=' }, 2);
                String key = keyValue[0].Trim().ToLowerInvariant();
                if (key == "database")
                    database = keyValue[1].Trim();
                else if (key == "autocommit")
                    autocommit = keyValue[1].Trim().ToLowerInvariant() != "off";
            }
        }

        static String FileOf(String name)
        {
            return Path.GetFullPath(name + ".db");
        }

        public void Open()
        {
            // Without a database the session has no current database until one is created or changed to.
            if (database != null)
                ChangeDatabase(database);
        }

        public void Close()
        {
            if (db != null)
                db.Dispose();
            db = null;
            inTransaction = false;
        }

        public void ChangeDatabase(String name)
        {
            if (!File.Exists(FileOf(name)))
                throw new InvalidOperationException("Database " + name + " does not exist");
            Close();
            // WAL lets the reader and the updater work side by side on their own connections.
            db = new SqliteConnection("Data Source=" + FileOf(name) + ";Journal Mode=WAL");
            db.Open();
        }

        public RdmCommand CreateCommand()
        {
            return new RdmCommand(this);
        }

        public RdmTransaction BeginTransaction()
        {
            Run("BEGIN", new RdmParameter[0], false);
            inTransaction = true;
            return new RdmTransaction(this);
        }

        internal void Commit()
        {
            Run("COMMIT", new RdmParameter[0], false);
            inTransaction = false;
        }

        internal Object Execute(String sql, IEnumerable<RdmParameter> parameters, bool scalar)
        {
            String[] words = sql.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            String verb = words[0].ToUpperInvariant();
            bool onDatabase = words.Length == 3 && words[1].ToUpperInvariant() == "DATABASE";
            if (verb == "CREATE" && onDatabase)
            {
                if (File.Exists(FileOf(words[2])))
                    throw new InvalidOperationException("Database " + words[2] + " already exists");
                File.Create(FileOf(words[2])).Dispose();
                ChangeDatabase(words[2]);
            }
            else if (verb == "DROP" && onDatabase)
            {
                if (!File.Exists(FileOf(words[2])))
                    throw new InvalidOperationException("Database " + words[2] + " does not exist");
                foreach (String suffix in new String[] { "", "-wal", "-shm" })
                    File.Delete(FileOf(words[2]) + suffix);
            }
            else if (verb == "CLOSE" && words.Length == 2)
                Close();
            else if (verb == "COMMIT" && words.Length == 1)
                Commit();
            else
            {
                // With autocommit off a change made outside BeginTransaction opens a transaction
                // that the COMMIT statement ends.
                if (!scalar && !autocommit && !inTransaction)
                    BeginTransaction();
                return Run(sql, parameters, scalar);
            }
            return 0;
        }

        Object Run(String sql, IEnumerable<RdmParameter> parameters, bool scalar)
        {
            using (SqliteCommand cmd = new SqliteCommand(sql, db))
            {
                foreach (RdmParameter parameter in parameters)
                    cmd.Parameters.Add(new SqliteParameter(":" + parameter.Name, parameter.Value));
                return scalar ? cmd.ExecuteScalar() : cmd.ExecuteNonQuery();
            }
        }
    }
}
