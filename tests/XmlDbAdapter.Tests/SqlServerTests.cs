/*
 * Runs SqlAdapter and the SqlDbAdmin panel through Host.exe. Every test first copies the example
 * configurations into s.config.xml and a.config.xml, both aimed at a database named after the run
 * folder. Adapter commands go through s.config.xml, and panel presses, checks and dialog answers
 * go through a.config.xml. Data written in one run is checked in a later run by searching the
 * output text. EditSchema changes shop.schema.xml between runs to trigger upgrades.
 */
using System.IO;
using Xunit;

namespace XmlDbAdapter.Tests
{
    /// <summary>
    /// SqlAdapter and the SqlDbAdmin panel through Host.exe on the SQL Server stand-in (started by tests/run.sh),
    /// with example/sqlserver.config.xml (s.config.xml) and example/sqladmin.config.xml (a.config.xml) moved to a
    /// database of the test's own.
    /// </summary>
    public class SqlServerTests
    {
        const string A = "aaaaaaaa-0000-0000-0000-000000000001", B = "bbbbbbbb-0000-0000-0000-000000000002", O = "cccccccc-0000-0000-0000-000000000003";
        /// <summary>
        /// Unlike the inserts in the other files, this one supplies Number, and its paths quote the
        /// IDs.
        /// </summary>
        const string InsertA = "insert /Customers <Customer><ID>" + A + "</ID><Name>Ann</Name><Number>1</Number></Customer>";
        const string InsertO = "insert /Customers[ID='" + A + "']/Orders <Order><ID>" + O + "</ID><Item>Pen</Item><Qty>2</Qty></Order>";
        const string QueryO = "query /Customers[ID='" + A + "']/Orders fields=Item,Qty";

        static HostRun Setup(out string db)
        {
            var h = new HostRun();
            // The name is x plus the folder name after its xmldb-test- prefix, which gives each
            // run folder its own database. Substring requires the folder name to start with that
            // prefix; a shorter name throws.
            db = "x" + Path.GetFileName(h.Folder).Substring("xmldb-test-".Length);
            // Only the exact text <Database>shop< and <DbName>shop< is replaced. If that text were
            // absent, the copies would keep the shared shop database.
            File.WriteAllText(h.File("s.config.xml"), File.ReadAllText(h.File("sqlserver.config.xml")).Replace("<Database>shop<", "<Database>" + db + "<"));
            File.WriteAllText(h.File("a.config.xml"), File.ReadAllText(h.File("sqladmin.config.xml")).Replace("<DbName>shop<", "<DbName>" + db + "<"));
            return h;
        }

        /// <summary>
        /// A plain text replacement with no XML parsing. A from string that is not found leaves the
        /// file unchanged without any error.
        /// </summary>
        static void EditSchema(HostRun h, string from, string to)
        {
            File.WriteAllText(h.File("shop.schema.xml"), File.ReadAllText(h.File("shop.schema.xml")).Replace(from, to));
        }

        [Fact]
        public void AdapterMakesAndUpgradesTablesQueriesAndWrites()
        {
            var h = Setup(out _);
            // The update sets only Qty, so the query shows Status Open from the schema default
            // alongside Qty 5. Bob is InsertA with its ID and name swapped. Deleting Ann then
            // leaves Bob as the only customer.
            string o = h.Run("s.config.xml", InsertA, InsertO, "update /Customers[ID='" + A + "']/Orders[ID='" + O + "'] <Order><Qty>5</Qty></Order>",
                "query /Customers[ID='" + A + "']/Orders fields=Qty,Status", InsertA.Replace(A, B).Replace("Ann", "Bob"), "delete Customer /Customers[ID='" + A + "']", "query /Customers fields=Name");
            Assert.Contains("<Status>Open</Status>\n  <Qty>5</Qty>", o);
            Assert.Contains("<Sequence Count=\"1\">\n<Customer>\n  <Name>Bob</Name>", o);
            // A deep query pages its rows, and a start past the end gives none.
            o = h.Run("s.config.xml", "transfer /Customers start=0 rows=1", "transfer /Customers start=5 rows=1");
            Assert.Contains("<Sequence Count=\"1\">\n<Customer>", o);
            // EndsWith requires the start=5 page to be the last output and to be empty.
            Assert.EndsWith("<Sequence Count=\"0\">\n</Sequence>\n", o);
            // Raising Version makes the next load upgrade the tables, adding the Phone column
            // while Bob's row remains.
            EditSchema(h, "Version=\"1\"", "Version=\"2\"");
            EditSchema(h, "<Field ID=\"Number\"", "<Field ID=\"Phone\" Type=\"System.String\" Optional=\"true\" /><Field ID=\"Number\"");
            o = h.Run("s.config.xml", "update /Customers[ID='" + B + "'] <Customer><Phone>555</Phone></Customer>", "query /Customers fields=Phone");
            Assert.Contains("<Phone>555</Phone>", o);
        }

        [Fact]
        public void CreateDatabaseDropsAndCreatesAndReportsTheFailedStep()
        {
            var h = Setup(out string db);
            // Ann is inserted first so the database exists before the panel drops it.
            h.Run("s.config.xml", InsertA);
            // The first press drops and recreates the database. The second press, with drop off,
            // tries to create a database that now exists and must fail.
            string o = h.Run("a.config.xml", "check \"Drop Database First\" on", "check \"Create Database\" on", "press \"Create Database\"",
                "check \"Drop Database First\" off", "press \"Create Database\"");
            Assert.Contains("dialog: Confirm Delete AGAIN", o);
            Assert.Contains("error: Creating database on server: Error Creating database on server: database \"" + db + "\" already exists", o);
            // Exactly one error line is allowed, so the drop-and-create press raised none.
            Assert.Single(o.Split('\n'), l => l.StartsWith("error:"));
            // The recreated database is empty, so Ann did not survive the drop.
            Assert.Contains("<Sequence Count=\"0\">", h.Run("s.config.xml", "query /Customers"));
        }

        [Fact]
        public void DownloadSavesAFileXmlFileDbOpens()
        {
            var h = Setup(out _);
            h.Run("s.config.xml", InsertA, InsertO);
            Assert.Contains("dialog: Save Xml File", h.Run("a.config.xml", "press \"Download Database\""));
            // The downloaded file is opened with the XmlFileDb configuration, and the order must
            // be queryable there.
            string o = h.Run("xmlfiledb.config.xml", "open work-sqladmin/download.xml", QueryO);
            Assert.Contains("NoError", o);
            Assert.Contains("<Item>Pen</Item>", o);
        }

        [Fact]
        public void UploadLoadsAFileAndRefusesAnUnreadableOne()
        {
            var h = Setup(out _);
            File.WriteAllText(h.File("bad.xml"), "not xml");
            // A Shop document with Orders nested inside Customers, shaped like the database root.
            File.WriteAllText(h.File("d.xml"), "<Shop><Customers><ID>" + A + "</ID><Name>Ann</Name><Number>1</Number><Orders><ID>" + O
                + "</ID><Item>Pen</Item><Qty>2</Qty><Status>Open</Status></Orders></Customers></Shop>");
            // Each answer line sets the file the Open Xml File dialog returns for the press that
            // follows.
            string o = h.Run("a.config.xml", "answer \"Open Xml File\" " + h.File("bad.xml"), "press \"Upload Database\"",
                "answer \"Open Xml File\" " + h.File("d.xml"), "press \"Upload Database\"");
            Assert.Contains("error: Unable to read file", o);
            Assert.Contains("Database Upload Complete", o);
            Assert.Contains("<Item>Pen</Item>\n  <Qty>2</Qty>", h.Run("s.config.xml", QueryO));
        }

        [Fact]
        public void DeleteAllLeavesOnlyTheRoot()
        {
            var h = Setup(out _);
            h.Run("s.config.xml", InsertA, InsertO);
            Assert.Contains("dialog: Confirm Delete AGAIN", h.Run("a.config.xml", "press \"Delete All\""));
            string o = h.Run("s.config.xml", "query /", "query /Customers", "query /Customers/Orders");
            // The root query returns an empty Shop element, and both lists are empty.
            Assert.Contains("<Shop />\n<Sequence Count=\"0\">\n</Sequence>\n<Sequence Count=\"0\">", o);
        }

        [Fact]
        public void ApplyUpgradeChangesTheRootAndBackKeepingRecords()
        {
            var h = Setup(out _);
            h.Run("s.config.xml", InsertA, InsertO);
            // The version-1 schema is kept as shop1.xml so the second upgrade can return to it.
            File.Copy(h.File("shop.schema.xml"), h.File("shop1.xml"));
            EditSchema(h, "Version=\"1\"", "Version=\"2\"");
            // Version 2 adds a new root, Mall, whose Shops list holds the old Shop type.
            EditSchema(h, "Root=\"Shop\">", "Root=\"Mall\"><Type Name=\"Mall\"><PrimaryKey Field1=\"ID\" /><Field ID=\"ID\" Type=\"System.String\" Optional=\"true\" />"
                + "<Field ID=\"Shops\" ComplexType=\"Shop\" Sequence=\"true\" /></Type>");
            string o = h.Run("a.config.xml", "trace on", "press \"Apply Upgrade\"");
            File.Copy(h.File("shop1.xml"), h.File("shop.schema.xml"), true);
            o += h.Run("a.config.xml", "trace on", "press \"Apply Upgrade\"");
            Assert.DoesNotContain("error:", o);
            // Splitting on the success message yields three pieces only when it appears exactly
            // twice, once per press.
            Assert.Equal(3, o.Split(new[] { "SUCCESS: DATABASE UPGRADE SUCCEEDED" }, 0).Length);
            Assert.Contains("<Item>Pen</Item>", h.Run("s.config.xml", QueryO));
        }

        [Fact]
        public void UserSettingsOverrideThePanelsConnection()
        {
            var h = Setup(out string db);
            // The panel's own settings are changed to port 1 and database nodb. The userSettings
            // with OverrideDefaults carry the working server, database and login, so the run
            // succeeds only if the panel takes its connection from them.
            File.WriteAllText(h.File("a.config.xml"), File.ReadAllText(h.File("a.config.xml")).Replace("14330", "1").Replace(db, "nodb")
                .Replace("</host>", "<userSettings><OverrideDefaults>true</OverrideDefaults><Server>127.0.0.1,14330</Server><Database>" + db
                + "</Database><UserID>sa</UserID><Password>sa</Password></userSettings></host>"));
            string o = h.Run("a.config.xml", "check \"Create Database\" on", "press \"Create Database\"", "trace on", "press \"Apply Upgrade\"", "press \"Download Database\"");
            Assert.DoesNotContain("error:", o);
            Assert.Contains("UPGRADE SUCCEEDED", o);
            Assert.Contains("<Shop>", File.ReadAllText(h.File("work-sqladmin/download.xml")));
        }
    }
}
