/*
 * Runs FSAdapter configs through Host.exe and checks the printed schema and features: once with a
 * schema reference, once with that element renamed to DatabaseSchema, and once with a reference
 * naming a schema the host lacks.
 */
using System.IO;
using Xunit;

namespace XmlDbAdapter.Tests
{
    public class FSAdapterTests
    {
        [Fact]
        public void ReportsReferencedOrFixedSchemaAndFeatures()
        {
            var h = new HostRun();
            // The copy differs only in the element name, so both configs must print the same
            // expected block.
            File.WriteAllText(h.File("fs.config.xml"), File.ReadAllText(h.File("fsadapter.config.xml")).Replace("DatabaseSchemaRef", "DatabaseSchema"));
            foreach (string config in new[] { "fsadapter.config.xml", "fs.config.xml" })
                Assert.Contains("root Shop\ntypes Shop Customer Order\nGeoSpatialIndexing=false LocklessWrites=false\n", h.Run(config, "schema", "features"));
            // A reference the host resolves to no schema reports none.
            File.WriteAllText(h.File("fs.config.xml"), File.ReadAllText(h.File("fsadapter.config.xml")).Replace(">shop<", ">nothing<"));
            Assert.Contains("loaded XmlDbAdapter.FSAdapter\nnone\n", h.Run("fs.config.xml", "schema"));
        }
    }
}
