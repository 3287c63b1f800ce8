using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace XmlDbAdapter.Tests
{
    /// <summary>XmlFileDb jobs through Host.exe on the shop example (events CustomerAdded/OrderRemoved in its schema).</summary>
    public class XmlFileDbTests
    {
        /// <summary>
        /// Neither insert gives a Number. Over the example's two customers, the counter is expected
        /// to give Cy 3 and Di 4.
        /// </summary>
        const string Cy = "insert /Customers <Customer><ID>c3</ID><Name>Cy</Name></Customer>", Di = "insert /Customers <Customer><ID>c4</ID><Name>Di</Name></Customer>";

        /// <summary>A run folder with x.config.xml: XmlFileDb over the shop schema with members and host elements added.</summary>
        static HostRun Setup(string members, string hostXml = "")
        {
            var h = new HostRun();
            // members go inside the component element, and hostXml goes directly inside host,
            // ahead of the component.
            File.WriteAllText(h.File("x.config.xml"), "<host appVersion='1.1' appFolder='work'><schema name='shop'>shop.schema.xml</schema>" + hostXml
                + "<component type='XmlDbAdapter.XmlFileDb'><DatabaseSchemaRef>shop</DatabaseSchemaRef>" + members + "</component></host>");
            return h;
        }

        /// <summary>
        /// Removes all whitespace, including inside text values. That is why expected strings read
        /// AnnLee and SequenceCount.
        /// </summary>
        static string Flat(string s) { return Regex.Replace(s, @"\s+", ""); }

        [Fact]
        public void LoadCopiesDefaultFileBuildsActionsAndCloseSaves()
        {
            var h = new HostRun();
            // Loading the example configuration copies its default file to work/shop.xml, and
            // close saves it. The saved file therefore holds both the example's Ann Lee and the
            // inserted Cy.
            string output = h.Run("xmlfiledb.config.xml", "actions", Cy, "close");
            Assert.Contains("InsertCustomer: Insert item as Customer\n", output);
            Assert.Contains("DeleteOrder: Delete item at Order\n", output);
            string saved = File.ReadAllText(h.File("work/shop.xml"));
            Assert.True(saved.Contains("Ann Lee") && saved.Contains("<Name>Cy</Name>"));
        }

        [Fact]
        public void FileCommandsKeepCountersAndBackups()
        {
            // The answer element supplies work/b.xml as the Save dialog's path, which saveas uses.
            var h = Setup("<AutoBackups>true</AutoBackups>", "<answer dialog='Save' path='true'>work/b.xml</answer>");
            // new starts a blank noname.xml. Reopening a.xml and inserting Di shows the counter
            // was stored with the file, since Di gets Number 4 after Cy's 3.
            string output = h.Run("x.config.xml", "open shop.xml", Cy, "save work/a.xml", "new", "size", "open work/a.xml", Di,
                "query /Customers[ID=c4] fields=Number", "saveas");
            // The output is the new document's name, the size of the blank document, then the
            // result of opening a.xml.
            Assert.Contains("noname.xml\n1\nNoError work/a.xml", output);
            Assert.Contains("<Number>4</Number>", output);
            Assert.True(File.Exists(h.File("work/a.xml.backup")) && File.ReadAllText(h.File("work/b.xml")).Contains("<Name>Di</Name>"));
        }

        [Fact]
        public void QueryFiltersSortsPagesCountsAndTransfers()
        {
            var h = Setup("<OptimizeQueries>true</OptimizeQueries>");
            // ID lookups use a table of the list's records: it holds the stored insert and drops the deleted record.
            string output = Flat(h.Run("x.config.xml", "open shop.xml", "query /Customers[ID=c2] fields=Name", Cy, "query /Customers[ID=c3] fields=Number",
                "delete Customer /Customers[ID=c2]", "query /Customers[ID=c2]", "query /Customers[ID=c1]/Orders fields=Count(Qty),Count(Item)"));
            Assert.Contains("<Number>3</Number>", output);
            // ok comes from the delete, followed by an empty sequence for c2.
            Assert.Contains("ok<SequenceCount=\"0\"></Sequence>", output);
            // Count(Qty) and Count(Item) each report 2 under their own field names.
            Assert.Contains("<Qty>2</Qty><Item>2</Item>", output);
            output = Flat(new HostRun().Run("xmlfiledb.config.xml", "query /Customers[ID=c1]/Orders[Qty>3] fields=Item",
                "query /Customers sort=-Name rows=1 start=1 fields=Name,Count(Orders)", "query /Customers/Orders fields=Qty,Customer.Name sort=-Qty rows=1",
                "transfer /Customers", "transfer /Customers[ID=x]"));
            // Only o2 has Qty above 3. Sorting names descending with start=1 returns Ann Lee with
            // her 2 orders.
            Assert.Contains("<Order><ID>o2</ID><Item>Greencups</Item></Order><Customer><ID>c1</ID><Name>AnnLee</Name><Orders>2</Orders></Customer>", output);
            // Customer.Name reads the field of the order's parent. More="true" marks that rows=1
            // cut the list short.
            Assert.Contains("<SequenceCount=\"1\"More=\"true\"><Order><ID>o2</ID><Qty>6</Qty><x_x003A_Name>AnnLee</x_x003A_Name></Order></Sequence>", output);
            Assert.Contains("<Number>1</Number><Orders><ID>o1</ID>", output);
            // A transfer for a missing ID returns an empty sequence.
            Assert.EndsWith("<SequenceCount=\"0\"></Sequence>", output);
        }

        [Fact]
        public void WritesCheckFieldsApplyDefaultsRaiseEventsAndCascade()
        {
            // CustomerAdded is cancelled with a message, OrderRemoved is logged, and OrderChanged
            // is cancelled.
            var h = Setup("<DocumentRootFolder path='true'>docs</DocumentRootFolder>", "<event name='CustomerAdded' do='cancel'>No new customers</event><event name='OrderRemoved' do='log' />"
                + "<event name='OrderChanged' do='cancel'>Orders are closed</event>");
            // Adds a BLOBData Doc field before Qty, and an OnChange event next to each
            // OnPostDelete attribute.
            File.WriteAllText(h.File("shop.schema.xml"), File.ReadAllText(h.File("shop.schema.xml")).Replace("<Field ID=\"Qty\"", "<Field ID=\"Doc\" Type=\"System.String\" Optional=\"true\" Special=\"BLOBData\" /><Field ID=\"Qty\"")
                .Replace("OnPostDelete=", "OnChange=\"OrderChanged\" OnPostDelete="));
            // A stored document for order o1. Deleting c1 must remove it along with the order.
            Directory.CreateDirectory(h.File("docs/Order/o1"));
            File.WriteAllText(h.File("docs/Order/o1/Doc.dat"), "file");
            // The first insert has no Item and fails the field check. The query that follows still
            // finds o3 with the default Status and the updated Qty.
            string output = h.Run("x.config.xml", "open shop.xml", "insert /Customers[ID=c1]/Orders <Order><ID>o3</ID></Order>",
                "insert /Customers[ID=c1]/Orders <Order><ID>o3</ID><Item>Mug</Item></Order>", "update /Customers[ID=c1]/Orders[ID=o3] <Order><Qty>4</Qty></Order>",
                "query /Customers[ID=c1]/Orders[ID=o3] fields=Qty,Status", Cy, "delete Customer /Customers[ID=c1]", "size");
            Assert.Contains("failed: The Item field is missing: The Item field must be supplied", output);
            Assert.Contains("<ID>o3</ID><Status>Open</Status><Qty>4</Qty>", Flat(output));
            Assert.Contains("failed: CustomerAdded: No new customers", output);
            // The change event refuses both the insert and the update of o3 (after the record is stored).
            Assert.Equal(2, Regex.Matches(output, "failed: OrderChanged: Orders are closed").Count);
            // Deleting c1 logs OrderRemoved for o3, then prints ok, followed by the size.
            Assert.Contains("event: OrderRemoved /Customers[ID=c1]/Orders[ID='o3']\nok\n2\n", output);
            Assert.False(File.Exists(h.File("docs/Order/o1/Doc.dat")));
        }

        [Fact]
        public void SearchPagesWithoutRepeatsOrGaps()
        {
            // Each search page holds one hit. The fifth call finds nothing left and reports 0
            // hits.
            string output = new HostRun().Run("xmlfiledb.config.xml", "search Customers e rows=1", "more", "more", "more", "more");
            Assert.Equal(new[] { "/Customers[ID='c1']/Orders[ID='o1']", "/Customers[ID='c1']/Orders[ID='o2']", "/Customers[ID='c1']", "/Customers[ID='c2']" },
                output.Split('\n').Where(l => l.StartsWith("hit: ")).Select(l => l.Split(' ')[3]));
            Assert.EndsWith("hits: 0\n", output);
        }

        [Fact]
        public void AutoSavesByUserSettingsAndHostTimerAndRestarts()
        {
            // User settings turn AutoSave on with a 0.001-minute interval. shop2 is a copy of the
            // schema with Order renamed to Purchase.
            var h = Setup("", "<schema name='shop2'>shop2.schema.xml</schema><userSettings><AutoSaveOverride>true</AutoSaveOverride><AutoSave>true</AutoSave>"
                + "<AutoSaveMinutesOverride>true</AutoSaveMinutesOverride><AutoSaveMinutes>0.001</AutoSaveMinutes></userSettings>");
            File.WriteAllText(h.File("shop2.schema.xml"), File.ReadAllText(h.File("shop.schema.xml")).Replace("\"Order\"", "\"Purchase\""));
            // Cy is saved by the timer command and Di by waiting past the interval; each reopen
            // shows that insert survived. Switching DatabaseSchemaRef to shop2 rebuilds the
            // actions under the Purchase name.
            string output = h.Run("x.config.xml", "open shop.xml", Cy, "set AutoSave true", "timer", "open shop.xml", "query /Customers[ID=c3] fields=Name",
                Di, "wait 1", "open shop.xml", "query /Customers[ID=c4] fields=Name", "set DatabaseSchemaRef shop2", "actions");
            Assert.Contains("timers: 1\n", output);
            Assert.True(output.Contains("<Name>Cy</Name>") && output.Contains("<Name>Di</Name>"));
            Assert.Contains("InsertPurchase", output);
        }

        [Fact]
        public void UpgradeRewritesFieldOnEveryRecordAndVersion()
        {
            // A single upgrade step from 0.9 to 1.1 that sets Status to Shipped on every Order.
            var h = Setup("<UpgradePath><Upgrades><u><FromVersion>0.9</FromVersion><ToVersion>1.1</ToVersion><UpgradeHelp>Orders are shipped</UpgradeHelp><UpgradeFieldScript>"
                + "<FieldUpgrades><f><TypeName>Order</TypeName><FieldName>Status</FieldName><NewValue>Shipped</NewValue></f></FieldUpgrades></UpgradeFieldScript></u></Upgrades></UpgradePath>");
            // The wizard is shown before the file is rewritten: cancelling it leaves the file as it was.
            Assert.Contains("dialog: Upgrade Wizard -> cancel\nerror: User cancelled upgrade process", h.Run("x.config.xml", "answer Upgrade cancel", "upgrade shop.xml 0.9 1.1"));
            Assert.Contains(">Open<", File.ReadAllText(h.File("shop.xml")));
            // With no answer line, the wizard is answered yes and the upgrade reports true.
            Assert.Contains("dialog: Upgrade Wizard -> yes\ntrue\n", h.Run("x.config.xml", "upgrade shop.xml 0.9 1.1"));
            string file = File.ReadAllText(h.File("shop.xml"));
            Assert.True(file.Contains("AppVersion=\"1.1\"") && !file.Contains(">Open<"));
            // The upgraded file keeps its counters: the next customer gets Number 3.
            Assert.Contains("<Number>3</Number>", h.Run("x.config.xml", "open shop.xml", Cy, "query /Customers[ID=c3] fields=Number"));
        }

        [Fact]
        public void ReportsSizeFeaturesAndSchema()
        {
            string output = new HostRun().Run("xmlfiledb.config.xml", "size", "features", "schema");
            // The expected text is the size 5, the feature flags, the root and the three types in
            // schema order.
            Assert.Contains("\n5\nGeoSpatialIndexing=false LocklessWrites=true\nroot Shop\ntypes Shop Customer Order\n", output);
        }
    }
}
