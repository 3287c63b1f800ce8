using Xunit;

namespace XmlDbAdapter.Tests
{
    public class XmlFileDbTests
    {
        [Fact]
        public void LoadCopiesDefaultFileAndServesIt()
        {
            var h = new HostRun();
            string output = h.Run("xmlfiledb.config.xml", "size");
            Assert.Contains("loaded XmlDbAdapter.XmlFileDb", output);
            Assert.True(System.IO.File.Exists(h.File("work/shop.xml")));
            Assert.Contains("5", output.Split('\n')[1]);
        }
    }
}
