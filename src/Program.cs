/*
 * Copies active listings from a MySQL database into Lucene indexes, 1000 rows per batch in id
 * order, and resumes from a cursor kept in syncstateactivefull.txt. Each row is read into a
 * column-name-to-string dictionary and filed into a group named from its state abbreviation and
 * active flag; each group has its own index folder under index_active_full. IndexDefinition turns
 * each dictionary into a Document, and SimpleLucene's IndexService writes each group's rows. After
 * every batch the cursor, running total, run count and timings are saved, and a slow query or an
 * error makes the program start a fresh copy of itself and exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SimpleLucene;
using SimpleLucene.IndexManagement;
using NCKO;
using Lucene.Net.Documents;
using Lucene.Net.Store;
using Lucene.Net.Index;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Util;
using MySql.Data.MySqlClient;
using SimpleLucene.Impl;

namespace LuceneBuild
{
	class Program
    {
        /// <summary>
        /// Maps one listing dictionary to a Lucene Document, and supplies the "id" term that
        /// identifies that listing's document in the index.
        /// </summary>
        public class IndexDefinition : IIndexDefinition<Dictionary<string,string>>
        {
            public Document Convert(Dictionary<string,string> entity)
            {
                var doc = new Document();
                var content="";
                var contentregions="";
                var contenttext = "";

                foreach (var column in entity)
                {
                    var value = column.Value;
                    var key = column.Key.ToLower();
                    // A value goes into "content" if its column does not end in "_id" and the
                    // value does not start with "http"; mls_id is the one id column kept. Each
                    // value is followed by " . ", so a city value of Austin adds "Austin . ".
                    if (value != null && (key == "mls_id" || (!value.StartsWith("http") && !key.EndsWith("_id"))))
                        content +=value+ " . ";
                    // Every region_ column with a value other than empty or "0" adds that value to
                    // "regionids", separated by spaces.
                    if (key.ToLower().StartsWith("region_") )
                    {
                        if (value != null && value != "" && value!="0")
                        {
                            contentregions += value + " ";
                        }
                    }

                    // Location-like columns are gathered into "regiontext", so one field can be
                    // searched for any of them.
                    if (key == "address" || key == "address_normalized" || key == "state" || key == "abbreviated" || key=="city" || key=="neighborhood" || key=="zip" || key=="mls_id" || key=="county" || key=="subdivision" || key == "neighborhood" || key == "school_district" || key == "area")
                    {
                        contenttext += value + " ";
                    }

                    // These columns are checked first, so they become stored float fields even
                    // though their names would match later branches. The text is cleaned before
                    // parsing, so "$1,250,000." becomes "1250000" and parses to 1250000; text that
                    // still fails to parse stores 0.
                    if (key == "beds" || key == "longitude" || key=="latitude" || key=="baths" || key=="price" || key=="square_feet" || key=="year_built")
                    {
                        var numField = new SingleField(key,0,Field.Store.YES);
                        float nvalue = 0;
                        if (!float.TryParse(value.Replace("$", "").Replace(",", "").Replace(" ", "").Trim('.').Trim(), out nvalue))
                            nvalue = 0;
                        numField.SetSingleValue(nvalue);
                        doc.Add(numField);
                    }
                    else if (key == "updated")
                    {
                        DateTime updated;
                        // A date that does not parse falls back to tick 0, the year 1. The date is
                        // then stored as hour-resolution text from DateTools, which sorts and
                        // compares as text.
                        if (!DateTime.TryParse(value, out updated))
                            updated = new DateTime(0);

                        value = DateTools.DateToString(updated, DateResolution.HOUR);
                        doc.Add(new Field(key, value, Field.Store.YES, Field.Index.ANALYZED_NO_NORMS));
                    }
                    else if ((key == "active" || key == "listing_type" || key == "mls_id" || key == "display_on_web" || key.EndsWith("_id") || key=="id"))
                    {
                        doc.Add(new Field(key, value, Field.Store.YES, Field.Index.ANALYZED_NO_NORMS));
                    }
                    else doc.Add(new Field(key, value, Field.Store.YES, Field.Index.NO));
                }

                // A listing with no region id still gets "0" in regionids, so a search for 0 finds
                // it.
                if (contentregions == "")
                    contentregions = "0";
                // The three combined fields are searchable but not stored, so they cannot be read
                // back from a hit.
                doc.Add(new Field("content", content, Field.Store.NO, Field.Index.ANALYZED_NO_NORMS));
                doc.Add(new Field("regionids", contentregions, Field.Store.NO, Field.Index.ANALYZED_NO_NORMS));
                doc.Add(new Field("regiontext", contenttext, Field.Store.NO, Field.Index.ANALYZED_NO_NORMS));
                return doc;
            }

            public Term GetIndex(Dictionary<string,string> entity)
            {
                return new Term("id", entity["id"]);
            }
        }

        /// <summary>
        /// Maps an index folder name such as "CA_active" to its opened directory. A group is
        /// created on disk only when its name is missing from this map.
        /// </summary>
        static Dictionary<string, Directory> fdirectorys = new Dictionary<string, Directory>();

        private static Action<IIndexTask> queueTaskAction;

		static void Main(string[] args)
		{
			new Program().Do();
		}

		/// <summary>
		/// Restores the cursor, registers the group folders already on disk, then runs batches
		/// until one reads no new row.
		/// </summary>
		public void Do()
		{
            Console.Write("started<br/>");
			fdirectorys.Clear();

			var writers = new List<IndexWriter>();

			int lastID = 0;
			int totalCount = 0;
			int runCount=-1;
			// The state file holds lastID, totalCount and runCount on separate lines, then a blank
			// line and the timings; RemoveEmptyEntries drops the blank line. A bad lastID throws
			// into the outer catch. runCount starts at -1, so the first run records 0.
			if (System.IO.File.Exists(System.AppDomain.CurrentDomain.BaseDirectory + "\\syncstateactivefull.txt"))
			{
				var lastData = System.IO.File.ReadAllText(System.AppDomain.CurrentDomain.BaseDirectory + "\\syncstateactivefull.txt");
				var lastarray = lastData.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                lastID = int.Parse(lastarray[0]);
                int.TryParse(lastarray[1], out totalCount);
                int.TryParse(lastarray[2], out runCount);
			}
			runCount++;
			try
			{
				var indexpath = System.AppDomain.CurrentDomain.BaseDirectory + "\\index_active_full";
				// Every existing subfolder is registered under its last path segment. Without
				// this, the first row of a group seen in an earlier run would create that group
				// again with OpenMode.CREATE and empty its index.
				if (fdirectorys.Count == 0)
				{
					if (!System.IO.Directory.Exists(indexpath))
					{
						System.IO.Directory.CreateDirectory(indexpath);
					}
						var directories = System.IO.Directory.GetDirectories(indexpath);
						foreach (var directory in directories)
						{
							var fi = new System.IO.DirectoryInfo(directory);
							var ldirectory = FSDirectory.Open(fi);
							var key = directory.Split(new char[] { '\\', '/' }).Last();
							fdirectorys.Add(key, ldirectory);
						}
				}
                while(true)
                {
                try
			{
				var tstart = DateTime.Now;
				// The cursor at the start of the batch is kept so the end of the batch can tell
				// whether any row moved it.
				var batchLastID = lastID;

				var constr = System.Configuration.ConfigurationManager.ConnectionStrings["newhubs"].ConnectionString;
				var conn = new MySqlConnection(constr);
				conn.Open();

                // The subquery takes the next 1000 active listings above the cursor. The inner
                // join on the state region drops listings that have no matching state. The joined
                // columns come before l.*, and the first column with a given name is kept, so a
                // joined alias wins over a listing column of the same name.
                var sql = @"
select rs.name state
,rs.abbreviated
,rz.zip zip
,rc.name city
,rn.name neighborhood
,r.name region

,lt.name listing_type
,ltp.name listing_parent_type 

,ag.original_name agent_name
,ag.address 		agent_address
,ag.phone 			agent_phone
,ag.phone_office 	agent_phone_office
,ag.phone_fax 		agent_phone_fax
,ag.email 			agent_email
,ag.summary			agent_summary
,ag.url				agent_url
,ag.donotdisplay	agent_dontdisplay
,ag.comments		agent_comments
,ag.image			agent_image
,ag.points			agent_points

,ag1.original_name agent1_name
,ag1.address 		agent1_address
,ag1.phone 			agent1_phone
,ag1.phone_office agent1_phone_office
,ag1.phone_fax 	agent1_phone_fax
,ag1.email 			agent1_email
,ag1.summary		agent1_summary
,ag1.url				agent1_url
,ag1.donotdisplay	agent1_dontdisplay
,ag1.comments		agent1_comments
,ag1.image			agent1_image
,ag1.points			agent1_points

,of.original_name	office_name
,of.phone			office_phone
,of.phone_fax		office_phone_fax
,of.url				office_url
,of.slogan			office_slogen
,of.address_normalized office_address

,of1.original_name	office1_name
,of1.phone			office1_phone
,of1.phone_fax		office1_phone_fax
,of1.url				office1_url
,of1.slogan			office1_slogen
,of1.address_normalized office1_address

,l.* 
from (select * from listing use index (primary) where id>@lastID and active=1 order by id limit 1000)  l
inner join region rs on rs.id=l.region_state_id
left outer join region_zip rz on rz.id=l.region_zip_id
left outer join region rc on rc.id=l.region_city_id
left outer join region rn on rn.id=l.region_neighborhood_id
left outer join region r on r.id=l.region_id
left outer join listing_type lt on lt.id=l.listing_type_id
left outer join listing_type ltp on ltp.id=l.listing_type_parent_id
left outer join agent ag on ag.id=l.listing_agent_primary_id
left outer join agent ag1 on ag1.id=l.listing_agent_1_id
left outer join office of on of.id=l.listing_office_primary_id
left outer join office of1 on of1.id=l.listing_office_1_id
order by id limit 1000;
";

				Log(sql);

				var sqlCommand = conn.CreateCommand();
				sqlCommand.CommandText = sql;
				sqlCommand.Parameters.AddWithValue("@lastID", lastID);

				var reader = sqlCommand.ExecuteReader();
                var logstr = "sql ms:" + DateTime.Now.Subtract(tstart).TotalMilliseconds + "\r\n";
				// A query slower than 10 seconds makes the process restart itself after this batch
				// is saved.
				var logOnProcTime = DateTime.Now.Subtract(tstart).TotalMilliseconds > 10000;

				var start = DateTime.Now;
				Action<IIndexTask> queueAction = t =>
											{
												IndexQueue.Instance.Queue(t);
											};

				// Rows are grouped by the full path of their index folder, which is passed to
				// DirectoryIndexWriter later.
				var listDic = new Dictionary<string, List<Dictionary<string, string>>>();
				System.Console.Write(DateTime.Now.ToString("HH:mm:ss")+" sql resolved\r\n");
				while (reader.Read())
				{
					var dic = new Dictionary<string, string>();
					var sb = new StringBuilder();

					var sid = "";
					var sstate = "";
					var sactive = "";

					for (var i = 0; i < reader.FieldCount; i++)
					{
						var name = reader.GetName(i).ToLower();
						Log(name + "=" + reader.GetValue(i).ToString() + "<br/>");
						if (!dic.ContainsKey(name))
						{
							dic.Add(name, reader.GetValue(i).ToString());
							if (name == "id")
							{
								sid = reader.GetValue(i).ToString();
								// Rows arrive in ascending id order, so lastID ends at the highest
								// id in the batch. This includes rows that are skipped below, so
								// they are not fetched again.
								lastID = int.Parse(sid);
							}
							if (name == "abbreviated")
							{
								sstate = reader.GetValue(i).ToString();
							}
							if (name == "active")
							{
								var ssactive = reader.GetValue(i).ToString().ToLower();
								// Only "1" or "true" counts as active; any other value files the
								// row under the "inactive" group.
								sactive = ssactive == "1" || ssactive== "true" ? "active" : "inactive";
							}
							// Date, created, updated and crawled columns are left out, so the hash
							// changes only when listing content changes. Values are joined with no
							// separator.
							if (!name.Contains("_date") && !name.Contains("updated") && !name.Contains("created") && !name.Contains("crawled"))
							{
								sb.Append(reader.GetValue(i));
							}
						}
					}
					Log("parsed listing id:" + sid + ", lastid: " + lastID + "<br/>");
					// A row missing its id, state abbreviation or active column cannot be keyed to
					// an index and is dropped.
					if (sid == "" || sstate == "" || sactive == "")
						continue;
					Log("got state:"+sstate + "<br/>");
					// The "z" suffix is added to the 32-character hex MD5.
					var hash = CalculateMD5Hash(sb.ToString()) + "z";
	                dic.Add("hash", hash);

	                var key = sstate + "_" + sactive;
	                Log("key:"+key + "<br/>");

					// A new group's folder gets an empty index that is committed right away, so it
					// exists on disk before the group's writer opens it below.
					if (!fdirectorys.ContainsKey(key))
					{
						Log("index does not exist:" + key + "<br/>");
						var tpath = indexpath + "\\" + key;
						System.IO.Directory.CreateDirectory(tpath);
						var fi = new System.IO.DirectoryInfo(tpath);
						var directory = FSDirectory.Open(fi);

						var writer = new IndexWriter(directory, new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48)) { OpenMode = OpenMode.CREATE });
						var reader2 = DirectoryReader.Open(writer, true);

						writer.Commit();
						writer.ForceMerge(1);
						writer.Dispose();
						reader2.Dispose();

						fdirectorys.Add(key, directory);
						Console.Write("created index:" + key + "<br/>");
					}

					if (!listDic.ContainsKey(indexpath + "/" + key))
						listDic.Add(indexpath + "/" + key, new List<Dictionary<string, string>>());
					listDic[indexpath + "/" + key].Add(dic);

					Log("listing inserted:" + sid + "<br/>");
					totalCount++;

				}
				logstr += "proc loop ms:" + DateTime.Now.Subtract(start).TotalMilliseconds + "\r\n";
				start = DateTime.Now;
				// Each group's rows are indexed in one service. On any exception the whole group
				// is retried every 5 seconds, with no limit.
				foreach (KeyValuePair<string, List<Dictionary<string, string>>> indexGroup in listDic)
				{
					var indexWriter = new DirectoryIndexWriter(new System.IO.DirectoryInfo(indexGroup.Key), false);

					bool isDone = false;
					while (!isDone)
						try
						{
							using (var indexService = new IndexService(indexWriter))
							{
								indexService.IndexEntities(indexGroup.Value, new IndexDefinition());
							}
							isDone = true;
						}
						catch (Exception exe)
						{
							Console.Write("err: " + exe.Message + "\r\n" + exe.StackTrace);
							System.Threading.Thread.Sleep(5000);
						}
				}
				logstr += "added listings ms:" + DateTime.Now.Subtract(start).TotalMilliseconds + "\r\n";
				start = DateTime.Now;

				// Tasks left in the shared IndexQueue are run, with one service kept for each set
				// of index options and every service disposed at the end.
				var openedIndexs = new HashSet<IIndexService>();
				IIndexTask queuedTask;
				while (IndexQueue.Instance.TryDequeue(out queuedTask))
				{
					var indexService = openedIndexs.WithOptions(queuedTask.IndexOptions);
					if (indexService == null)
					{
						indexService =
							new IndexService(new DirectoryIndexWriter(queuedTask.IndexOptions.IndexLocation.GetDirectory(),
																	  queuedTask.IndexOptions.RecreateIndex));
						openedIndexs.Add(indexService);
					}
					queuedTask.Execute(indexService);
					Log("executed:" + queuedTask.ToString() + " on " + indexService.ToString() + "<br/>");
				}
				logstr += "updated listings ms:" + DateTime.Now.Subtract(start).TotalMilliseconds + "\r\n";
				start = DateTime.Now;
				foreach (var index in openedIndexs)
					index.Dispose();

				logstr += "disposed ms:" + DateTime.Now.Subtract(start).TotalMilliseconds + "\r\n";

				Console.Write("!!!!!! Got: " + totalCount + "\r\n");
				conn.Close();
				// The cursor is written only after this batch's indexing has finished, so a
				// failure earlier in the batch makes the next run read the same rows again.
				System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + "\\syncstateactivefull.txt", lastID + "\r\n" + totalCount + "\r\n" + runCount + "\r\n\r\n" + logstr);

				// A batch that read no row leaves lastID where it was: nothing new is left.
				if (lastID == batchLastID)
				{
					Log("!!!!!! done");
					// The program waits for Enter before it leaves the loop.
					Console.ReadLine();
                    break;
				}
                if (logOnProcTime)
                {
                    Console.WriteLine("===>restating");
                    System.Threading.Thread.Sleep(5000);
                    // A fresh process starts from the saved state file, and this one exits.
                    System.Diagnostics.Process.Start(System.AppDomain.CurrentDomain.BaseDirectory + "\\LuceneBuild.exe");
                    Environment.Exit(0);
                }
			}
			catch (Exception exe)
			{
				// Any batch failure restarts the program. The state file has not been updated for
				// this batch, so the restarted process repeats the batch.
				StatUtil.HandleException(exe);
				Console.Write("err: " + exe.Message + "\r\n" + exe.StackTrace);
                Console.WriteLine("===>restating");
                System.Threading.Thread.Sleep(5000);
                System.Diagnostics.Process.Start(System.AppDomain.CurrentDomain.BaseDirectory + "\\LuceneBuild.exe");
                Environment.Exit(0);
            }
            }
            }
			catch (Exception exe)
			{
				// Errors outside the batch loop, such as a bad state file or an unreadable index
				// folder, end the program without a restart.
				StatUtil.HandleException(exe);
				Console.Write("err: " + exe.Message + "\r\n" + exe.StackTrace);
			}
		}

		/// <summary>
		/// Log discards its message, so only Console.Write output shows progress.
		/// </summary>
		public void Log(string msg)
		{
		}

		/// <summary>
		/// The input is read as ASCII, so non-ASCII characters hash as '?'. Each byte becomes two
		/// uppercase hex digits (byte 10 gives "0A"), so the result is always 32 characters.
		/// </summary>
		public static string CalculateMD5Hash(string input)
		{
			// step 1, calculate MD5 hash from input
			System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
			byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
			byte[] hash = md5.ComputeHash(inputBytes);

			// step 2, convert byte array to hex string
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < hash.Length; i++)
			{
				sb.Append(hash[i].ToString("X2"));
			}
			return sb.ToString();
		}
	}
}
