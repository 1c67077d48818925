/*
 * Exercises the backup engine end to end in a temporary TestFolder. Each test runs real backups
 * into folder/Backups, then checks the ZIP names and contents, what is left on disk, the run
 * history, retention, archive verification, settings persistence and the import of an older INI
 * config. Plan gives every run the same destination, customer name and KeepCount 2. Left lists
 * everything in the destination, so stray files make an equality check fail. Paths turns run
 * results into a list sorted the same way, so the two can be compared directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FenroVik.Tests
{
    public class BackupTests
    {
        /// <summary>
        /// The name holds an apostrophe, an accented letter and an ampersand. The ZIP file name
        /// uses it through CustomerFileLabel, while the entry paths below use it exactly as
        /// written.
        /// </summary>
        const string Client = "Joe's Café & Bar";

        static BackupPlan Plan(TestFolder folder, params string[] sources)
        {
            // The retention test depends on KeepCount 2.
            return new BackupPlan { Sources = sources.ToList(), Destination = folder.Combine("Backups"), ClientName = Client, KeepCount = 2 };
        }

        /// <summary>Every file in the destination, so a leftover temp or partial file counts too.</summary>
        static string[] Left(TestFolder folder)
        {
            string destination = folder.Combine("Backups");
            // A destination that was never created counts as empty; the ordinal sort matches
            // Paths, so the arrays compare item by item.
            return Directory.Exists(destination) ? Directory.GetFiles(destination).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
        }

        static string[] Paths(params BackupResult[] results)
        {
            return results.Select(r => r.ArchivePath).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void BackUpNowWritesOneVerifiedZipOfEverySourceUnderTheCustomerFolder()
        {
            using (var folder = new TestFolder())
            {
                // The read-back check below compares all 3010 characters of this file.
                folder.Write("Shop/Data/Sub/sales.dat", new string('x', 3000) + "end of day");
                string single = folder.Write("Term/W_REG.INI", "[Register]");
                string state = folder.Combine("state");

                // The nested file is also listed on its own; the ZIP still holds it once.
                var result = BackupEngine.Run(Plan(folder, folder.Combine("Shop", "Data"), single, folder.Combine("Shop", "Data", "Sub", "sales.dat")), state, null);

                Assert.Equal("Completed", result.Status);
                Assert.Equal(result.ArchivePath, Assert.Single(Left(folder)));
                // The name must be the customer label, "_", a date and time, then ".zip". A run
                // named at 2031-03-04 21:45:07 must end in "_2031-03-04_214507.zip", which is
                // checked against NamedAt on the next line.
                var name = Regex.Match(Path.GetFileName(result.ArchivePath), "^" + Regex.Escape(BackupEngine.CustomerFileLabel(Client)) + @"_(\d{4}-\d{2}-\d{2}_\d{6})\.zip$");
                Assert.True(name.Success, result.ArchivePath);
                Assert.Equal(result.NamedAt.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture), name.Groups[1].Value);

                // Each source sits under the customer folder by its path below the drive root.
                string below = Client + "/" + folder.Path.Substring(Path.GetPathRoot(folder.Path).Length).Trim(Path.DirectorySeparatorChar).Replace('\\', '/') + "/";
                var expected = new Dictionary<string, string> { { below + "Shop/Data/Sub/sales.dat", new string('x', 3000) + "end of day" }, { below + "Term/W_REG.INI", "[Register]" } };
                using (var zip = new ZipArchive(File.OpenRead(result.ArchivePath), ZipArchiveMode.Read))
                {
                    // Comparing the sorted entry names means the twice-listed sales.dat must
                    // appear exactly once and no extra entry may exist.
                    Assert.Equal(expected.Keys.OrderBy(k => k, StringComparer.Ordinal), zip.Entries.Select(e => e.FullName).OrderBy(k => k, StringComparer.Ordinal));
                    foreach (var entry in zip.Entries)
                        using (var reader = new StreamReader(entry.Open()))
                            Assert.Equal(expected[entry.FullName], reader.ReadToEnd());
                }
                // The first history entry is expected to be this run. FileCount 2 counts the
                // distinct files, not the three sources.
                var latest = BackupEngine.History(state).First();
                Assert.Equal(result.Id, latest.Id);
                Assert.Equal("Completed", latest.Status);
                Assert.Equal(2, latest.FileCount);
            }
        }

        [Fact]
        public void RetentionKeepsTheChosenNumberOfCompletedCopies()
        {
            using (var folder = new TestFolder())
            {
                var plan = Plan(folder, folder.Write("Shop/sales.dat", "end of day"));
                string state = folder.Combine("state");

                // Usually all three fall within one second; each later one then takes the next "_n".
                var runs = Enumerable.Range(0, 3).Select(i => BackupEngine.Run(plan, state, null)).ToArray();

                Assert.All(runs, r => Assert.Equal("Completed", r.Status));
                Assert.All(runs, r => Assert.Matches("^" + Regex.Escape(BackupEngine.CustomerFileLabel(Client)) + @"_\d{4}-\d{2}-\d{2}_\d{6}(_\d+)?\.zip$", Path.GetFileName(r.ArchivePath)));
                // With KeepCount 2 only the two newest ZIPs may remain; the first run's ZIP must
                // be gone.
                Assert.Equal(Paths(runs[1], runs[2]), Left(folder));
                var history = BackupEngine.History(state);
                Assert.Equal(runs[2].Id, history[0].Id);
                // The deleted run stays in the history, marked as no longer held locally.
                Assert.False(history.Single(r => r.Id == runs[0].Id).LocalRetained);
            }
        }

        /// <summary>
        /// The second case removes a file after the ZIP was opened, so the failed ZIP must be deleted.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AMissingSourceFailsTheBackupAndLeavesNoZip(bool goneDuringTheRun)
        {
            using (var folder = new TestFolder())
            {
                folder.Write("Shop/a.dat", "a");
                string gone = folder.Write("Shop/b.dat", "b");
                string state = folder.Combine("state");
                Directory.CreateDirectory(folder.Combine("Backups"));
                // In the first case b.dat is gone before the run starts. In the second, the
                // progress callback deletes it when the run reports it is backing up the second
                // item.
                if (!goneDuringTheRun) File.Delete(gone);

                var result = BackupEngine.Run(Plan(folder, folder.Combine("Shop"), gone), state, m => { if (m.StartsWith("Backing up 2 of")) File.Delete(gone); });

                Assert.Equal("Failed", result.Status);
                // Backups was created beforehand, so this checks that a failed run leaves neither
                // a ZIP nor any temporary file in an existing folder.
                Assert.Empty(Left(folder));
                var recorded = Assert.Single(BackupEngine.History(state));
                Assert.Equal(result.Id, recorded.Id);
                Assert.Equal("Failed", recorded.Status);
                // The failure message must name the missing file.
                Assert.Contains("b.dat", recorded.Message);
            }
        }

        [Fact]
        public void CopiesWaitingForGoogleAreKeptAndCheckedBeforeUpload()
        {
            using (var folder = new TestFolder())
            {
                var plan = Plan(folder, folder.Write("Shop/sales.dat", "end of day"));
                plan.GoogleEnabled = true;
                plan.KeepCount = 1;
                string state = folder.Combine("state");
                var runs = Enumerable.Range(0, 4).Select(i => BackupEngine.Run(plan, state, null)).ToArray();
                // With Google enabled, a finished local copy reads "Local complete" rather than
                // "Completed".
                Assert.All(runs, r => Assert.Equal("Local complete", r.Status));
                BackupEngine.MarkUploaded(runs[1], state, "drive-1");
                BackupEngine.MarkUploaded(runs[2], state, "drive-2");

                // Runs retention with KeepCount 1 after runs[1] and runs[2] were marked uploaded.
                Assert.Empty(BackupEngine.ApplyRetention(plan, state));

                // Only uploaded copies count: the older one goes, and neither waiting copy is touched.
                Assert.Equal(Paths(runs[0], runs[2], runs[3]), Left(folder));

                // An untouched archive passes. A deleted one fails with "missing", and one whose
                // only entry was rewritten under the same name fails with "changed after it was
                // made".
                BackupEngine.VerifyStoredArchive(runs[3]);
                File.Delete(runs[0].ArchivePath);
                Assert.Contains("missing", Assert.Throws<InvalidOperationException>(() => BackupEngine.VerifyStoredArchive(runs[0])).Message);
                using (var zip = new ZipArchive(File.Open(runs[3].ArchivePath, FileMode.Open), ZipArchiveMode.Update))
                {
                    var entry = zip.Entries.Single();
                    string name = entry.FullName;
                    entry.Delete();
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write("end of day, edited");
                }
                Assert.Contains("changed after it was made", Assert.Throws<InvalidOperationException>(() => BackupEngine.VerifyStoredArchive(runs[3])).Message);
            }
        }

        [Fact]
        public void SavedSettingsLoadBackWithEveryValueAndDamagedOnesAreReported()
        {
            using (var folder = new TestFolder())
            {
                // Every property is given a value unlike its default, including the list, the
                // date, the weekday mask 42 and both flags.
                var plan = new BackupPlan { Sources = new List<string> { folder.Combine("Shop"), folder.Combine("Term", "W_REG.INI") }, ClientName = "Corner Shop", Destination = folder.Combine("Backups"), KeepCount = 12, GoogleEnabled = true, StartDate = new DateTime(2031, 3, 4), Time = "21:45", Frequency = "Weekly", WeekDays = 42, Account = @"SHOP\clerk", Wake = true, CatchUp = true };
                plan.Save(folder.Path);
                var loaded = BackupPlan.Load(folder.Path);

                // Lists are joined with "|" and other values use the invariant culture, so the
                // comparison does not depend on the machine's culture.
                Func<BackupPlan, System.Reflection.PropertyInfo, string> text = (p, property) => property.GetValue(p) is IEnumerable<string> list ? string.Join("|", list) : Convert.ToString(property.GetValue(p), CultureInfo.InvariantCulture);
                var defaults = BackupPlan.Defaults();
                foreach (var property in typeof(BackupPlan).GetProperties())
                {
                    // A value equal to the default would hide a field that Save or Load drops.
                    Assert.NotEqual(text(defaults, property), text(plan, property));
                    // Prefixing the property name makes a failure show which property did not
                    // survive Save and Load.
                    Assert.Equal(property.Name + "=" + text(plan, property), property.Name + "=" + text(loaded, property));
                }

                string saved = BackupPlan.ConfigPath(folder.Path);
                // Truncates the saved file to its first 200 characters; the file must be longer
                // than that, or Substring throws first.
                File.WriteAllText(saved, File.ReadAllText(saved).Substring(0, 200));
                Assert.StartsWith("The saved backup settings could not be read.", Assert.Throws<InvalidOperationException>(() => BackupPlan.Load(folder.Path)).Message);
            }
        }

        [Theory]
        [InlineData(@"""C:\Shop\Data"", C:\Shop\Data\Invoices, C:\Shop\Data2")]
        [InlineData(@"C:\Shop\Data\Invoices,C:\Shop\Data2, ""C:\Shop\Data""")]
        public void ImportReadsPathsAndClientNameAndKeepsNestedFoldersOnce(string sources)
        {
            using (var folder = new TestFolder())
            {
                // The config has a ";" comment line, two sections and a quoted client name, which
                // must come back without its quotes.
                string config = folder.Write("config.ini", "; old backup app\n[Paths]\nsource_folders = " + sources + "\nroot_backup_folder = " + folder.Combine("Backups") + "\n\n[Client Name]\nClient_name = \"Corner Shop\"\n");

                var plan = BackupTasks.ImportLegacyConfig(config);

                // The expected paths go through BackupEngine.FullPath, so they compare in the same
                // form the importer stores.
                Assert.Equal(new[] { @"C:\Shop\Data", @"C:\Shop\Data2" }.Select(BackupEngine.FullPath).OrderBy(p => p, StringComparer.Ordinal), plan.Sources.OrderBy(p => p, StringComparer.Ordinal));
                Assert.Equal(folder.Combine("Backups"), plan.Destination);
                Assert.Equal("Corner Shop", plan.ClientName);
            }
        }

        [Theory]
        [InlineData("[Paths]\nroot_backup_folder = C:\\Backups\n")]
        [InlineData("[Paths]\nsource_folders = C:\\Shop\n")]
        [InlineData("source_folders = C:\\Shop\nroot_backup_folder = C:\\Backups\n")]
        public void ImportRefusesAConfigWithoutBothPaths(string ini)
        {
            using (var folder = new TestFolder())
            {
                string config = folder.Write("config.ini", ini + "[Client Name]\nClient_name = Corner Shop\n");
                Assert.Equal("This config does not contain Paths / source_folders and root_backup_folder.", Assert.Throws<InvalidOperationException>(() => BackupTasks.ImportLegacyConfig(config)).Message);
            }
        }
    }
}
