/*
 * Checks that MetadataProxy upgrades version 1 and 2 clip documents to version 4, as a string or
 * as an object, and refuses other source or target versions and text that is not XML.
 */
using IxmeZo.Mseries.MetadataSrv;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MetadataProxyTests
{
    public class XmlVersionTests
    {
        [Fact]
        public void Version1And2DocumentsConvertToVersion4AndOthersAreRefused()
        {
            IMetadataCache2 proxy = new MetadataProxy();
            string xml;
            Assert.True(proxy.ToVersionXmlStr("<clip version=\"1\"><title>A</title></clip>", 4, out xml));
            Assert.Equal("<clip version=\"4\"><title>A</title></clip>", xml);

            object obj;
            Assert.True(proxy.ToVersionXmlObj("<clip version=\"2\"/>", 4, out obj));
            Assert.Equal("<clip version=\"4\" />", obj);

            Assert.False(proxy.ToVersionXmlStr("<clip version=\"3\"/>", 4, out xml));
            Assert.False(proxy.ToVersionXmlStr("<clip version=\"1\"/>", 3, out xml));
            Assert.False(proxy.ToVersionXmlStr("not xml", 4, out xml));
        }
    }
}
