/*
 * Helpers shared by the test classes. Copy copies the sample site under a temporary root, records
 * the copy in Folder and points SHAREPOINT_STANDIN at it, so it must run before any of the site
 * readers. Xml, Items, Item and Value read the copy's site.xml afresh on each call. Table builds a
 * SQLite source table and Statuses reads its status columns back; Settings joins such a table with
 * a destination into DataSetImportSettings. WaitFor polls a condition for asynchronous tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Mono.Data.Sqlite;
using SPImportHelper.Settings;
using Xunit;

// The stand-in site is named by a process-wide environment variable, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh copy of the sample site for each test, and source tables made on the spot.
    /// </summary>
    public static class TestSite
    {
        public const string Url = "http://localhost:8765/sites/import";

        /// <summary>
        /// Every folder the tests make lies under this one root.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "waffs-tests");

        /// <summary>
        /// The folders of the last run are removed when a new run begins.
        /// </summary>
        static TestSite()
        {
            // The static constructor runs once per test process, before the first member is used,
            // so only the previous run's folders are removed.
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }

        public static string Folder { get; private set; }

        public static string NewFolder()
        {
            // A GUID without separators gives each call a new, unique folder.
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void Copy()
        {
            Folder = NewFolder();
            string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site");
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // The path relative to the sample is kept: a file at
                // site/sites/import/Documents/a.txt is copied to
                // Folder/sites/import/Documents/a.txt.
                string target = Path.Combine(Folder, file.Substring(sample.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Set only after the copy is complete.
            Environment.SetEnvironmentVariable("SHAREPOINT_STANDIN", Folder);
        }

        public static XElement Xml
        {
            // Loaded on every access, so each read sees what the last import wrote.
            get { return XElement.Load(Path.Combine(Folder, "site.xml")); }
        }

        public static IEnumerable<XElement> Items(string list)
        {
            // Single throws unless exactly one list has that title.
            return Xml.Elements("list").Single(l => (string)l.Attribute("title") == list).Elements("item");
        }

        public static XElement Item(string list, string url)
        {
            // An item's URL is its folder and name joined by "/", e.g. folder
            // /sites/import/Documents and name Contract.pdf give
            // /sites/import/Documents/Contract.pdf.
            return Items(list).Single(i => (string)i.Attribute("folder") + "/" + (string)i.Attribute("name") == url);
        }

        public static string Value(XElement item, string name)
        {
            // Gives null when the item has no value of that name.
            return item.Elements("v").Where(v => (string)v.Attribute("n") == name).Select(v => v.Value).SingleOrDefault();
        }

        /// <summary>
        /// A table "Rows" with ImportKey, ImportStatus "Import", Exception and the given text
        /// columns, one row per array of values.
        /// </summary>
        public static string Table(string[] columns, params string[][] rows)
        {
            string database = Path.Combine(NewFolder(), "source.db");
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + database))
            {
                connection.Open();
                // For columns Title and SubFolder this yields "create table Rows (ImportKey
                // integer, ImportStatus text, Exception text, [Title] text, [SubFolder] text)".
                Run(connection, string.Format("create table Rows (ImportKey integer, ImportStatus text, Exception text{0})", string.Concat(columns.Select(c => ", [" + c + "] text"))));
                for (int row = 0; row < rows.Length; row++)
                {
                    // ImportKey counts rows from 1 and every row starts as "Import" with an empty
                    // Exception; one "?" per column takes the row's values in order.
                    SqliteCommand insert = new SqliteCommand(string.Format("insert into Rows values ({0}, 'Import', ''{1})", row + 1, string.Concat(columns.Select(c => ", ?"))), connection);
                    foreach (string value in rows[row])
                        insert.Parameters.Add(new SqliteParameter { Value = value });
                    insert.ExecuteNonQuery();
                }
            }
            return database;
        }

        static void Run(SqliteConnection connection, string sql)
        {
            new SqliteCommand(sql, connection).ExecuteNonQuery();
        }

        /// <summary>
        /// ImportStatus and Exception of each row, by ImportKey.
        /// </summary>
        public static string[] Statuses(string database)
        {
            List<string> statuses = new List<string>();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + database))
            {
                connection.Open();
                using (SqliteDataReader reader = new SqliteCommand("select ImportStatus, Exception from Rows order by ImportKey", connection).ExecuteReader())
                    while (reader.Read())
                        statuses.Add((reader.GetString(0) + " " + reader.GetString(1)).Trim());
            }
            return statuses.ToArray();
        }

        public static DataSetImportSettings Settings(string database, DestinationType type, string list, string folder, params ImportMapping[] mappings)
        {
            DataSetImportSettings settings = new DataSetImportSettings { DestinationType = type };
            settings.SourceDataSetSettings.OleDbSourceDataSetSettings.ConnectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + database;
            settings.SourceDataSetSettings.OleDbTableSourceDataSetSettings.TableName = "Rows";
            DestinationSharePointSettings destination = settings.DestinationSharePointSettings;
            destination.DestinationListSettings.DestinationWebUrlAbsolute = Url;
            destination.DestinationListSettings.DestinationListName = list;
            destination.DestinationListSettings.DestinationFolderUrlRelative = folder;
            destination.DestinationItemSettings.ImportMappings.AddRange(mappings);
            // The column names the tests use in their tables; a table may leave any of them out.
            destination.SourceColumns = new SourceColumns
            {
                DestinationSubFolder = "SubFolder", DestinationFileName = "FileName", SourceFileNameAndPath = "Source", CheckInComment = "Comment",
                Publish = "Publish", PublishComment = "PublishComment", ContentType = "ContentType", PageLayoutASPXName = "Layout"
            };
            return settings;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Up to 100 tries 100 ms apart, about 10 seconds; on timeout it returns without
            // failing, so callers assert afterwards.
            for (int wait = 0; wait < 100 && !condition(); wait++)
                Thread.Sleep(100);
        }
    }
}
