/*
 * Tests of the WaFFS folder-watching service: settings round-trip, a dropped file imported and
 * deleted, a failing file moved to Failed beside its error, and a broken settings file skipped
 * while Stop ends the rest. Each test copies the sample site and creates the settings folder named
 * in appSettings in its constructor, and deletes that folder in Dispose. AddFolderInstance writes
 * one instance's settings with an import configuration from SingleFileImportTests. TestService
 * calls the service's protected start and stop directly.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using WaFFS;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Tests.ServiceTestsFirst", "Tests")]

namespace Tests
{
    /// <summary>
    /// The service reads its appSettings; under Mono, the taxonomy web service client loads
    /// System.Web, which puts a web configuration system in place that no longer sees them. So
    /// the service's tests run before the imports.
    /// </summary>
    public class ServiceTestsFirst : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            // The collection named WaFFSTests sorts to 0 and every other to 1; OrderBy is stable,
            // so the others keep their order.
            return testCollections.OrderBy(c => c.DisplayName.EndsWith(nameof(WaFFSTests)) ? 0 : 1);
        }
    }

    /// <summary>
    /// Runs the service's start and stop, as mono-service does.
    /// </summary>
    class TestService : WaFFSService
    {
        public void Start()
        {
            // Starts with no arguments, so the service works from appSettings only.
            OnStart(new string[0]);
        }

        /// <summary>
        /// Declared new, hiding the inherited Stop, so a call runs only OnStop.
        /// </summary>
        public new void Stop()
        {
            OnStop();
        }
    }

    public class WaFFSTests : IDisposable
    {
        /// <summary>
        /// Relative paths in appSettings are resolved against the current directory.
        /// </summary>
        readonly string settingsFolder = Path.GetFullPath(ConfigurationManager.AppSettings[Constants.WaFFSFolderInstance_Settings]);
        readonly TestService service = new TestService();

        public WaFFSTests()
        {
            TestSite.Copy();
            // xUnit builds a new instance for each test, so each test starts with an empty
            // settings folder.
            Directory.CreateDirectory(settingsFolder);
        }

        public void Dispose()
        {
            // Removes the settings files too, so the next test starts the service with no leftover
            // instances.
            Directory.Delete(settingsFolder, true);
        }

        /// <summary>
        /// A folder instance's settings file that imports into the list; gives its watched folder.
        /// </summary>
        string AddFolderInstance(string settingsFile, string list)
        {
            string watched = TestSite.NewFolder();
            WaFFSHelper.SaveSettings(Path.Combine(settingsFolder, settingsFile), new waSettings
            {
                watchedfolder = watched, pollingintervalminutes = 1, filelockattempts = 3, filelockintervalseconds = 1,
                importconfigurationfile = SingleFileImportTests.WriteImportConfiguration(TestSite.NewFolder(), TestSite.Url, list)
            });
            return watched;
        }

        static string Drop(string folder, string name)
        {
            string file = Path.Combine(TestSite.NewFolder(), name);
            File.WriteAllText(file, "content of " + name);
            // Written elsewhere and moved in, so the file appears in the watched folder already
            // complete.
            File.Move(file, Path.Combine(folder, name));
            return Path.Combine(folder, name);
        }

        [Fact]
        public void SettingsAreWrittenAndReadBack()
        {
            string file = Path.Combine(settingsFolder, "instance.xml");
            WaFFSHelper.SaveSettings(file, new waSettings { watchedfolder = "/data/in", pollingintervalminutes = 5, importconfigurationfile = "/data/import.xml", fulllogging = true, filelockattempts = 3, filelockintervalseconds = 2 });

            waSettings settings = WaFFSHelper.LoadSettings(file);

            Assert.Equal(new object[] { "/data/in", 5, "/data/import.xml", true, 3, 2 },
                new object[] { settings.watchedfolder, settings.pollingintervalminutes, settings.importconfigurationfile, settings.fulllogging, settings.filelockattempts, settings.filelockintervalseconds });
        }

        [Fact]
        public void AFileDroppedIntoTheWatchedFolderIsImportedAndDeleted()
        {
            string watched = AddFolderInstance("documents.xml", "Documents");
            service.Start();

            string dropped = Drop(watched, "invoice.txt");
            // The file's disappearance marks the import as done.
            TestSite.WaitFor(() => !File.Exists(dropped));
            service.Stop();

            Assert.False(File.Exists(dropped));
            Assert.Equal("content of invoice.txt", File.ReadAllText(Path.Combine(TestSite.Folder, "sites/import/Documents/invoice.txt")));
        }

        [Fact]
        public void AFileThatFailsToImportIsMovedToFailedBesideItsError()
        {
            // The list is named Missing; the file dropped there is expected under Failed.
            string watched = AddFolderInstance("missing.xml", "Missing");
            service.Start();

            string dropped = Drop(watched, "orphan.txt");
            // Waits for one subfolder under Failed holding two files: the dropped file and
            // error.txt.
            TestSite.WaitFor(() => Directory.Exists(Path.Combine(watched, "Failed")) && Directory.GetFiles(Directory.GetDirectories(Path.Combine(watched, "Failed")).Single()).Length == 2);
            service.Stop();

            string failed = Directory.GetDirectories(Path.Combine(watched, "Failed")).Single();
            Assert.Equal("content of orphan.txt", File.ReadAllText(Path.Combine(failed, "orphan.txt")));
            Assert.Contains("File Not Found", File.ReadAllText(Path.Combine(failed, "error.txt")));
            Assert.False(File.Exists(dropped));
        }

        [Fact]
        public void ASettingsFileThatDoesNotLoadIsLeftOutAndStopEndsTheOthers()
        {
            // An unclosed root element, so this settings file fails to load.
            File.WriteAllText(Path.Combine(settingsFolder, "a-broken.xml"), "<waSettings>");
            string watched = AddFolderInstance("b-documents.xml", "Documents");
            service.Start();

            string imported = Drop(watched, "before.txt");
            TestSite.WaitFor(() => !File.Exists(imported));
            service.Stop();
            // Dropped after Stop; two seconds later it must still be there and not imported, so
            // Stop also ended the instance that loaded.
            string kept = Drop(watched, "after.txt");
            Thread.Sleep(2000);

            Assert.False(File.Exists(imported));
            Assert.True(File.Exists(kept));
            Assert.False(File.Exists(Path.Combine(TestSite.Folder, "sites/import/Documents/after.txt")));
        }
    }
}
