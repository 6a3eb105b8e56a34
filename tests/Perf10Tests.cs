/*
 * Each test starts Perf10.exe under mono as a child process in its own new folder, answers its
 * prompts on standard input and checks what it printed against the report pattern. Run is the
 * shared driver: a background task reads each printed line and presses Enter at the right moments,
 * while the calling thread waits under time limits and then checks the exit code. The last test
 * also opens the Perf10.db file that the run leaves in that folder and compares the Simple table
 * with the final report.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Perf10.Tests
{
    public class Perf10Tests
    {
        /// <summary>
        /// Groups are 1 rows updated, 2 the update rate as a whole number, 3 queries executed, 4
        /// the query rate with decimals and 5 elapsed seconds; Multiline lets ^ and $ match at each
        /// printed line.
        /// </summary>
        static readonly Regex report = new Regex(
            @"^Updated (\d+) rows \((\d+)/sec\) and executed (\d+) queries \(([\d.]+)/sec\) in (\d+) secs$",
            RegexOptions.Multiline);

        static String NewFolder()
        {
            // A new GUID folder per call keeps the database file of one test away from the others,
            // since the program works in its working directory.
            String folder = Path.Combine(AppContext.BaseDirectory, "runs", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Starts Perf10.exe with mono in folder, presses Enter once three reports are out and again
        /// at "Hit &lt;Enter&gt; to continue", and returns all it printed after checking that it
        /// ended with exit code 0.
        /// </summary>
        static String Run(String folder)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "Perf10.exe"));
            info.WorkingDirectory = folder;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                StringBuilder output = new StringBuilder();
                // Output is read on its own task so the deadlines below still hold if the program
                // stops writing; Enter goes out from this loop as soon as a third-second report or
                // the prompt is seen.
                Task reading = Task.Run(() =>
                {
                    String line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        output.AppendLine(line);
                        if (line.EndsWith(" in 3 secs") || line == "Hit <Enter> to continue")
                            process.StandardInput.WriteLine();
                    }
                });
                // The reader gets 60 seconds to reach end of output, then the process 10 more to
                // exit; on either timeout the process is killed and the test fails showing what
                // was printed so far.
                if (!reading.Wait(60000) || !process.WaitForExit(10000))
                {
                    process.Kill();
                    Assert.Fail("Perf10 did not end:\n" + output);
                }
                Assert.True(process.ExitCode == 0, output.ToString());
                return output.ToString();
            }
        }

        [Fact]
        public void RunReportsEachSecondAndEndsAtTheSecondEnter()
        {
            String output = Run(NewFolder());

            Assert.Contains("Perf10 Example", output);
            Assert.Contains("Initializing with DIRECT-LINK configuration", output);
            MatchCollection reports = report.Matches(output);
            Assert.NotEmpty(reports);
            foreach (Match m in reports)
            {
                long rows = long.Parse(m.Groups[1].Value);
                long queries = long.Parse(m.Groups[3].Value);
                int secs = int.Parse(m.Groups[5].Value);
                // Example: 3000 rows and 250 queries in 3 secs must print 1000/sec and 83.33/sec;
                // InvariantCulture keeps the decimal point a dot, as the pattern needs.
                Assert.True(rows > 0 && rows % 1000 == 0, m.Value);
                Assert.Equal(((double)rows / secs).ToString("F0", CultureInfo.InvariantCulture), m.Groups[2].Value);
                Assert.Equal(((double)queries / secs).ToString("F2", CultureInfo.InvariantCulture), m.Groups[4].Value);
            }
            Assert.Contains("Ending updated", output);
            Assert.Contains("Ending reading", output);
        }

        [Fact]
        public void SecondRunDropsTheDatabaseThatTheFirstLeft()
        {
            String folder = NewFolder();
            Run(folder);

            // The second run finds the database file left by the first in the same folder and
            // passes only if it still prints a report.
            Assert.Matches(report, Run(folder));
        }

        [Fact]
        public void DatabaseHoldsEveryRowAndTheUpdaterCycledThroughThemAll()
        {
            String folder = NewFolder();
            Match last = report.Matches(Run(folder)).Last();

            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(folder, "Perf10.db")))
            {
                conn.Open();
                SqliteCommand cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*), MIN(id), MAX(id), MIN(int_col), MAX(int_col), SUM(int_col) FROM Simple";
                using (SqliteDataReader row = cmd.ExecuteReader())
                {
                    row.Read();
                    // Ids must run from 0 to 49999, every int_col must be at least 1 with all
                    // values within one of each other, and their sum must be whole thousands and
                    // no less than the rows in the last report.
                    Assert.Equal(50000, row.GetInt64(0));
                    Assert.Equal(0, row.GetInt64(1));
                    Assert.Equal(49999, row.GetInt64(2));
                    Assert.True(row.GetInt64(3) >= 1 && row.GetInt64(4) - row.GetInt64(3) <= 1);
                    Assert.Equal(0, row.GetInt64(5) % 1000);
                    Assert.True(row.GetInt64(5) >= long.Parse(last.Groups[1].Value));
                }
            }
        }
    }
}
