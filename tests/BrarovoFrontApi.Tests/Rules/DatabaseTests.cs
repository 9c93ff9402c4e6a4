/*
 * Tests the SQLite file rules for a cash box. SqliteDatabasePathResolver names a cash box's
 * database in the plug-in's data folder and finds that cash box's databases left by older plug-in
 * versions in sibling folders. PreviousDatabaseImporter copies their rows into the current
 * database and handles each source only once. Each test works in its own temp root, filled with
 * folders named by the plug-in prefix plus a version, with the plug-in context reset first.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.WebKassaKzPlugin.Models;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql;
using LinqToDB;
using Xunit;

namespace BrarovoFrontApi.Tests.Rules
{
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// Sibling folders count as plug-in versions only when their names start with this prefix.
        /// </summary>
        private const string Plugin = "Brarovo.Front.Api.WebKassaKzPlugin.";
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "brarovo-rules", Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with a reset plug-in
        /// context and a new temp root.
        /// </summary>
        public DatabaseTests() => PluginContext.Reset();

        public void Dispose()
        {
            // An IOException while deleting is ignored, so a failed clean-up does not fail the
            // test.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

        private static string Touch(string folder, string file)
        {
            var path = Path.Combine(folder, file);
            // The files are empty; the resolver test needs only their names.
            File.WriteAllText(path, "");
            return path;
        }

        [Fact]
        public void ResolverNamesTheCashBoxFileAndFindsOlderPluginVersionsInSiblingFoldersOldestFirst()
        {
            var current = Folder(Plugin + "2.0.0");
            Touch(current, "SN1_001.db");
            // The version is read as 1.10.0 from this folder name, as the assertion below shows.
            var v1_10 = Touch(Folder(Plugin + "V2Preview3.1.10.0"), "SN1_001.db");
            var v1_9 = Folder(Plugin + "1.9.0");
            var v1_9a = Touch(v1_9, "SN1_001.db");
            var v1_9b = Touch(v1_9, "SN1_002.db");
            // None of these is a source: a copy with a different name, a file of cash box SN10,
            // another plug-in's folder, and a prefixed folder without a version.
            Touch(v1_9, "SN1_old.copy.db");
            Touch(v1_9, "SN10_001.db");
            Touch(Folder("OtherPlugin.1.0.0"), "SN1_001.db");
            Touch(Folder(Plugin + "Backup"), "SN1_001.db");

            Assert.Equal(Path.Combine(current, "SN1_001.db"), SqliteDatabasePathResolver.Resolve(current, "SN1"));
            // A blank cash box number or an empty folder makes Resolve throw ArgumentException.
            // EnumerateSourceDatabases instead returns an empty list for an empty cash box number.
            Assert.Throws<ArgumentException>(() => SqliteDatabasePathResolver.Resolve(current, " "));
            Assert.Throws<ArgumentException>(() => SqliteDatabasePathResolver.Resolve("", "SN1"));

            var sources = SqliteDatabasePathResolver.EnumerateSourceDatabases(current, "SN1");

            // Versions compare as numbers (1.9 before 1.10); the current folder and other names are left out.
            Assert.Equal(new[] { v1_9a, v1_9b, v1_10 }, sources.Select(s => s.Path));
            Assert.Equal(new[] { new Version(1, 9, 0), new Version(1, 9, 0), new Version(1, 10, 0) }, sources.Select(s => s.PluginVersion));
            Assert.Empty(SqliteDatabasePathResolver.EnumerateSourceDatabases(current, ""));
        }

        [Fact]
        public void ImporterCopiesAnOlderDatabaseOnceAndRecordsUnreadableOnes()
        {
            var logger = new PluginLogger();
            var orderId = Guid.NewGuid();
            using (var old = DbContext.OpenFile(logger, Path.Combine(Folder(Plugin + "1.0.0"), "SN1_001.db")))
            {
                // E1 belongs to the order whose prepayment operation is imported too; E2 already
                // exists, unfinished, in the target.
                old.Insert(new FiscalResultCache { ExternalCheckNumber = "E1", IsFinal = true, OrderId = orderId, CheckNumber = "CN1" });
                old.Insert(new FiscalResultCache { ExternalCheckNumber = "E2", IsFinal = true, CheckNumber = "CN2" });
                old.Insert(new PrepaymentFiscalOperation { ExternalCheckNumber = "1-P-PREPAY", OrderId = orderId, CashSum = 500m, FlowType = FiscalOperationFlowType.PrepaymentPayment });
                // Of these three requests only C1 comes over: E1's cheque is already fiscalised
                // and C2 is already sent.
                old.Insert(new RequestCache { CorrelationId = "C1", IsSent = false, CreatedDateTime = DateTime.Now });
                old.Insert(new RequestCache { CorrelationId = "E1", IsSent = false, CreatedDateTime = DateTime.Now });
                old.Insert(new RequestCache { CorrelationId = "C2", IsSent = true, CreatedDateTime = DateTime.Now });
                old.Insert(new DeadLetterQueue { ExternalCheckNumber = "D1", CreatedDateTime = DateTime.Now });
            }
            // 4096 bytes of text are not a SQLite database, so this source fails to import.
            File.WriteAllText(Path.Combine(Folder(Plugin + "1.5.0"), "SN1_001.db"), new string('x', 4096));

            using var target = DbContext.OpenFile(logger, Path.Combine(Folder(Plugin + "2.0.0"), "SN1_001.db"));
            target.Insert(new FiscalResultCache { ExternalCheckNumber = "E2", IsFinal = false });

            var first = PreviousDatabaseImporter.Import(target, "SN1", logger);

            // Two sources are found: 1.0.0 is imported and 1.5.0 fails.
            Assert.Equal((2, 1, 1, 0), (first.Sources, first.Imported, first.Failed, first.Skipped));
            // Only E1 counts as an inserted fiscal result; E2 is completed in place.
            Assert.Equal((1, 1, 1, 1), (first.FiscalResultInserted, first.PrepaymentInserted, first.RequestCacheInserted, first.DlqInserted));
            // E2 was already in the target unfinished: the older database's final result completes it.
            Assert.Equal(new[] { ("E1", true, "CN1"), ("E2", true, "CN2") },
                target.FiscalResultCacheTable.OrderBy(x => x.ExternalCheckNumber).AsEnumerable().Select(x => (x.ExternalCheckNumber, x.IsFinal, x.CheckNumber)));
            Assert.Equal(orderId, target.PrepaymentFiscalOperationTable.Single().OrderId);
            // Only unsent requests come over, and not one whose cheque is already fiscalised (E1).
            Assert.Equal("C1", target.RequestCacheTable.Single().CorrelationId);
            Assert.Equal("D1", target.DeadLetterQueueTable.Single().ExternalCheckNumber);
            // Each source gets one import log row, whether it succeeded or failed.
            Assert.Equal(new[] { "Failed", "Success" }, target.ImportLogTable.Select(x => x.Status).OrderBy(x => x).ToArray());

            var second = PreviousDatabaseImporter.Import(target, "SN1", logger);

            // On the second run both sources are skipped, the failed one included, and no rows or
            // log entries are added.
            Assert.Equal((2, 0, 0, 2), (second.Sources, second.Imported, second.Failed, second.Skipped));
            Assert.Equal(2, target.FiscalResultCacheTable.Count());
            Assert.Equal(1, target.RequestCacheTable.Count());
            Assert.Equal(2, target.ImportLogTable.Count());
        }
    }
}
