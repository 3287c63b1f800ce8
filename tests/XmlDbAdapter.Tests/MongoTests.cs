/*
 * Drives MongoDBAdapter through HostRun. Setup writes a schema and config into a fresh run folder,
 * and Customer builds insert command lines. Each test sends its commands to Host.exe in one run
 * and reads the printed result sequences back by position with HostRun.Results and Col. Some tests
 * write documents straight into the App(h) + "_DBB3" database with the MongoDB driver before a
 * run, to create state the adapter must handle. Tests that start Host.exe twice on one folder
 * reuse that database, so the second run sees the first run's data.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace XmlDbAdapter.Tests
{
    /// <summary>
    /// MongoDBAdapter jobs through Host.exe on the MongoDB stand-in (started by tests/run.sh on MONGOD_PORT,
    /// default 27017). Each test has a database of its own, named after its config's appName.
    /// </summary>
    public class MongoTests
    {
        /// <summary>
        /// Record IDs, written into commands as text and parsed with new Guid(...) for the
        /// documents inserted directly.
        /// </summary>
        const string A = "aaaaaaaa-0000-0000-0000-000000000001", B = "bbbbbbbb-0000-0000-0000-000000000002", C = "cccccccc-0000-0000-0000-000000000003";
        /// <summary>
        /// Used both for the adapter's ConnectionString and for the direct MongoServer connections,
        /// so they reach the same server.
        /// </summary>
        static readonly string Port = Environment.GetEnvironmentVariable("MONGOD_PORT") ?? "27017";
        /// <summary>
        /// Customer has a unique Name key, an AutoPK Number, a default sort by ascending Name and
        /// mapping support with two location fields. Order's Status is limited to OrderStatus and
        /// defaults to Open. Visit links to /Customers and raises NoVisits on insert.
        /// </summary>
        const string Schema = @"<Schema Root='Shop'>
  <Restriction ID='OrderStatus'><Enum ID='Shipped' /><Enum ID='Open' /></Restriction>
  <Type Name='Shop'><Field ID='Customers' ComplexType='Customer' Sequence='true' /><Field ID='Visits' ComplexType='Visit' Sequence='true' /></Type>
  <Type Name='Customer'>
    <Features SupportsMapping='true' /><PrimaryKey Field1='ID' /><Key Unique='true' Field1='Name' /><Sort ColumnID='Name' Direction='Ascending' />
    <Field ID='ID' Type='System.String' /><Field ID='Name' Type='System.String' /><Field ID='Number' Type='System.Int32' Optional='true' Special='AutoPK' />
    <Field ID='_LocLongitude' Type='System.Double' Optional='true' /><Field ID='_LocLatitude' Type='System.Double' Optional='true' />
    <Field ID='Orders' ComplexType='Order' Sequence='true' />
  </Type>
  <Type Name='Order'>
    <PrimaryKey Field1='ID' /><Field ID='ID' Type='System.String' /><Field ID='Item' Type='System.String' />
    <Field ID='Qty' Type='System.Int32' Optional='true' /><Field ID='Status' Restriction='OrderStatus' Default='Open' Type='System.String' />
  </Type>
  <Type Name='Visit' OnInsert='NoVisits'>
    <PrimaryKey Field1='ID' /><Field ID='ID' Type='System.String' /><Field ID='Customer' Type='System.String' ForeignLink='/Customers' /><Field ID='Note' Type='System.String' />
  </Type>
</Schema>";

        /// <summary>A run folder with the test schema and m.config.xml (hostXml added) on a database of its own.</summary>
        static HostRun Setup(string hostXml = "")
        {
            var h = new HostRun();
            File.WriteAllText(h.File("m.schema.xml"), Schema);
            // hostXml goes before the component, so a test can declare host elements such as
            // events.
            File.WriteAllText(h.File("m.config.xml"), "<host appName='" + App(h) + "'><schema name='m'>m.schema.xml</schema>" + hostXml
                + "<component type='XmlDbAdapter.MongoDBAdapter'><DatabaseSchemaRef>m</DatabaseSchemaRef><ConnectionString>mongodb://127.0.0.1:"
                + Port + "</ConnectionString></component></host>");
            return h;
        }

        /// <summary>
        /// A folder named "xmldb-test-" plus a GUID gives "Mxmldbtest" plus the GUID, so each run
        /// folder has its own name.
        /// </summary>
        static string App(HostRun h) { return "M" + Path.GetFileName(h.Folder).Replace("-", ""); }

        static string Customer(string id, string name, string geo = "")
        {
            // geo is raw XML placed after Name, used to pass the two location fields.
            return "insert /Customers <Customer><ID>" + id + "</ID><Name>" + name + "</Name>" + geo + "</Customer>";
        }


        [Fact]
        public void LoadConnectsAndReconcilesIndexes()
        {
            var h = Setup();
            string o = h.Run("m.config.xml", "timer", Customer(A, "Ann", "<_LocLongitude>1</_LocLongitude><_LocLatitude>1</_LocLatitude>"),
                Customer(B, "Bob"), "query /Customers near=0,0 fields=Name", "features", "schema");
            // Only Ann has a location, so the near query lists her alone.
            Assert.Equal("Ann", HostRun.Col(HostRun.Results(o)[0], "Name"));
            Assert.Contains("GeoSpatialIndexing=true LocklessWrites=true", o);
            Assert.Contains("root Shop", o);
            // Restart without mapping and with another default sort: the 2d and old sort indexes are dropped.
            File.WriteAllText(h.File("m.schema.xml"), Schema.Replace("<Features SupportsMapping='true' />", "").Replace("'Name' Direction='Ascending'", "'Number' Direction='Descending'"));
            o = h.Run("m.config.xml", "timer", "query /Customers fields=Name", "query /Customers near=0,0");
            Assert.DoesNotContain("error: timer", o);
            // Bob was inserted second, so his AutoPK Number is higher and the new descending
            // Number sort lists him first.
            Assert.Equal("Bob,Ann", HostRun.Col(HostRun.Results(o)[0], "Name"));
            // With SupportsMapping gone, the near query prints an error instead of results.
            Assert.Contains("error: Cannot perform geospatial query without mapping", o);
        }

        [Fact]
        public void RecoveryRollsBackAnEarlierRunsTransaction()
        {
            var h = Setup();
            // This run begins a transaction and inserts Zed under A, but never commits.
            h.Run("m.config.xml", "timer", "begin", Customer(A, "Zed"));
            string o = h.Run("m.config.xml", "timer", Customer(B, "Zed"), "query /Customers fields=ID");
            // Zed is reused under the unique Name key and only B is listed, so the earlier run's
            // insert did not remain.
            Assert.Equal(B, HostRun.Col(HostRun.Results(o)[0], "ID"));
        }

        [Fact]
        public void RecoveryFinishesACommitLeftLockedWithoutOwner()
        {
            var h = Setup();
            // The planted document is committed but still locked by "T" with a COMMIT operation
            // and an old __ServerStart.
            MongoServer.Create("mongodb://127.0.0.1:" + Port).GetDatabase(App(h) + "_DBB3").GetCollection("Customer").Insert(new BsonDocument {
                { "ID", new Guid(A) }, { "Name", "Old" }, { "_Field", "Customers" }, { "_Path", "Customers|" + A + "/" }, { "__Committed", true },
                { "__Locked", "T" }, { "__Operation", "COMMIT" }, { "__ServerStart", new DateTime(2000, 1, 1) } });
            // A transaction's reader waits for locks: the lock must be gone.
            string o = h.Run("m.config.xml", "timer", "begin", Customer(B, "New"), "query /Customers fields=Name");
            // Old stays, and the transaction reads it next to New, which the comment above ties to
            // the lock being released.
            Assert.Equal("New,Old", HostRun.Col(HostRun.Results(o)[0], "Name"));
        }

        [Fact]
        public void QuerySessionAnswersEachKindOfRequest()
        {
            string o = Setup().Run("m.config.xml", "timer", Customer(A, "Ann", "<_LocLongitude>1</_LocLongitude><_LocLatitude>1</_LocLatitude>"),
                Customer(B, "Bob", "<_LocLongitude>5</_LocLongitude><_LocLatitude>5</_LocLatitude>"),
                "insert /Customers[ID=" + A + "]/Orders <Order><Item>Pen</Item><Qty>2</Qty></Order>",
                "insert /Customers[ID=" + A + "]/Orders <Order><Item>Ink</Item><Qty>3</Qty><Status>Shipped</Status></Order>",
                "insert /Customers[ID=" + B + "]/Orders <Order><Item>Cap</Item><Qty>7</Qty></Order>",
                "insert /Visits <Visit><Customer>Ann|/Customers[ID=" + A + "]</Customer><Note>v1</Note></Visit>",
                "query /Customers[ID=" + A + "] fields=Name",
                "query / descendants=Customer fields=Name,Count(Orders)",
                "query /Customers[ID=" + A + "] descendants=Order fields=Item sort=Status",
                "query /Customers descendants=Order fields=Item sort=Item rows=1 start=1",
                "query /Customers[ID=" + A + "] descendants=Order fields=Group(Status),Sum(Qty)",
                "query /Customers[ID=" + A + "] descendants=Order fields=Group(Status),Sum(Qty) start=2",
                "query /Customers[ID=" + A + "]/Orders fields=Count(Qty)",
                "query /Customers[ID=" + A + "] backlinks=Visit.Customer fields=Note",
                "query /Customers geo=0,0,3,3 fields=Name",
                "query /Customers near=5,5 fields=Name");
            // Results come back in command order: index 0 is the first query.
            XElement[] r = HostRun.Results(o);
            Assert.Equal("Ann", (string)r[0].Element("Name"));
            // Count(Orders) per customer: Ann has Pen and Ink, Bob has Cap.
            Assert.Equal("Ann 2,Bob 1", HostRun.Col(r[1], "Name", "Orders"));
            // Ink (Shipped) comes before Pen (Open), the order in which the OrderStatus
            // restriction lists its values, not the alphabetical one.
            Assert.Equal("Ink,Pen", HostRun.Col(r[2], "Item"));
            // All orders sorted by Item are Cap, Ink, Pen; start=1 with rows=1 takes the second,
            // Ink.
            Assert.Equal("Ink", HostRun.Col(r[3], "Item"));
            // Group order is not fixed, so the rows are sorted before comparing: Open 2 is Pen,
            // Shipped 3 is Ink.
            Assert.Equal("Open 2,Shipped 3", string.Join(",", HostRun.Col(r[4], "Status", "Qty").Split(',').OrderBy(x => x)));
            // start=2 skips both groups and leaves an empty sequence.
            Assert.Empty(r[5].Elements());
            Assert.Equal("2", HostRun.Col(r[6], "Qty"));
            // The only Visit links to Ann, so the backlink query finds v1.
            Assert.Equal("v1", HostRun.Col(r[7], "Note"));
            // The box from 0,0 to 3,3 holds Ann at 1,1 but not Bob at 5,5.
            Assert.Equal("Ann", HostRun.Col(r[8], "Name"));
            // From 5,5, Bob is nearest and Ann follows.
            Assert.Equal("Bob,Ann", HostRun.Col(r[9], "Name"));
        }

        [Fact]
        public void WritesValidateCountDefaultCascadeAndReportDuplicates()
        {
            // The NoVisits event is set to cancel with the text "closed", so the Visit insert
            // fails.
            var h = Setup("<event name='NoVisits' do='cancel'>closed</event>");
            string o = h.Run("m.config.xml", "timer", Customer(A, "Ann"), Customer(B, "Bob"), Customer(C, "Ann"),
                "insert /Customers <Customer><Number>5</Number></Customer>",
                "insert /Customers[ID=" + A + "]/Orders <Order><Item>Pen</Item></Order>",
                "insert /Visits <Visit><Customer>Ann|/Customers[ID=" + A + "]</Customer><Note>v</Note></Visit>",
                "update /Customers[ID=" + A + "] <Customer><Name>Anna</Name></Customer>",
                "query /Customers fields=Name,Number", "query / descendants=Order fields=Status", "query /Visits",
                "delete Customer /Customers[ID=" + A + "]", "query / descendants=Order", "query /Customers fields=Name");
            // C reuses the name Ann and breaks the unique Name key.
            Assert.Contains("failed: INSERR: A record with that value already exists", o);
            // The customer with only a Number lacks the required Name.
            Assert.Contains("failed: The Name field is missing", o);
            Assert.Contains("failed: NoVisits: closed", o);
            XElement[] r = HostRun.Results(o);
            // Both failed inserts add nothing; Ann and Bob get Numbers 1 and 2, and Ann's rename
            // shows.
            Assert.Equal("Anna 1,Bob 2", HostRun.Col(r[0], "Name", "Number"));
            // Pen was inserted without a Status and takes the default.
            Assert.Equal("Open", HostRun.Col(r[1], "Status"));
            // After A is deleted, the visit query shows 0 (the insert was cancelled), the order
            // query 0 (Pen went with Ann) and the customer query 1 (Bob).
            Assert.Equal("0,0,1", string.Join(",", r.Skip(2).Select(s => s.Elements().Count())));
        }

        [Fact]
        public void TransactionsCommitAbortAndSeeTheirOwnWrites()
        {
            var h = Setup();
            // Bob is stored directly, outside every transaction.
            MongoCollection<BsonDocument> customers = MongoServer.Create("mongodb://127.0.0.1:" + Port).GetDatabase(App(h) + "_DBB3").GetCollection("Customer");
            // Bob carries the same bookkeeping fields as the document planted in the recovery
            // test, minus the lock fields.
            customers.Insert(new BsonDocument { { "ID", new Guid(B) }, { "Name", "Bob" }, { "_Field", "Customers" }, { "_Path", "Customers|" + B + "/" }, { "__Committed", true } });
            string o = h.Run("m.config.xml", "timer", Customer(A, "Ann"), "begin",
                "update /Customers[ID=" + A + "] <Customer><Name>Anna</Name></Customer>", Customer(C, "Cid"),
                "update /Customers[ID=" + C + "] <Customer><Name>Cyd</Name></Customer>", "query /Customers fields=Name", "commit",
                "query /Customers fields=Name", "begin", "delete Customer /Customers[ID=" + C + "]",
                "update /Customers[ID=" + A + "] <Customer><Name>Zoe</Name></Customer>", "query /Customers fields=Name", "abort",
                "query /Customers fields=Name");
            // Inside the first transaction its own rename and insert show, and commit keeps them.
            // The second transaction sees its own delete of Cyd and rename to Zoe, and abort
            // restores the committed names.
            Assert.Equal("Anna,Bob,Cyd|Anna,Bob,Cyd|Bob,Zoe|Anna,Bob,Cyd", string.Join("|", HostRun.Results(o).Select(s => HostRun.Col(s, "Name"))));
            // Commit and abort lock only the transaction's own records: Bob was never stamped.
            Assert.False(customers.FindOneAs<BsonDocument>(MongoDB.Driver.Builders.Query.EQ("Name", "Bob")).Contains("__Locked"));
        }
    }
}
