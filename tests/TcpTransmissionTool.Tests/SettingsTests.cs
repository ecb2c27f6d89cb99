/*
 * Tests server settings persistence and the MySqlite layer behind it. SetServerInfo saves to
 * sqlite.data and rebinds the server, and a restarted Form2 reads the saved port back. Saving a
 * key twice overwrites it, queries by column handle quotes, dates and NULLs, and Query returns
 * nothing when the table's columns do not match the class. Each database test uses a new file in
 * the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using MySqlite;
using Newtonsoft.Json;
using Xunit;

namespace TcpTransmissionTool.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SetServerInfoIsSavedAndRestartsTheServer()
        {
            int newPort = Form2Host.FreePort();
            string dir;
            using (var host = new Form2Host(Form2Host.Local()))
            {
                dir = host.Dir;
                // SetServerInfo without an argument must change nothing, which the line count
                // below checks.
                host.Type("SetServerInfo");
                host.Type("SetServerInfo {\"Ip\":\"127.0.0.1\",\"Port\":" + newPort + "}");
                Assert.True(host.WaitForOutput("\"Port\":" + newPort));
                // the start pushes once, the call without an argument changes nothing
                Assert.Equal(2, host.Output.Split('\n').Count(l => l.StartsWith("({")));
                using (var client = Form2Host.Connect("127.0.0.2", newPort))
                {
                    // A successful connect shows the server is now listening on newPort.
                    Assert.True(client.Connected);
                }
            }
            // sqlite.data is read directly after the host is disposed, so the check is on what was
            // saved and not on the running settings.
            var saved = JsonConvert.DeserializeObject<ServerInfo>(SqliteKeyValues.Query(new DbHelper(Path.Combine(dir, "sqlite.data")))["ServerInfo"]);
            Assert.Equal(newPort, saved.Port);
            // Passing null skips seeding the database, so this host can only reach newPort through
            // the settings the first host saved.
            using (new Form2Host(null, dir))
            using (var client = Form2Host.Connect("127.0.0.2", newPort))
            {
                Assert.True(client.Connected);
            }
        }

        private static DbHelper NewDatabase()
        {
            var db = new DbHelper(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".data"));
            db.CreateDatabase();
            db.CreateTable(typeof(SqliteKeyValues));
            return db;
        }

        [Fact]
        public void SavingAKeyTwiceKeepsOneRowWithTheNewerValue()
        {
            DbHelper db = NewDatabase();
            Assert.True(SqliteKeyValues.Save(db, "ServerInfo", "old"));
            Assert.True(SqliteKeyValues.Save(db, "ServerInfo", "new"));
            var rows = db.Query(new SqliteKeyValues());
            // Assert.Single fails unless the second Save replaced the row.
            Assert.Equal("new", Assert.Single(rows).Value);
        }

        [Fact]
        public void QueryByNameQuotesAValueWithAQuote()
        {
            DbHelper db = NewDatabase();
            SqliteKeyValues.Save(db, "it's", "1");
            // "its" differs from "it's" only by the quote. A single match shows the quote was
            // escaped, not dropped or breaking the SQL.
            SqliteKeyValues.Save(db, "its", "2");
            Assert.Equal("1", Assert.Single(db.QueryByName(new SqliteKeyValues(), "Key", "it's")).Value);
        }

        [Fact]
        public void QueryByNameFindsADateAndNullReadsAsTheDefault()
        {
            DbHelper db = NewDatabase();
            db.CreateTable(typeof(Reading));
            var time = new DateTime(2026, 12, 14, 4, 5, 6);
            db.Insert(new Reading { Time = time, Value = 5 });
            // This row has NULL in both Time and Value.
            db.ExecuteSql("INSERT INTO Reading(Time) VALUES(NULL)");
            // Only the row with the given time matches, not the row with a NULL Time.
            Assert.Equal(5, Assert.Single(db.QueryByName(new Reading(), "Time", time)).Value);
            // The NULL Value reads back as 0, the default for int.
            Assert.Equal(0, db.Query(new Reading(), "where Value is null").Single().Value);
            Assert.True(db.DropTable("Reading"));
        }

        [Fact]
        public void QueryGivesAnEmptyListWhenTheColumnsDoNotMatchTheClass()
        {
            var db = new DbHelper(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".data"));
            db.CreateDatabase();
            // The table is created from the one-column class, so it lacks the Value column of the
            // real SqliteKeyValues.
            db.CreateTable(typeof(OneColumn.SqliteKeyValues));
            db.Insert(new OneColumn.SqliteKeyValues { Key = "a" });
            // The column mismatch gives an empty list rather than an exception.
            Assert.Empty(db.Query(new SqliteKeyValues()));
        }
    }

    public class Reading
    {
        /// <summary>
        /// The attributes give the column types, so the table holds a DATETIME column and an INT
        /// column.
        /// </summary>
        [SqliteColumn(Type = SqliteColumn.DATETIME)]
        public DateTime Time { get; set; }

        [SqliteColumn(Type = SqliteColumn.INT)]
        public int Value { get; set; }
    }
}

namespace TcpTransmissionTool.Tests.OneColumn
{
    // the settings table as an older class with one column less
    public class SqliteKeyValues
    {
        public string Key { get; set; }
    }
}
