/*
 * Copies the test output folder to a temporary folder, points the copied config at newhubs_test
 * and runs LuceneBuild.exe under mono. Each test seeds the region and listing tables, runs the
 * program until its output closes, then reads the per-state Lucene indexes and the sync-state file
 * it left. The constructor clears both tables and inserts the regions before every test, and
 * Dispose deletes the copied folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lucene.Net.Index;
using Lucene.Net.Search;
using MySql.Data.MySqlClient;
using Xunit;

namespace LuceneBuild.Tests
{
    // Runs the built LuceneBuild.exe as a user does, from a copy of its folder, on the database newhubs_test.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test instance, so the runs never share an index or a config.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "lucenebuild-" + Guid.NewGuid().ToString("N"));
        readonly string config;
        readonly string connectionString;

        public JobTests()
        {
            System.IO.Directory.CreateDirectory(dir);
            foreach (var file in System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            config = Path.Combine(dir, "LuceneBuild.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("database=newhubs;", "database=newhubs_test;"));
            // Reads the connection string from the first add element of the edited config, so the
            // tests seed the same database that the program reads.
            connectionString = XDocument.Load(config).Descendants("add").First().Attribute("connectionString").Value;
            // NY gets region id 1 and CA id 2; AddListings depends on these ids.
            Sql("delete from listing; delete from region; insert into region (id, name, abbreviated) values (1, 'New York', 'NY'), (2, 'California', 'CA')");
        }

        public void Dispose()
        {
            System.IO.Directory.Delete(dir, true);
        }

        // Listings first..last: odd ids in NY, even ids in CA.
        void AddListings(int first, int last)
        {
            // Reads from the seq_first_to_last sequence table, one row for each id; 2 - seq % 2
            // gives 1 for odd ids and 2 for even ones, e.g. 3 gives 1 (NY) and 4 gives 2 (CA).
            Sql("insert into listing (id, active, region_state_id, mls_id, address, price) select seq, 1, 2 - seq % 2, concat('MLS', seq), 'Main St', '100000' from seq_" + first + "_to_" + last);
        }

        void Sql(string sql)
        {
            using (var conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                new MySqlCommand(sql, conn).ExecuteNonQuery();
            }
        }

        // Runs the exe with no input until it and every process it relaunched have ended.
        string Run(Action<string> onLine = null)
        {
            var start = new ProcessStartInfo("mono", Path.Combine(dir, "LuceneBuild.exe")) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // MONO_IOMAP=all lets mono match file paths whatever their case and separators.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            var output = new StringBuilder();
            try
            {
                var process = Process.Start(start);
                // Closing standard input means any read from the console gets end of input instead
                // of blocking.
                process.StandardInput.Close();
                var reading = Task.Run(() =>
                {
                    string line;
                    // ReadLine gives null only when every process that writes to the pipe has
                    // closed it; onLine runs on this thread as each line arrives.
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        output.AppendLine(line);
                        onLine?.Invoke(line);
                    }
                });
                // Allows 60 seconds and puts the output read so far in the failure message.
                Assert.True(reading.Wait(60000), "LuceneBuild did not end: " + output);
            }
            finally
            {
                // Runs even after a timeout and kills every process whose command line contains
                // this folder.
                Process.Start("pkill", "-f " + dir).WaitForExit();
            }
            return output.ToString();
        }

        int[] Ids(string state)
        {
            // Gets every document in index_active_full/<state>_active, up to 10000, and returns
            // the ids in ascending order.
            using (var reader = DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(Path.Combine(dir, "index_active_full", state + "_active"))))
            {
                var searcher = new IndexSearcher(reader);
                return searcher.Search(new MatchAllDocsQuery(), 10000).ScoreDocs.Select(hit => int.Parse(searcher.Doc(hit.Doc).Get("id"))).OrderBy(id => id).ToArray();
            }
        }

        string[] State()
        {
            return File.ReadAllLines(Path.Combine(dir, "syncstateactivefull.txt"));
        }

        [Fact]
        public void Full_build_indexes_each_states_active_listings_over_two_batches_and_ends()
        {
            AddListings(1, 1200);
            // 1200 rows with id 5 inactive give 1199 active listings: 599 odd ids in NY and 600
            // even ids in CA.
            Sql("update listing set active = 0 where id = 5");

            var output = Run();

            Assert.Contains("created index:NY_active", output);
            Assert.Contains("created index:CA_active", output);
            Assert.Contains("!!!!!! Got: 1199", output);
            Assert.Equal(Enumerable.Range(1, 1200).Where(id => id % 2 == 1 && id != 5), Ids("NY"));
            Assert.Equal(Enumerable.Range(1, 600).Select(n => n * 2), Ids("CA"));
            Assert.Equal("1200", State()[0]);
        }

        [Fact]
        public void A_second_run_adds_only_newer_listings_to_the_indexes_that_are_there()
        {
            AddListings(1, 2);
            Run();
            AddListings(3, 4);

            Run();

            // Each index holds the ids from both runs once: 1 and 2 from the first run, 3 and 4
            // from the second.
            Assert.Equal(new[] { 1, 3 }, Ids("NY"));
            Assert.Equal(new[] { 2, 4 }, Ids("CA"));
            Assert.Equal(new[] { "4", "4", "1" }, State().Take(3));
        }

        [Fact]
        public void After_a_failed_batch_it_relaunches_itself_and_resumes()
        {
            var original = File.ReadAllText(config);
            // Port 1 makes the database connection fail; when the "===>restating" line is read,
            // the original config is restored so that a later attempt can connect.
            File.WriteAllText(config, original.Replace("server=127.0.0.1;", "server=127.0.0.1;port=1;"));
            AddListings(1, 3);

            var output = Run(line =>
            {
                if (line.EndsWith("===>restating"))
                    File.WriteAllText(config, original);
            });

            Assert.Contains("===>restating", output);
            Assert.Equal(new[] { 1, 3 }, Ids("NY"));
            Assert.Equal("3", State()[0]);
        }
    }
}
