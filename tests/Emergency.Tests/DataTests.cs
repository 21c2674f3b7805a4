using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using Prisatro.Data;
using Xunit;

namespace Emergency.Tests
{
    public class DataTests
    {
        private static DataObject Tree()
        {
            DataObject root = new DataObject("Root", null, null);
            DataObject device = new DataObject("Device", new[] { "Serialnumber" }, root);
            device.SetAttribute("Serialnumber", "SN42");
            root.AddChild(device);
            DataObject folder = new DataObject("Folder", null, root);
            root.AddChild(folder);
            foreach (int size in new[] { 3, 10, 20 })
            {
                DataObject item = new DataObject("Item", null, folder);
                item.SetAttribute("Size", size);
                folder.AddChild(item);
            }
            return root;
        }

        [Fact]
        public void DataNavigatorSelectsElementsAndAttributes()
        {
            DataNavigator navigator = new DataNavigator(Tree());

            Assert.Equal("SN42", navigator.SelectSingleNode("/Device/@Serialnumber").Value);
            Assert.Equal(2, navigator.Select("/Folder/Item[@Size > 5]").Count);
            Assert.Equal(33.0, navigator.Evaluate("sum(//Item/@Size)"));
            XPathNavigator item = navigator.SelectSingleNode("//Item[2]");
            Assert.IsType<DataObject>(item.UnderlyingObject);
            Assert.Equal("10", item.GetAttribute("Size", ""));
            Assert.True(item.MoveToParent());
            Assert.Equal("Folder", item.Name);
        }

        [Fact]
        public void DataNavigatorEditsTheTree()
        {
            DataObject root = Tree();
            DataNavigator navigator = new DataNavigator(root);

            XPathNavigator device = navigator.SelectSingleNode("/Device");
            device.CreateAttribute("", "Company", "", "ACME");
            Assert.Equal("ACME", navigator.SelectSingleNode("/Device/@Company").Value);
            Assert.ThrowsAny<System.Exception>(() => device.CreateAttribute("", "Company", "", "Other"));

            navigator.SelectSingleNode("//Item[1]").DeleteSelf();
            Assert.Equal(2, navigator.Select("//Item").Count);
        }

        [Fact]
        public void XmlFormatterFormatsNavigators()
        {
            DataNavigator navigator = new DataNavigator(Tree());
            XPathNavigator device = navigator.SelectSingleNode("/Device");
            XPathNavigator serial = navigator.SelectSingleNode("/Device/@Serialnumber");

            Assert.Equal("Device SN42 7", string.Format(new XmlFormatter(), "{0:Name} {1} {2}", device, serial, 7));
            Assert.Equal("<Device Serialnumber=\"SN42\" />", string.Format(new XmlFormatter(), "{0}", device));
            Assert.Throws<System.FormatException>(() => string.Format(new XmlFormatter(), "{0:Bogus}", serial));
        }

        [Fact]
        public void SimpleXmlNavigatorWalksADocument()
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml("<a><b x='1'><c>text</c></b><b x='2' /></a>");
            SimpleXmlNavigator navigator = new SimpleXmlNavigator(document);

            // The document element counts as the root, so paths start below it.
            Assert.Equal(XPathNodeType.Root, navigator.SelectSingleNode("//b").SelectSingleNode("..").NodeType);
            Assert.Equal(2, navigator.Select("//b").Count);
            Assert.Equal("c", navigator.SelectSingleNode("//b[@x='1']/*").Name);
            XPathNavigator second = navigator.SelectSingleNode("//b[@x='2']");
            Assert.Same(document.DocumentElement.ChildNodes[1], second.UnderlyingObject);
            Assert.Equal("<b x=\"2\" />", ((System.IFormattable)second).ToString("OuterXml", null));
        }

        [Fact]
        public void CachedNavigatorReplaysACompletelyWalkedSubtree()
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml("<job><a k='v'><b /></a><c /></job>");
            CachedNavigator cached = new CachedNavigator(document.CreateNavigator());

            cached.MoveToParent();
            Assert.Equal(XPathNodeType.Root, cached.NodeType);
            Assert.True(cached.MoveToFirstChild());
            Assert.Equal("job", cached.Name);
            List<string> walked = Walk(cached, false);
            Assert.Equal(new[] { "a", "k=v", "b", "c" }, walked);

            // The replay comes from the cache, so it gives the recorded walk of a document that
            // has changed since.
            document.DocumentElement.RemoveChild(document.DocumentElement.LastChild);
            document.DocumentElement.FirstChild.Attributes[0].Value = "w";
            Assert.Equal(walked, Walk(cached, true));
        }

        /// <summary>
        /// Walks the children of the current element depth first and comes back to it.
        /// </summary>
        private static List<string> Walk(CachedNavigator navigator, bool fromCache)
        {
            List<string> names = new List<string>();
            if (!navigator.MoveToFirstChild(fromCache))
            {
                return names;
            }
            do
            {
                names.Add(navigator.Name);
                if (navigator.MoveToFirstAttribute())
                {
                    do
                    {
                        names.Add(navigator.Name + "=" + navigator.Value);
                    } while (navigator.MoveToNextAttribute());
                    navigator.MoveToParent();
                }
                names.AddRange(Walk(navigator, fromCache));
            } while (navigator.MoveToNext());
            navigator.MoveToParent();
            return names;
        }
    }
}
