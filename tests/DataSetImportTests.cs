/*
 * Tests that run DataSetImportToSharePoint and its BackgroundWorker variant against a fresh copy
 * of the sample site, then check the site's site.xml and the source table's status columns. Each
 * test calls TestSite.Copy first, builds a SQLite source table with TestSite.Table, builds
 * settings with TestSite.Settings, runs one import and asserts on the result. The taxonomy web
 * service is hosted in-process only in the test whose mappings use managed metadata. The worker
 * test imports the same table twice, so rows a cancelled run leaves at "Import" are picked up by
 * the second run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.SharePoint.Client.Taxonomy;
using SPImportHelper.Import;
using SPImportHelper.Report;
using SPImportHelper.Settings;
using Xunit;

namespace Tests
{
    public class DataSetImportTests
    {
        /// <summary>
        /// Term ids that the taxonomy assertions compare against: Europe must be the parent of the
        /// Spain term, and all three appear inside the expected field values.
        /// </summary>
        const string Europe = "79ae0e48-7eb6-49ac-9efe-73c947bc2205";
        const string France = "0701bf9b-3db0-4b3c-bdad-5d362031506a";
        const string Asia = "378e12a5-8289-4204-9aed-d78d6618006f";

        static void Import(DataSetImportSettings settings)
        {
            // Runs synchronously on the test thread, so any exception from the import reaches the
            // test, as the unreachable-site test relies on.
            new DataSetImportToSharePoint(settings).StartImport();
        }

        [Fact]
        public void ListImportSetsEachMappingKindAndMarksTheRowSuccessful()
        {
            TestSite.Copy();
            // One row that exercises every mapping kind. TestSite.Settings maps the SubFolder
            // column to the destination subfolder and ContentType to the content type, so
            // "Team\\North" becomes the folder /sites/import/Lists/Contacts/Team/North and
            // "Contact" picks the item's content type.
            string table = TestSite.Table(new[] { "Title", "Birthday", "Score", "Country", "Owner", "Region", "Tags", "Topic", "ContentType", "SubFolder" },
                new[] { "Ada", "10.12.1815", "42", "Germany", "import\\bob", "Europe\\Spain", "Europe;Asia", "France", "Contact", "Team\\North" });
            DataSetImportSettings settings = TestSite.Settings(table, DestinationType.ListItem, "Contacts", "/sites/import/Lists/Contacts",
                new ImportMapping_String { SourceColumn = "Title", DestinationField = "Title" },
                new ImportMapping_DateTimeFromString { SourceColumn = "Birthday", DestinationField = "Birthday", Culture = "de-DE", ConversionMask = "dd.MM.yyyy" },
                new ImportMapping_Native { SourceColumn = "Score", DestinationField = "Score" },
                new ImportMapping_Lookup { SourceColumn = "Country", DestinationField = "Country", LookupList = "Countries", LookupField = "Title" },
                new ImportMapping_User { SourceColumn = "Owner", DestinationField = "Owner" },
                new ImportMapping_ManagedMetaDataAutoAdd { SourceColumn = "Region", DestinationField = "Region" },
                new ImportMapping_ManagedMetaDataCSOM { SourceColumn = "Tags", DestinationField = "Tags" },
                new ImportMapping_ManagedMetaDataAutoAddCSOM { SourceColumn = "Topic", DestinationField = "Topic" });

            // The taxonomy service is hosted only around this import, the one test whose mappings
            // include managed-metadata kinds; disposing it ends the service before the assertions.
            using (new TaxonomyClientService())
                Import(settings);

            Assert.Equal(new[] { "Successful" }, TestSite.Statuses(table));
            // The Region value "Europe\\Spain" must end as a term labelled Spain under Europe; its
            // id is read from site.xml, not fixed, and reused in the Region assertions.
            XElement spain = TestSite.Xml.Descendants("term").Single(t => (string)t.Attribute("label") == "Spain");
            Assert.Equal(Europe, (string)spain.Attribute("parent"));
            XElement item = TestSite.Items("Contacts").Single(i => (string)i.Attribute("type") == "Item");
            Assert.Equal("/sites/import/Lists/Contacts/Team/North", (string)item.Attribute("folder"));
            Assert.Equal("Ada", TestSite.Value(item, "Title"));
            // "10.12.1815" read with de-DE and the mask dd.MM.yyyy is 10 December 1815, stored as
            // 1815-12-10T00:00:00.
            Assert.Equal("1815-12-10T00:00:00", TestSite.Value(item, "Birthday"));
            Assert.Equal("42", TestSite.Value(item, "Score"));
            // The lookup stores the id of the Countries item whose Title is Germany, which is 2 in
            // the sample site, not the text.
            Assert.Equal("2", TestSite.Value(item, "Country"));
            // The user value "import\\bob" is stored as that user's id in the sample site, 12.
            Assert.Equal("12", TestSite.Value(item, "Owner"));
            Assert.Equal("-1;#Spain|" + spain.Attribute("id").Value, TestSite.Value(item, "Region"));
            // The same "-1;#label|id" value is written to Region and to Region_0.
            Assert.Equal("-1;#Spain|" + spain.Attribute("id").Value, TestSite.Value(item, "Region_0"));
            // "Europe;Asia" is split into two terms, each "-1;#label|id", joined with ";#".
            Assert.Equal("-1;#Europe|" + Europe + ";#-1;#Asia|" + Asia, TestSite.Value(item, "Tags"));
            // This mapping writes "label|id" with no "-1;#" prefix, unlike the other two taxonomy
            // mappings.
            Assert.Equal("France|" + France, TestSite.Value(item, "Topic"));
            // The ContentType column "Contact" is resolved to that content type's id in the sample
            // site.
            Assert.Equal("0x0106", TestSite.Value(item, "ContentTypeId"));
        }

        [Fact]
        public void SubFoldersThatDifferOnlyInCaseAreReused()
        {
            TestSite.Copy();
            // Rows a and c name the same folder with different case and separator. Three folders
            // are expected, Team, Team/North and Other, so row c must reuse Team/North rather than
            // add a fourth.
            string table = TestSite.Table(new[] { "Title", "SubFolder" }, new[] { "a", "Team\\North" }, new[] { "b", "Other" }, new[] { "c", "team/NORTH" });

            Import(TestSite.Settings(table, DestinationType.ListItem, "Contacts", "/sites/import/Lists/Contacts",
                new ImportMapping_String { SourceColumn = "Title", DestinationField = "Title" }));

            Assert.Equal(new[] { "Successful", "Successful", "Successful" }, TestSite.Statuses(table));
            Assert.Equal(3, TestSite.Items("Contacts").Count(i => (string)i.Attribute("type") == "Folder"));
        }

        [Fact]
        public void DocumentImportUploadsChecksInPublishesAndApproves()
        {
            TestSite.Copy();
            string source = Path.Combine(TestSite.NewFolder(), "scan.pdf");
            File.WriteAllText(source, "%PDF scan");
            // The source file's last write time becomes the item's Modified value, checked below.
            File.SetLastWriteTime(source, new DateTime(2020, 5, 4, 3, 2, 1));
            // Comment becomes the check-in comment; PublishComment is expected as both the publish
            // and the approval comment.
            string table = TestSite.Table(new[] { "FileName", "Source", "Comment", "PublishComment" }, new[] { "Contract.pdf", source, "first upload", "released" });

            // No mappings are given: file name, source path and comments come only from the source
            // columns.
            Import(TestSite.Settings(table, DestinationType.Document, "Documents", "/sites/import/Documents"));

            Assert.Equal(new[] { "Successful" }, TestSite.Statuses(table));
            Assert.Equal("%PDF scan", File.ReadAllText(Path.Combine(TestSite.Folder, "sites/import/Documents/Contract.pdf")));
            XElement item = TestSite.Item("Documents", "/sites/import/Documents/Contract.pdf");
            Assert.Equal("2020-05-04T03:02:01", TestSite.Value(item, "Modified"));
            // No checkedout attribute means the upload ended checked in.
            Assert.Null(item.Attribute("checkedout"));
            Assert.Equal("first upload", (string)item.Attribute("checkincomment"));
            Assert.Equal("released", (string)item.Attribute("published"));
            Assert.Equal("released", (string)item.Attribute("approved"));
        }

        [Fact]
        public void AFailingRowIsMarkedExceptionAndTheOthersGoOn()
        {
            TestSite.Copy();
            string source = Path.Combine(TestSite.NewFolder(), "present.txt");
            File.WriteAllText(source, "here");
            string missing = Path.Combine(TestSite.NewFolder(), "missing.txt");
            // The first row's source file is never created, so that row fails while the second
            // must still be imported.
            string table = TestSite.Table(new[] { "FileName", "Source" }, new[] { "missing.txt", missing }, new[] { "present.txt", source });

            Import(TestSite.Settings(table, DestinationType.Document, "Documents", "/sites/import/Documents"));

            string[] statuses = TestSite.Statuses(table);
            // Statuses joins ImportStatus and Exception, so a failed row reads "Exception"
            // followed by a message that names the file.
            Assert.StartsWith("Exception ", statuses[0]);
            Assert.Contains("missing.txt", statuses[0]);
            Assert.Equal("Successful", statuses[1]);
            Assert.True(File.Exists(Path.Combine(TestSite.Folder, "sites/import/Documents/present.txt")));
        }

        [Fact]
        public void AnUnreachableSiteFailsTheImportAfterItsRetriesAndLeavesTheRows()
        {
            TestSite.Copy();
            string table = TestSite.Table(new[] { "Title" }, new[] { "a" });
            DataSetImportSettings settings = TestSite.Settings(table, DestinationType.ListItem, "Contacts", "/sites/import/Lists/Contacts");
            // Same host, unknown site path: the import throws WebException and the row is left at
            // "Import" for a later run.
            settings.DestinationSharePointSettings.DestinationListSettings.DestinationWebUrlAbsolute = "http://localhost:8765/sites/gone";

            Assert.Throws<System.Net.WebException>(() => Import(settings));
            Assert.Equal(new[] { "Import" }, TestSite.Statuses(table));
        }

        [Fact]
        public void FolderImportCreatesAFolderPerRow()
        {
            TestSite.Copy();
            // For folder imports the FileName column gives each folder's name, so the two rows
            // make folders 2024 and 2025.
            string table = TestSite.Table(new[] { "FileName" }, new[] { "2024" }, new[] { "2025" });

            Import(TestSite.Settings(table, DestinationType.Folder, "Documents", "/sites/import/Documents"));

            Assert.Equal(new[] { "Successful", "Successful" }, TestSite.Statuses(table));
            Assert.Equal("Folder", (string)TestSite.Item("Documents", "/sites/import/Documents/2025").Attribute("type"));
        }

        [Fact]
        public void PublishingPageImportAddsPagesFromTheirLayout()
        {
            TestSite.Copy();
            string table = TestSite.Table(new[] { "FileName", "Title", "Comment", "Publish", "PublishComment" }, new[] { "News.aspx", "News", "draft", "True", "go live" });

            DataSetImportSettings settings = TestSite.Settings(table, DestinationType.PublishingPage, "Pages", "/sites/import/Pages",
                new ImportMapping_String { SourceColumn = "Title", DestinationField = "Title" });
            // Pages go to the root of Pages, so the settings name no DestinationSubFolder column.
            settings.DestinationSharePointSettings.SourceColumns = new SourceColumns
            {
                DestinationFileName = "FileName", CheckInComment = "Comment", Publish = "Publish", PublishComment = "PublishComment", ContentType = "ContentType", PageLayoutASPXName = "Layout"
            };
            // The table has no Layout or ContentType column, yet the page is expected to get the
            // ArticleLeft layout.
            Import(settings);

            Assert.Equal(new[] { "Successful" }, TestSite.Statuses(table));
            XElement page = TestSite.Item("Pages", "/sites/import/Pages/News.aspx");
            Assert.Equal("/sites/import/_catalogs/masterpage/ArticleLeft.aspx", TestSite.Value(page, "PublishingPageLayout"));
            Assert.Equal("News", TestSite.Value(page, "Title"));
            Assert.Null(page.Attribute("checkedout"));
            // Publish "True" is still checked in as MinorCheckIn, and PublishComment is expected
            // as the approval comment.
            Assert.Equal("MinorCheckIn", (string)page.Attribute("checkintype"));
            Assert.Equal("go live", (string)page.Attribute("approved"));
        }

        [Fact]
        public void WikiPageImportAddsCheckedInPages()
        {
            TestSite.Copy();
            string table = TestSite.Table(new[] { "FileName", "Comment", "Publish" }, new[] { "Home.aspx", "welcome", "True" });

            Import(TestSite.Settings(table, DestinationType.WikiPage, "Site Pages", "/sites/import/SitePages"));

            Assert.Equal(new[] { "Successful" }, TestSite.Statuses(table));
            XElement page = TestSite.Item("Site Pages", "/sites/import/SitePages/Home.aspx");
            Assert.Null(page.Attribute("checkedout"));
            Assert.Equal("welcome", (string)page.Attribute("checkincomment"));
            // A wiki page is expected published but not approved, unlike the publishing page
            // above.
            Assert.NotNull(page.Attribute("published"));
            Assert.Null(page.Attribute("approved"));
        }

        /// <summary>
        /// Runs the worker in a BackgroundWorker, as a desktop caller does, and gives its reports.
        /// </summary>
        static List<ImportProgress> RunWorker(DataSetImportSettings settings, bool cancel)
        {
            List<ImportProgress> reports = new List<ImportProgress>();
            BackgroundWorker backgroundworker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            DataSetImportToSharePoint_Worker worker = new DataSetImportToSharePoint_Worker(settings, backgroundworker);
            Exception failure = null;
            // Set by RunWorkerCompleted; the wait below is bounded to 10 seconds and its result is
            // ignored, with the assertions doing the checking.
            ManualResetEvent finished = new ManualResetEvent(false);
            backgroundworker.DoWork += (sender, e) => worker.StartImport();
            // Locked because reports may be added from several threads while WaitFor reads the
            // list.
            backgroundworker.ProgressChanged += (sender, e) => { lock (reports) reports.Add((ImportProgress)e.UserState); };
            // e.Error holds any exception the worker threw, asserted null before returning.
            backgroundworker.RunWorkerCompleted += (sender, e) => { failure = e.Error; finished.Set(); };

            backgroundworker.RunWorkerAsync();
            // CancelAsync comes right after RunWorkerAsync; the cancel test expects exactly the
            // first row to finish before the run pauses.
            if (cancel)
                backgroundworker.CancelAsync();
            // In the cancel test one row is processed, so two reports are awaited: one Importing
            // report for that row and the final Paused one.
            finished.WaitOne(10000);
            // The reports arrive on pool threads in any order: one per processed row, then the last.
            TestSite.WaitFor(() => { lock (reports) return reports.Any(r => r.ImportStatus >= ImportProgress.Status.Paused && reports.Count == r.TotalProcessed + 1); });

            Assert.Null(failure);
            return reports;
        }

        [Fact]
        public void WorkerReportsProgressAndACancelPausesAfterTheCurrentRow()
        {
            TestSite.Copy();
            string table = TestSite.Table(new[] { "Title" }, new[] { "a" }, new[] { "b" }, new[] { "c" });
            DataSetImportSettings settings = TestSite.Settings(table, DestinationType.ListItem, "Contacts", "/sites/import/Lists/Contacts",
                new ImportMapping_String { SourceColumn = "Title", DestinationField = "Title" });

            List<ImportProgress> paused = RunWorker(settings, true);

            // The paused run leaves rows 2 and 3 at "Import", ready for the second run.
            Assert.Equal(new[] { "Successful", "Import", "Import" }, TestSite.Statuses(table));
            // 1 of 3 rows processed gives PercentageProcessed 33.
            Assert.Contains(paused, r => r.ImportStatus == ImportProgress.Status.Importing && r.TotalProcessed == 1 && r.PercentageProcessed == 33);
            Assert.Contains(paused, r => r.ImportStatus == ImportProgress.Status.Paused && r.TotalProcessed == 1);

            List<ImportProgress> resumed = RunWorker(settings, false);

            Assert.Equal(new[] { "Successful", "Successful", "Successful" }, TestSite.Statuses(table));
            // The second run sees only the two rows still at "Import", so after one row it reports
            // 1 of 2, 50 percent, and completes with 2.
            Assert.Contains(resumed, r => r.ImportStatus == ImportProgress.Status.Importing && r.TotalProcessed == 1 && r.PercentageProcessed == 50);
            Assert.Contains(resumed, r => r.ImportStatus == ImportProgress.Status.Completed && r.TotalProcessed == 2 && r.SuccessfulItems == 2);
        }

        [Theory]
        [InlineData(AuthenticationType.Specified, "import\\alice")]
        [InlineData(AuthenticationType.Forms, "carol")]
        [InlineData(AuthenticationType.Office365, "dave@import.example")]
        [InlineData(AuthenticationType.Current, null)]
        public void EachAuthenticationTypeReachesTheClientContext(AuthenticationType type, string author)
        {
            TestSite.Copy();
            string table = TestSite.Table(new[] { "Title" }, new[] { "signed" });
            DataSetImportSettings settings = TestSite.Settings(table, DestinationType.ListItem, "Contacts", "/sites/import/Lists/Contacts",
                new ImportMapping_String { SourceColumn = "Title", DestinationField = "Title" });
            // The username is the part after any backslash and the domain "import" is set only
            // when the author has one, so "import\\alice" gives user alice in domain import, and
            // Current gives neither.
            settings.DestinationSharePointSettings.AuthenticationSettings = new AuthenticationSettings
            {
                AuthenticationType = type, username = author == null ? null : author.Split('\\').Last(), password = "secret", domain = author != null && author.Contains("\\") ? "import" : null
            };

            Import(settings);

            // The site records the author of the item: the full author text for the three named
            // types, or the process user's name for Current.
            Assert.Equal(author ?? Environment.UserName, TestSite.Value(TestSite.Items("Contacts").Single(), "Author"));
        }
    }
}
