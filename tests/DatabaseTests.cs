/*
 * Builds databases on fresh temp files and checks what the constructor does: a new file gets its
 * tables and one server-config row of defaults, and a reopened file has its stored config
 * rewritten.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DraviLin.DataStore;
using DraviLin.Model;
using Xunit;

namespace MelsaTix.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// A new file name per call, so no test shares a database with another.
        /// </summary>
        static string NewFile() => Path.Combine(Path.GetTempPath(), "melsatix-" + Guid.NewGuid().ToString("N") + ".db3");

        [Fact]
        public async Task NewFileCreatesTablesAndStoresServerDefaults()
        {
            var db = new MelsaTixDatabase(NewFile());
            var defaults = new ServerConfig();
            Assert.Equal(defaults.PrimaryUrl, db.ServerConfigData.PrimaryUrl);
            Assert.Equal(defaults.SecondaryUrl, db.ServerConfigData.SecondaryUrl);
            var stored = await db.Database.Table<ServerConfigData>().ToListAsync();
            Assert.Single(stored);
            foreach (var table in new[] { "OrderData", "OrderStopData", "LineItemData", "ContractorData", "SettingsData", "CompliancePhotoData" })
            {
                // sqlite_master has one row per table, so a count of 1 means the table exists.
                Assert.Equal(1, await db.Database.ExecuteScalarAsync<int>("select count(*) from sqlite_master where type='table' and name=?", table));
            }
        }

        [Fact]
        public async Task ReopenedResetsAddressWithoutHttpsAndRefreshesBuildDate()
        {
            var file = NewFile();
            var first = new MelsaTixDatabase(file);
            var row = first.ServerConfigData;
            row.PrimaryUrl = "http://plain.example";
            row.SecondaryUrl = "https://kept.example";
            row.BuildDate = new DateTime(2001, 1, 1);
            await first.Database.UpdateAsync(row);

            // A second instance on the same file restores the plain-http primary and the old build
            // date to defaults but keeps the https secondary.
            var second = new MelsaTixDatabase(file);
            var defaults = new ServerConfig();
            Assert.Equal(defaults.PrimaryUrl, second.ServerConfigData.PrimaryUrl);
            Assert.Equal("https://kept.example", second.ServerConfigData.SecondaryUrl);
            Assert.Equal(defaults.BuildDate, second.ServerConfigData.BuildDate);
            // Read back from the table, so the reset is stored, not only held in memory.
            var stored = await second.Database.Table<ServerConfigData>().FirstAsync();
            Assert.Equal(defaults.PrimaryUrl, stored.PrimaryUrl);
        }
    }
}
