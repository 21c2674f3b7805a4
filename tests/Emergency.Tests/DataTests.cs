/*
 * Tests the XPath layer over the project's data tree. DataNavigator is checked on its queries, on
 * stepping into a child's own navigator, on edits, and on XmlFormatter output. SimpleXmlNavigator
 * is checked over an XmlDocument, and CachedNavigator on replaying a walk it has recorded. Tree
 * builds a fresh fixed tree for each test: Root holds a Device with Serialnumber SN42 and a Folder
 * of three Items.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using Prisatro.Data;
using Xunit;

namespace Emergency.Tests
{
    /// <summary>
    /// An element whose content is an XML document, shown to XPath as a nested view.
    /// </summary>
    class XmlElementData : DataObject, IXPathNavigable
    {
        /// <summary>
        /// The nested document. CreateNavigator hands out navigators over it, and the tests expect
        /// DataNavigator to step into them below the Xml element.
        /// </summary>
        private readonly XmlDocument document = new XmlDocument();

        /// <summary>
        /// The parent is only passed in here; the caller still has to AddChild the object before
        /// the navigator can find it.
        /// </summary>
        public XmlElementData(string xml, IDataElement parent) : base("Xml", null, parent)
        {
            document.LoadXml(xml);
        }

        public XPathNavigator CreateNavigator()
        {
            return document.CreateNavigator();
        }
    }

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
            // The sizes 3, 10 and 20 give two items above 5, a sum of 33, and 10 as the second
            // item.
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

            // The root DataObject serves as the XPath root node, so /Device names its child and
            // "Root" never appears in a path.
            Assert.Equal("SN42", navigator.SelectSingleNode("/Device/@Serialnumber").Value);
            Assert.Equal(2, navigator.Select("/Folder/Item[@Size > 5]").Count);
            // sum() comes back from Evaluate as a double: 3 + 10 + 20 = 33.0.
            Assert.Equal(33.0, navigator.Evaluate("sum(//Item/@Size)"));
            XPathNavigator item = navigator.SelectSingleNode("//Item[2]");
            // UnderlyingObject is the DataObject behind the node. Size was set as the int 10 but
            // reads back as the string "10".
            Assert.IsType<DataObject>(item.UnderlyingObject);
            Assert.Equal("10", item.GetAttribute("Size", ""));
            Assert.True(item.MoveToParent());
            Assert.Equal("Folder", item.Name);
            // The union holds the element and its attribute as two separate nodes.
            Assert.Equal(2, navigator.Select("/Device | /Device/@Serialnumber").Count);
        }

        [Fact]
        public void DataNavigatorEntersANestedView()
        {
            DataObject root = Tree();
            root.AddChild(new XmlElementData("<doc><x n='1' /><x n='2' /></doc>", root));
            DataNavigator navigator = new DataNavigator(root);

            // ".." from doc, the root element of the nested document, has to leave the nested view
            // and land on the Xml element itself, not on the nested document's root node.
            XPathNavigator parent = navigator.SelectSingleNode("/Xml/doc/..");
            Assert.Equal(XPathNodeType.Element, parent.NodeType);
            Assert.Equal("Xml", parent.Name);
            // Two x elements plus their two n attributes make 4 nodes.
            Assert.Equal(4, navigator.Select("/Xml/doc/x | /Xml/doc/x/@n").Count);

            XPathNavigator first = navigator.SelectSingleNode("/Xml/doc/x");
            // After MoveTo, other stands on the same node as first. Moving first on must leave
            // other where it is, so other still reads n = 1.
            XPathNavigator other = navigator.Clone();
            Assert.True(other.MoveTo(first));
            Assert.True(first.MoveToNext());
            Assert.Equal("1", other.GetAttribute("n", ""));
        }

        [Fact]
        public void DataNavigatorEditsTheTree()
        {
            DataObject root = Tree();
            DataNavigator navigator = new DataNavigator(root);

            XPathNavigator device = navigator.SelectSingleNode("/Device");
            // The new attribute can be found by XPath at once. Creating the same name a second
            // time throws.
            device.CreateAttribute("", "Company", "", "ACME");
            Assert.Equal("ACME", navigator.SelectSingleNode("/Device/@Company").Value);
            Assert.ThrowsAny<System.Exception>(() => device.CreateAttribute("", "Company", "", "Other"));

            XPathNavigator item = navigator.SelectSingleNode("//Item[1]");
            // DeleteSelf leaves the navigator on the parent of the deleted node: Folder for an
            // Item, Device for an attribute. The Device's other attribute survives.
            item.DeleteSelf();
            Assert.Equal("Folder", item.Name);
            Assert.Equal(2, navigator.Select("//Item").Count);
            XPathNavigator company = navigator.SelectSingleNode("/Device/@Company");
            company.DeleteSelf();
            Assert.Equal("Device", company.Name);
            Assert.Equal("SN42", navigator.SelectSingleNode("/Device/@Serialnumber").Value);
        }

        [Fact]
        public void XmlFormatterFormatsNavigators()
        {
            DataNavigator navigator = new DataNavigator(Tree());
            XPathNavigator device = navigator.SelectSingleNode("/Device");
            XPathNavigator serial = navigator.SelectSingleNode("/Device/@Serialnumber");

            // "Name" formats a navigator as its node name. With no format, an attribute gives its
            // value, and a value that is not a navigator formats as usual.
            Assert.Equal("Device SN42 7", string.Format(new XmlFormatter(), "{0:Name} {1} {2}", device, serial, 7));
            // With no format, an element gives its outer XML.
            Assert.Equal("<Device Serialnumber=\"SN42\" />", string.Format(new XmlFormatter(), "{0}", device));
            // An unknown format name throws FormatException; a null argument gives an empty
            // string.
            Assert.Throws<System.FormatException>(() => string.Format(new XmlFormatter(), "{0:Bogus}", serial));
            Assert.Equal("[]", string.Format(new XmlFormatter(), "[{0}]", (object)null));
        }

        [Fact]
        public void SimpleXmlNavigatorWalksADocument()
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml("<a><b x='1'><c>text</c></b><b x='2' /></a>");
            SimpleXmlNavigator navigator = new SimpleXmlNavigator(document);

            // ".." from b leads to element a, so the navigator reports it as an element node.
            Assert.Equal(XPathNodeType.Element, navigator.SelectSingleNode("//b").SelectSingleNode("..").NodeType);
            Assert.Equal(2, navigator.Select("/a/b").Count);
            Assert.Equal("c", navigator.SelectSingleNode("//b[@x='1']/*").Name);
            XPathNavigator second = navigator.SelectSingleNode("//b[@x='2']");
            // UnderlyingObject is the very XmlNode from the document, so deletions through the
            // navigator change the document itself.
            Assert.Same(document.DocumentElement.ChildNodes[1], second.UnderlyingObject);
            // The cast is needed because ToString(format, provider) comes from IFormattable;
            // "OuterXml" yields the node's markup.
            Assert.Equal("<b x=\"2\" />", ((System.IFormattable)second).ToString("OuterXml", null));

            XPathNavigator attribute = navigator.SelectSingleNode("//b[@x='1']/@x");
            // Removing x from the first b leaves both b elements. Removing the second b moves the
            // navigator to a, and the document then shows both removals.
            attribute.DeleteSelf();
            Assert.Equal(2, navigator.Select("/a/b").Count);
            second.DeleteSelf();
            Assert.Equal("a", second.Name);
            Assert.Equal("<a><b><c>text</c></b></a>", document.OuterXml);
        }

        [Fact]
        public void CachedNavigatorReplaysACompletelyWalkedSubtree()
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml("<job><a k='v'><b>text</b></a><p:c xmlns:p='urn:p' /></job>");
            // A navigator from CreateNavigator starts on the root node, where MoveToParent fails
            // and stays put. So the cached navigator is still on the root, with an empty local
            // name.
            CachedNavigator cached = new CachedNavigator(document.CreateNavigator());

            cached.MoveToParent();
            Assert.Equal(XPathNodeType.Root, cached.NodeType);
            Assert.Equal("", cached.LocalName);
            Assert.True(cached.MoveToFirstChild());
            Assert.Equal("job", cached.Name);
            List<string> walked = Walk(cached, false);
            // Each element gives Name=Value, where Value is all its descendant text ("a=text").
            // Its attributes follow, then its children: the text node inside b has no name
            // ("=text"), and the prefixed p:c adds its namespace URI and has an empty value.
            Assert.Equal(new[] { "a=text", "k=v", "b=text", "=text", "p:c urn:p=" }, walked);

            // The replay comes from the cache, so it gives the recorded walk of a document that
            // has changed since.
            document.DocumentElement.RemoveChild(document.DocumentElement.LastChild);
            document.DocumentElement.FirstChild.Attributes[0].Value = "w";
            // The removed p:c element and the old k=v value must both still appear.
            Assert.Equal(walked, Walk(cached, true));
        }

        /// <summary>
        /// Walks the children of the current element depth first and comes back to it. A replay
        /// asks for the cache at its first step down only.
        /// </summary>
        private static List<string> Walk(CachedNavigator navigator, bool fromCache)
        {
            List<string> names = new List<string>();
            if (!(fromCache ? navigator.MoveToFirstChild(true) : navigator.MoveToFirstChild()))
            {
                return names;
            }
            do
            {
                // Only a prefixed name gets its namespace URI, after a space, which produces "p:c
                // urn:p=".
                names.Add(navigator.Name + (navigator.Prefix.Length > 0 ? " " + navigator.NamespaceURI : "") + "=" + navigator.Value);
                if (navigator.MoveToFirstAttribute())
                {
                    do
                    {
                        names.Add(navigator.Name + "=" + navigator.Value);
                    } while (navigator.MoveToNextAttribute());
                    // Returns from the last attribute to the element, so the recursion and
                    // MoveToNext go on from the element.
                    navigator.MoveToParent();
                }
                // The recursive call ends back on the element it started from, so MoveToNext
                // continues among that element's siblings.
                names.AddRange(Walk(navigator, false));
            } while (navigator.MoveToNext());
            // Returns to the element the walk began on, as a caller's own MoveToNext loop expects.
            navigator.MoveToParent();
            return names;
        }
    }
}
