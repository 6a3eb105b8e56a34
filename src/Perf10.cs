/*
 * Builds a database holding one table of 50000 rows, then measures concurrent throughput by
 * running three threads at once: one adds 1 to int_col in blocks of 1000 rows per transaction, one
 * keeps summing int_col, and one prints running totals about every second. The threads share the
 * volatile shutdown flag and the two counters. Main sets the flag when Enter is pressed, waits for
 * all threads to finish, and then closes the connection used for setup.
 */
using Microsoft.VisualBasic;
using System;
using System.Linq;
using Raima.Rdm;
using System.Threading;

namespace Perf10_VB_ADO
{
    static class Perf10
    {
        public const int NumRows = 50000;

        const int transactionSize = 1000;

        /// <summary>
        /// The only stop signal for all three worker loops; it is set only by Main.
        /// </summary>
        static volatile bool shutdown = false;
        static long rowsUpdated = 0;
        static long queriesExecuted = 0;

        /// <summary>
        /// Any exception is swallowed, so a first run with no existing database goes on normally.
        /// </summary>
        public static void DropDatabase(RdmConnection conn, String name)
        {
            RdmCommand cmd = conn.CreateCommand();
            try
            {
                cmd.CommandText = "DROP DATABASE " + name;
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                //doesn't matter if we fail because the database doesn't actually exist
            }
        }

        /// <summary>
        /// Sends CREATE DATABASE, then each DDL statement in order on the same command, then COMMIT
        /// and CLOSE.
        /// </summary>
        public static void CreateThisDatabase(RdmConnection conn, String name, String[] cmds)
        {
            RdmCommand cmd = conn.CreateCommand();
            cmd.CommandText = "CREATE DATABASE " + name;
            cmd.ExecuteNonQuery();

            foreach (String cur in cmds)
            {
                cmd.CommandText = cur;
                cmd.ExecuteNonQuery();
            }

            cmd.CommandText = "COMMIT";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "CLOSE " + name;
            cmd.ExecuteNonQuery();
        }

        public static void CreateDatabases(RdmConnection conn)
        {
            DropDatabase(conn, "Perf10");

            CreateThisDatabase(conn, "Perf10",
                new String[] { "CREATE TABLE Simple (id INTEGER PRIMARY KEY, int_col INTEGER)" });
        }

        /// <summary>
        /// All rows go in as one transaction: ids 0 through 49999, each with int_col 0.
        /// </summary>
        public static void AddRows(RdmConnection conn)
        {
            RdmCommand cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO Simple VALUES (:id, 0)";
            RdmParameter id = cmd.Parameters.Add("id", RdmType.Integer);

            //make a transaction to add these
            RdmTransaction trans = conn.BeginTransaction();
            for (int i = 0; i < NumRows; i++)
            {
                id.Value = i;
                cmd.ExecuteNonQuery();
            }
            trans.Commit();
        }

        /// <summary>
        /// ChangeDatabase must follow CreateDatabases, because AddRows uses the unqualified table
        /// Simple.
        /// </summary>
        public static void Initialize(RdmConnection conn)
        {
            conn.Open();

            CreateDatabases(conn);

            conn.ChangeDatabase("Perf10");

            AddRows(conn);

            Console.WriteLine("Initializing with DIRECT-LINK configuration");
            Console.WriteLine("\tOne, simple row type");
            Console.WriteLine("\tOn disk");
            Console.WriteLine("\tOpened exclusively");
            Console.WriteLine();
            Console.WriteLine("\t\t\tHit <Enter> to exit the example");
        }

        public static void UpdateRowsThread()
        {
            RdmConnection conn = new RdmConnection("host=local;database=Perf10;openmode=s;tfstype=tfst;autocommit=off");
            conn.Open();
            RdmCommand cmd = conn.CreateCommand();
            // The literal 1000 in this range must match transactionSize, or rowsUpdated will no
            // longer count the rows each transaction touches.
            cmd.CommandText = "UPDATE Simple SET int_col = int_col + 1 WHERE id >= :minid AND id < :minid + 1000";
            RdmParameter minid = cmd.Parameters.Add("minid", RdmType.Integer);

            Console.WriteLine("Updating rows in transactions of size {0}", transactionSize);
            Console.WriteLine();

            // The start id i takes the values 0, 1000, …, 49000, then wraps to 0 once it reaches
            // NumRows, so every pass covers the whole table.
            for (int i = 0; !shutdown; )
            {
                if (i >= NumRows)
                    i = 0;

                RdmTransaction trans=conn.BeginTransaction();
                minid.Value = i;
                cmd.ExecuteNonQuery();
                trans.Commit();
                // Adds one block per committed transaction, so after 30 commits it is 30000.
                rowsUpdated = rowsUpdated + transactionSize;
                i+=transactionSize;
            }

            Console.WriteLine("Ending updated");
            conn.Close();
        }


        public static void ReaderThread()
        {
            RdmConnection conn = new RdmConnection("host=local;database=Perf10;openmode=s;tfstype=tfst;autocommit=off;readonlytransactions=on");
            conn.Open();
            RdmCommand cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT SUM(int_col) FROM Simple";

            Console.WriteLine("Reading the contents of the table");

            while (!shutdown)
            {
                // The sum is thrown away; only the number of completed queries counts.
                cmd.ExecuteScalar();
                queriesExecuted = queriesExecuted + 1;
            }

            Console.WriteLine("Ending reading");
            conn.Close();
        }

        public static void ReporterThread()
        {
            int i;

            for (i = 1; ; i++)
            {
                // Sleeps 1000 ms, so i is roughly the elapsed seconds. For example, 250000 rows at
                // i=5 prints 50000/sec.
                Thread.Sleep(transactionSize);
                // The flag is checked after the sleep, so this thread may take up to a second to
                // finish after Enter is pressed.
                if (shutdown)
                    break;

                Console.WriteLine("Updated {0} rows ({1:F0}/sec) and executed {2} queries ({3:F2}/sec) in {4} secs",
                    rowsUpdated,
                    (double)rowsUpdated / i,
                    queriesExecuted,
                    (double)queriesExecuted / i,
                    i);
            }
        }

        [STAThread]
        public static void Main()
        {
            Console.WriteLine("Perf10 Example");
            Console.WriteLine();

            RdmConnection conn = new RdmConnection("host=local;openmode=s;tfstype=tfst;autocommit=off");

            Initialize(conn);

            Console.WriteLine();

            Thread updater = new Thread(UpdateRowsThread);
            Thread reader = new Thread(ReaderThread);
            Thread reporter = new Thread(ReporterThread);
            updater.Start();
            reader.Start();
            reporter.Start();

            Console.ReadLine();
            shutdown = true;

            // All three joins finish before the setup connection opened in Initialize is closed.
            updater.Join();
            reader.Join();
            reporter.Join();

            Console.WriteLine();
            conn.Close();

            Console.WriteLine();
            Console.WriteLine("Hit <Enter> to continue");
            Console.ReadLine();
        }
    }
}
