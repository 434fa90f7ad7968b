using System.Linq;
using EltaRen;
using Newtonsoft.Json.Linq;
using ServerPlugins;
using Xunit;

namespace Tests.Recording
{
    public class ExplorerTests
    {
        [Fact]
        public void AnElementIsFoundByItsSelectorAndMatchesOnlySelectorsOfItself()
        {
            SupportObject item = PageModule.Element(4);
            Assert.Equal("li", item.NodeName);
            Assert.True(item.Validate(PageModule.Selector(4)));
            Assert.False(item.Validate(PageModule.Selector(5)));
            Assert.False(item.Validate(PageModule.Selector(9)));
            Assert.Equal(ErrorCode.ITEM_NOT_FOUND, Assert.Throws<ReportableException>(() => PageModule.Element(9)).ErrorCode);
        }

        [Fact]
        public void NodesGetIdsThatNameThemInLaterCallsAndAnUnknownIdIsRefused()
        {
            // Mono can't load ELMGuiWindow (its ELMMain is a WPF window); the bookkeeping doesn't need it.
            var explorer = new Explorer(null);
            string list = explorer.AddNode(PageModule.Element(3));
            Assert.Equal("1", list);
            Assert.Equal(list, explorer.AddNode(PageModule.Element(3)));

            JToken children = explorer.NodeGetChildren(list);
            Assert.Equal(new[] { "2", "3" }, children["Nodes"].Select(node => (string)node["NodeId"]));
            Assert.Equal(new[] { "li", "li" }, children["Nodes"].Select(node => (string)node["NodeName"]));
            Assert.Equal(new[] { "3", "1", "4", "5" }, explorer.NodeGetAncestors("3")["Nodes"].Select(node => (string)node["NodeId"]));
            Assert.True((bool)explorer.NodeValidateSelector("3", PageModule.Selector(5))["Valid"]);
            Assert.False((bool)explorer.NodeValidateSelector("2", PageModule.Selector(5))["Valid"]);
            Assert.Equal("li", (string)explorer.NodeGetAttributeMap("2")["Attributes"]["tag"]);

            Assert.Equal(ErrorCode.ITEM_NOT_FOUND, Assert.Throws<ReportableException>(() => explorer.NodeGetChildren("9")).ErrorCode);
        }
    }
}
