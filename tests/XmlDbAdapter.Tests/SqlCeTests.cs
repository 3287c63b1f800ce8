/*
 * Drives the SqlCeAdapter through Host.exe runs. Every test first calls Setup to write its own
 * schema, then passes host commands built by the Customer, Order, Tag and Assoc helpers. Each run
 * returns the host's output text. The tests either search that text for messages or pick out
 * result sequences with HostRun.Results and compare them as flattened strings from HostRun.Col.
 * The tests cover table creation and upgrade, the query forms, write rules, the transaction log's
 * round trip on the timer, and the reports.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace XmlDbAdapter.Tests
{
    /// <summary>
    /// SqlCeAdapter jobs through Host.exe with example/sqlce.config.xml on the SQL Server Compact stand-in
    /// (PostgreSQL, started by tests/run.sh). The test schema replaces shop.schema.xml; each test's folder
    /// holds a database of its own.
    /// </summary>
    public class SqlCeTests
    {
        /// <summary>
        /// Fixed IDs used both for customers and for tags, so later commands can address a known
        /// record by an ID=... path.
        /// </summary>
        const string A = "aaaaaaaa-0000-0000-0000-000000000001", B = "bbbbbbbb-0000-0000-0000-000000000002", C = "cccccccc-0000-0000-0000-000000000003";
        /// <summary>
        /// Version 1 of the test schema. Customer has a unique key on Name, a Number counter and an
        /// optional Referrer path that the backlinks queries follow through FLinkRefs. Order.Status
        /// is limited to OrderStatus and defaults to Open. The tests rewrite this text with
        /// Replace, so the substrings Version='1', Field1='Name' /&gt; and &lt;Field ID='Number'
        /// must stay exactly as written.
        /// </summary>
        const string Schema = @"<Schema Root='Shop' Version='1'>
  <Restriction ID='OrderStatus'><Enum ID='Shipped' SortValue='0' /><Enum ID='Open' SortValue='1' /></Restriction>
  <Type Name='Shop'><PrimaryKey Field1='ID' /><Field ID='ID' Type='System.String' Optional='true' />
    <Field ID='Customers' ComplexType='Customer' Sequence='true' /><Field ID='Info' ComplexType='Info' />
    <Field ID='Tags' ComplexType='Tag' Sequence='true' IsTagList='true' AssociatedTagsField='Assoc' /></Type>
  <Type Name='Customer' Counters='Number' DisplayExpression='Name' FLinkRefs='Customer.Referrer'>
    <PrimaryKey Field1='ID' /><Key Unique='true' Field1='Name' /><Sort ColumnID='Name' Direction='Ascending' />
    <Field ID='ID' Type='System.String' /><Field ID='Name' Type='System.String' /><Field ID='Number' Type='System.Int32' />
    <Field ID='Referrer' Type='System.String' Optional='true' ForeignLink='/Customers' /><Field ID='Orders' ComplexType='Order' Sequence='true' />
  </Type>
  <Type Name='Order'>
    <PrimaryKey Field1='ID' /><Field ID='ID' Type='System.String' /><Field ID='Item' Type='System.String' />
    <Field ID='Qty' Type='System.Int32' Optional='true' /><Field ID='Status' Restriction='OrderStatus' Default='Open' Type='System.String' />
  </Type>
  <Type Name='Info'><PrimaryKey Field1='ID' /><Field ID='ID' Type='System.String' /><Field ID='Text' Type='System.String' /></Type>
  <Type Name='Tag'><PrimaryKey Field1='ID' /><Field ID='ID' Type='System.String' /><Field ID='Name' Type='System.String' Optional='true' />
    <Field ID='Target' Type='System.String' Optional='true' Special='TagReference' ForeignLink='/Tags' />
    <Field ID='Tags' ComplexType='Tag' Sequence='true' IsTagList='true' AssociatedTagsField='Assoc' /><Field ID='Assoc' ComplexType='Tag' Sequence='true' /></Type>
</Schema>";

        /// <summary>
        /// Makes a fresh run folder and writes Schema as its shop.schema.xml, replacing any file of
        /// that name.
        /// </summary>
        static HostRun Setup()
        {
            var h = new HostRun();
            File.WriteAllText(h.File("shop.schema.xml"), Schema);
            return h;
        }

        /// <summary>
        /// Number is left out so the counter fills it. A referrer becomes a Referrer path of the
        /// form x|/Customers[ID=...]. With a null referrer the element is omitted, leaving Referrer
        /// empty.
        /// </summary>
        static string Customer(string id, string name, string referrer = null)
        {
            return "insert /Customers <Customer><ID>" + id + "</ID><Name>" + name + "</Name>" + (referrer == null ? "" : "<Referrer>x|/Customers[ID=" + referrer + "]</Referrer>") + "</Customer>";
        }

        /// <summary>
        /// No order ID is given. Status is always written: Open unless the caller passes another
        /// OrderStatus value.
        /// </summary>
        static string Order(string customer, string item, int qty, string status = "Open")
        {
            return "insert /Customers[ID=" + customer + "]/Orders <Order><Item>" + item + "</Item><Qty>" + qty + "</Qty><Status>" + status + "</Status></Order>";
        }


        static string Tag(string id, string name) { return "insert /Tags <Tag><ID>" + id + "</ID><Name>" + name + "</Name></Tag>"; }

        /// <summary>
        /// Adds an Assoc record whose Target points at another tag by path, which gives the first
        /// tag an associated tag.
        /// </summary>
        static string Assoc(string tag, string target) { return "insert /Tags[ID=" + tag + "]/Assoc <Tag><Target>x|/Tags[ID=" + target + "]</Target></Tag>"; }

        [Fact]
        public void LoadCreatesTheTablesAndUpgradesThemKeepingTheData()
        {
            var h = Setup();
            // The query runs before any insert and must return an empty sequence, so the tables
            // exist as soon as the schema loads.
            string o = h.Run("sqlce.config.xml", "query /Customers", Customer(A, "Ann"), Order(A, "Pen", 1));
            Assert.Contains("<Sequence Count=\"0\">", o);
            // The same schema again leaves the tables as they are.
            Assert.Equal("Ann", HostRun.Col(HostRun.Results(h.Run("sqlce.config.xml", "query /Customers fields=Name"))[0], "Name"));
            // Version 2 adds a field and widens the unique key to Name and Number.
            File.WriteAllText(h.File("shop.schema.xml"), Schema.Replace("Version='1'", "Version='2'").Replace("Field1='Name' />", "Field1='Name' Field2='Number' />")
                .Replace("<Field ID='Number'", "<Field ID='Phone' Type='System.String' Optional='true' /><Field ID='Number'"));
            // Under version 2, a second Ann is accepted because the unique key now spans Name and
            // Number and the counter gives her Number 2. The first Ann's row takes the new Phone
            // value.
            o = h.Run("sqlce.config.xml", Customer(B, "Ann"), "update /Customers[ID=" + A + "] <Customer><Phone>555</Phone></Customer>",
                "query /Customers fields=Name,Number,Phone,Count(Orders) sort=Number");
            // The rows are sorted by Number. The first Ann keeps Number 1 and her one order. The
            // second has an empty Phone, hence the double space, and 0 orders.
            Assert.Equal("Ann 1 555 1,Ann 2  0", HostRun.Col(HostRun.Results(o)[0], "Name", "Number", "Phone", "Orders"));
        }

        [Fact]
        public void QuerySessionAnswersEachKindOfRequest()
        {
            // Bob and Cid both refer to Ann. The inserts give no result sequences, so r[i] below
            // follows the order of the query lines.
            string o = Setup().Run("sqlce.config.xml", Customer(A, "Ann"), Customer(B, "Bob", A), Customer(C, "Cid", A),
                Order(A, "Pen", 2), Order(A, "Ink", 5, "Shipped"), Order(B, "Cap", 7),
                "query /Customers[Name=Bob] fields=Name",
                "query /Customers[ID=" + A + "]/Orders[Qty>3] fields=Item",
                "query /Customers[ID=" + A + "]/Orders fields=Item sort=Status",
                "query /Customers fields=Name rows=1 start=1",
                "query /Customers fields=Name,Count(Orders)",
                "query /Customers[ID=" + A + "]/Orders fields=Group(Status),Sum(Qty)",
                "query / descendants=Order[Qty>2] fields=Item sort=Item",
                "query /Customers[ID=" + A + "] backlinks=Customer.Referrer fields=Name,Count(Orders)",
                "query /Customers[ID=" + A + "] backlinks=Customer.Referrer fields=Group(Number),Count(Name)",
                "query /Customers[Orders/Item=Cap][Orders/Item=Pen] fields=Name",
                "transfer /Customers",
                // Tag lists: Red's associated tags are Large and Round, Large's is Round.
                Tag(A, "Red"), Tag(B, "Large"), Tag(C, "Round"), Assoc(A, B), Assoc(A, C), Assoc(B, C),
                "query /Tags[ID=" + A + "]/Tags fields=Name sort=Name", "query /Tags[ID=" + A + "]/Tags[ID=" + B + "]/Tags fields=Name");
            XElement[] r = HostRun.Results(o);
            Assert.Equal("Bob", (string)r[0].Element("Name"));
            // Of Ann's orders (Pen 2, Ink 5), only Ink has Qty above 3.
            Assert.Equal("Ink", (string)r[1].Element("Item"));
            // Status sorts by the restriction's SortValue, not by its text. Shipped (0) comes
            // before Open (1), so Ink precedes Pen; an alphabetical sort would give Pen,Ink.
            Assert.Equal("Ink,Pen", HostRun.Col(r[2], "Item"));
            // Customers sort by Name through the type's Sort. start=1 rows=1 skips Ann and returns
            // only Bob.
            Assert.Equal("Bob", HostRun.Col(r[3], "Name"));
            // Cid has no orders but is still listed with a count of 0.
            Assert.Equal("Ann 2,Bob 1,Cid 0", HostRun.Col(r[4], "Name", "Orders"));
            // Grouping by Status sums Qty per group: Open holds Pen's 2 and Shipped holds Ink's 5.
            // The pairs are sorted here because the group order is not fixed by the test.
            Assert.Equal("Open 2,Shipped 5", string.Join(",", HostRun.Col(r[5], "Status", "Qty").Split(',').OrderBy(x => x)));
            // descendants searches every Order below the root: Ink (5) and Cap (7) pass Qty>2, and
            // Pen (2) does not.
            Assert.Equal("Cap,Ink", HostRun.Col(r[6], "Item"));
            // Ann's backlinks over Customer.Referrer are the customers whose Referrer points at
            // her: Bob with one order and Cid with none.
            Assert.Equal("Bob 1,Cid 0", HostRun.Col(r[7], "Name", "Orders"));
            // The counter gave Ann 1, Bob 2 and Cid 3 in insert order, so the two referrers form
            // groups 2 and 3 of one customer each.
            Assert.Equal("2 1,3 1", string.Join(",", HostRun.Col(r[8], "Number", "Name").Split(',').OrderBy(x => x)));
            // Two tests on the orders' Item: either one matches.
            Assert.Equal("Ann,Bob", HostRun.Col(r[9], "Name"));
            // SQL CE has no deep transfer: the session hands out no deep query processor, so the tag-list results follow.
            Assert.Equal("Large,Round|Round", HostRun.Col(r[10], "Name") + "|" + HostRun.Col(r[11], "Name"));
        }

        [Fact]
        public void WritesIndexCountCascadeAndRefuseDuplicates()
        {
            // Three writes here must be refused. The second customer named Ann breaks the unique
            // Name key. Info is a single, non-sequence field, so the second Info insert has no
            // room. Renaming Ann to Bob clashes with customer C, who is also named Bob. The later
            // rename to Anna succeeds. Deleting Ann then cascades to her order.
            string o = Setup().Run("sqlce.config.xml", Customer(A, "Ann"), Customer(B, "Ann"), Customer(C, "Bob", A), Order(A, "Pen", 2),
                "insert /Info <Info><Text>a</Text></Info>", "insert /Info <Info><Text>b</Text></Info>",
                "update /Customers[ID=" + A + "] <Customer><Name>Bob</Name></Customer>",
                "update /Customers[ID=" + A + "] <Customer><Name>Anna</Name></Customer>",
                "query /Customers fields=Name,Number,Referrer", "query /Customers[ID=" + A + "]/Orders fields=Item,Status", "query /Info fields=Text",
                "delete Customer /Customers[ID=" + A + "]", "query / descendants=Order", "query /Customers fields=Name");
            // Three refusals are expected in total: a duplicate Name on insert and on update, and
            // a record where the single Info field is already filled.
            Assert.Contains("failed: INSERR: A record with that value already exists", o);
            Assert.Contains("error: A record with that value already exists", o);
            Assert.Contains("error: A record already exists at this location", o);
            XElement[] r = HostRun.Results(o);
            // Anna keeps Number 1 and an empty Referrer. Bob gets Number 2, so the refused insert
            // used up no number. His Referrer text before the | now reads Anna, the referred
            // customer's current Name.
            Assert.Equal("Anna 1 ,Bob 2 Anna|/Customers[ID=" + A + "]", HostRun.Col(r[0], "Name", "Number", "Referrer"));
            Assert.Equal("Pen Open", HostRun.Col(r[1], "Item", "Status"));
            // Only the first Info insert was stored.
            Assert.Equal("a", (string)r[2].Element("Text"));
            // After Ann's delete, descendants finds no orders because her order went with her.
            // Bob, who referred to her, remains.
            Assert.Equal("0,Bob", r[3].Elements().Count() + "," + HostRun.Col(r[4], "Name"));
        }

        [Fact]
        public void TransactionLogIsWrittenAndReadBackOnTheTimer()
        {
            var h = Setup();
            // Both configurations come from sqlce.config.xml. The out configuration logs writes to
            // txn.log. The in configuration reads the same file and, with work-sqlce renamed to
            // work-in, starts from its own empty database, as its first query shows.
            string config = File.ReadAllText(h.File("sqlce.config.xml"));
            File.WriteAllText(h.File("out.config.xml"), config.Replace("</host>", "<userSettings><TxnLogOutFile>txn.log</TxnLogOutFile></userSettings></host>"));
            File.WriteAllText(h.File("in.config.xml"), config.Replace("work-sqlce", "work-in").Replace("</host>", "<userSettings><TxnLogInFile>txn.log</TxnLogInFile></userSettings></host>"));
            h.Run("out.config.xml", Customer(A, "Ann"), Customer(B, "Bob"), "update /Customers[ID=" + A + "] <Customer><Name>Anna</Name></Customer>",
                "delete Customer /Customers[ID=" + B + "]");
            // The log is a run of Txn elements with no single root, so it is wrapped in <r> before
            // parsing. There is one Op per write, in the order the writes were issued.
            Assert.Equal("Insert,Insert,Update,Delete", string.Join(",", XElement.Parse("<r>" + File.ReadAllText(h.File("txn.log")) + "</r>").Elements("Txn").Select(t => (string)t.Element("Op"))));
            // A deep insert joins the log: a customer with two orders.
            File.AppendAllText(h.File("txn.log"), "<Txn><Op>Insert</Op><Path>/Customers</Path><Deep>True</Deep><CType>Customer</CType><Data><Root><ID>" + C
                + "</ID><Name>Deep</Name><Orders><ID>" + A + "</ID><Item>Hat</Item></Orders><Orders><ID>" + B + "</ID><Item>Cap</Item></Orders></Root></Data></Txn>\r\n<BOUNDARY_5146/>\r\n");
            // The first query runs before the timer, so it sees no customers. After the timer
            // imports the log, the customers are Anna (Ann renamed, Bob deleted) and Deep, with
            // Deep's orders Cap and Hat.
            string o = h.Run("in.config.xml", "query /Customers", "timer", "query /Customers fields=Name", "query /Customers[ID=" + C + "]/Orders fields=Item sort=Item");
            XElement[] r = HostRun.Results(o);
            Assert.Equal("0|Anna,Deep|Cap,Hat", r[0].Elements().Count() + "|" + HostRun.Col(r[1], "Name") + "|" + HostRun.Col(r[2], "Item"));
            // A successful import consumes the log file.
            Assert.False(File.Exists(h.File("txn.log")));
            // An insert that fails in the log is reported as an error of the import.
            File.WriteAllText(h.File("txn.log"), "<Txn><Op>Insert</Op><Path>/Customers[ID=" + B + "]/Orders</Path><Deep>False</Deep><CType>Order</CType><Data><Root><ID>" + B
                + "</ID><Item>Hat</Item></Root></Data></Txn>\r\n<BOUNDARY_5146/>\r\n");
            // This failure appears only as a trace line, so tracing is turned on before the timer.
            Assert.Contains("trace: SqlAdapter: Error committing transaction: The parent record cannot be found", h.Run("in.config.xml", "trace on", "timer"));
        }

        [Fact]
        public void ReportsFeaturesResultSchemaAndSize()
        {
            string o = Setup().Run("sqlce.config.xml", "features", "schema", "size");
            // The expected text holds the feature flags, the root, the five types in schema order
            // and the size line. Carriage returns are stripped so either line ending compares
            // equal.
            Assert.Contains("GeoSpatialIndexing=false LocklessWrites=false\nroot Shop\ntypes Shop Customer Order Info Tag\n-1", o.Replace("\r", ""));
        }
    }
}
