using System;
using System.Xml;
using System.Xml.XPath;

namespace Prisatro.Data
{
    /// <summary>
    /// A very simple XPathNavigator that only supports basic node features
    /// </summary>
    /// <remarks>
    /// This class is useful when the true underlying data store doesn't support XPath, but you want to perform some
    /// basic XPath operations on that underlying data store.
    /// 
    /// This class will only be able to navigate through an XmlDocument with only Element and Attribute nodes. If any ProcessingInstruction(except for the Declaration),
    /// Whitespace, Comment or CDATASection nodes exist, there may be problems with navigation.
    /// </remarks>
    public class SimpleXmlNavigator : XPathNavigator,
                                       IFormattable
    {
        #region Fields

        /// <summary>
        /// Position is the triple (node, attributeIndex, namespaceIndex), with childNavigator
        /// taking priority over all three. An index of -1 means "not on an attribute" or "not on a
        /// namespace", and at most one of the two is ever set at a time.
        /// </summary>
        private XmlDocument root;
        private XmlNode node;
        /// <summary>
        /// While this is non-null, every member forwards to it and the node, attribute and
        /// namespace fields are ignored. It is set only by MoveToFirstChild on a node without DOM
        /// children, and cleared by MoveToParent from its root or by MoveToRoot.
        /// </summary>
        private XPathNavigator childNavigator; // Used as a cache to imprough performance
        private int attributeIndex = -1;
        private int namespaceIndex = -1;
        private const string XmlnsNamespace = "http://www.w3.org/2000/xmlns/";
        #endregion
        #region Ctor

        /// <summary>
        /// Initializes a new instance of the SimpleXmlNavigator class
        /// </summary>
        /// <param name="rootElement">The root node of the underlying data</param>
        public SimpleXmlNavigator(XmlDocument rootElement)
        {
            this.root = rootElement;
            // A new navigator starts on the document node itself, so NodeType reports Root.
            this.node = root;

            this.childNavigator = null;
        }

        /// <summary>
        /// Initializes a new instance of the SimpleXmlNavigator class from another SimpleXmlNavigator, setting the same Position.
        /// </summary>
        /// <param name="navigator">The original SimpleXmlNavigator</param>
        public SimpleXmlNavigator(SimpleXmlNavigator navigator)
        {
            this.root = navigator.root;
            this.node = navigator.node;
            if (navigator.childNavigator != null)
            {
                // The cached child navigator is cloned so that moving the copy does not move the
                // original. The XmlNode references are shared.
                this.childNavigator = navigator.childNavigator.Clone();
            }
            else
            {
                this.childNavigator = null;
            }
            this.attributeIndex = navigator.attributeIndex;
            this.namespaceIndex = navigator.namespaceIndex;
        }
        #endregion

        #region Overridden XPathNavigator methods

        /// <summary>
        /// Creates a copy of the XPathNavigator
        /// </summary>
        /// <returns>The copy of the navigator</returns>
        public override XPathNavigator Clone()
        {
            return new SimpleXmlNavigator(this);
        }

        /// <summary>
        /// Creates a new XPathNavigator positioned at the same node as this XPathNavigator.
        /// </summary>
        /// <returns>A new XPathNavigator positioned at the same node as this XPathNavigator.</returns>
        public override XPathNavigator CreateNavigator()
        {
            // This defers to the base implementation rather than returning Clone() directly.
            return base.CreateNavigator();
        }

        /// <summary>
        /// Gets the XPathNodeType of the current node
        /// </summary>
        public override XPathNodeType NodeType
        {
            get
            {
                // The order of the checks matters, since the cached child navigator overrides
                // everything else and the attribute and namespace indexes override the element
                // node.
                if (childNavigator != null)
                { // If we're in a cached child node, return that node type
                    return childNavigator.NodeType;
                }
                else if (attributeIndex != -1)
                { // If we're in an attribute, return that
                    return XPathNodeType.Attribute;
                }
                else if (namespaceIndex != -1)
                { // If we're in a namespace, return that
                    return XPathNodeType.Namespace;
                }
                else if (node.NodeType == XmlNodeType.Document)
                { // If we're in the document node, return root
                    return XPathNodeType.Root;
                }
                else if (root == null)
                { // If there is no root, return root
                    return XPathNodeType.Root;
                }
                else
                { // Otherwise, we're in a normal element
                    return XPathNodeType.Element;
                }
            }
        }

        /// <summary>
        /// Gets the local name of the current node.
        /// </summary>
        /// <returns>The name of the current XML node returned by NodeType.</returns>
        public override string LocalName
        {
            get
            {
                string local = null;
                if (childNavigator != null)
                { // are we in a child navigator? return its local name
                    return childNavigator.LocalName;
                }
                else if (this.attributeIndex != -1)
                { // are we in an attribute? return its local name
                    // Attributes are addressed by position in the element's attribute collection,
                    // so adding or removing attributes shifts what attributeIndex points to.
                    local = node.Attributes[attributeIndex].LocalName;
                }
                else if (this.namespaceIndex != -1)
                { // are we in a namespace? return the namespace LocalName
                    // Namespaces are modelled as the attributes of the document element, whatever
                    // node is current. namespaceIndex indexes root.DocumentElement.Attributes, not
                    // node.Attributes.
                    local = root.DocumentElement.Attributes[namespaceIndex].LocalName;
                }
                else
                { // we're in an element node, return our local name
                    local = node.LocalName;
                }
                // An empty or null local name is replaced with a fixed placeholder, so callers
                // never see an empty LocalName.
                if (local == null || local.Length == 0)
                {
                    local = "ASDF"; // This is here to keep the property inheritor happy.
                }
                return local;
            }
        }
        /// <summary>
        /// Gets the qualified name of the current node.
        /// </summary>
        /// <remarks>
        /// The qualified name of the element, attribute, or namespace.
        /// If the Name is Empty, returns String, or the current node is not an element, attribute or namespaces, an empty string is returned.
        /// </remarks>
        public override string Name
        {
            get
            {
                if (childNavigator != null)
                { // are we in a child navigator? return its name
                    return childNavigator.Name;
                }
                else if (this.attributeIndex != -1)
                { // are we in an attribute? return its name
                    return node.Attributes[attributeIndex].Name;
                }
                else if (this.namespaceIndex != -1)
                { // are we in a namespace? return the namespace name
                    string name = root.DocumentElement.Attributes[namespaceIndex].Name;
                    // The default declaration "xmlns" maps to an empty prefix name, and "xmlns:p"
                    // maps to "p". For example, "xmlns:soap" gives "soap", since 6 is the length
                    // of "xmlns:".
                    if (name == "xmlns")
                    {
                        return String.Empty;
                    }
                    else if (name.StartsWith("xmlns:"))
                    {
                        return name.Substring(6);
                    }
                    else
                    {
                        return name;
                    }
                }
                else
                { // we're in an element node, return our name
                    return node.Name;
                }
            }
        }

        /// <summary>
        /// Gets the namespace URI of the current node.
        /// </summary>
        public override string NamespaceURI
        {
            get
            {
                if (childNavigator != null)
                { // are we in a child navigator? return its namespace
                    return childNavigator.NamespaceURI;
                }
                else if (this.attributeIndex != -1)
                { // are we in an attribute? return its namespace
                    return node.Attributes[attributeIndex].NamespaceURI;
                }
                else if (this.namespaceIndex != -1)
                { // are we in a namespace? return the namespace's namespace
                    return root.DocumentElement.Attributes[namespaceIndex].NamespaceURI;
                }
                else
                { // we're in an element node, return our namespace
                    return node.NamespaceURI;
                }
            }
        }
        /// <summary>
        /// Gets the prefix associated with the current node's namespace.
        /// </summary>
        public override string Prefix
        {
            get
            {
                if (childNavigator != null)
                { // are we in a child navigator? return its prefix
                    return childNavigator.Prefix;
                }
                else if (this.attributeIndex != -1)
                { // are we in an attribute? return its prefix
                    return node.Attributes[attributeIndex].Prefix;
                }
                else if (this.namespaceIndex != -1)
                { // are we in a namespace? return the namespace's prefix
                    return root.DocumentElement.Attributes[namespaceIndex].Prefix;
                }
                else
                { // we're in an element node, return our prefix
                    return node.Prefix;
                }
            }
        }
        /// <summary>
        /// Gets the text value of the current node.
        /// </summary>
        /// <remarks>
        /// This matches the Value Property from normal XmlReaders
        /// </remarks>
        public override string Value
        {
            get
            {
                if (childNavigator != null)
                { // are we in a child navigator? return its value
                    return childNavigator.Value;
                }
                else if (this.attributeIndex != -1)
                { // are we in an attribute? return its value
                    return node.Attributes[attributeIndex].Value;
                }
                else if (this.namespaceIndex != -1)
                { // are we in a namespace? return the namespace's value
                    return root.DocumentElement.Attributes[namespaceIndex].Value;
                }
                else
                { // we're in an element node, the value is just a string.empty
                    // Elements always report an empty Value, even when they contain text, unlike
                    // the standard XPathNavigator string value.
                    return string.Empty;
                }
            }
        }
        public override string BaseURI
        {
            get { return string.Empty; }
        }

        public override bool IsEmptyElement
        {
            get
            {
                if (this.childNavigator != null)
                { // If we're in a cached child node, return that isempty
                    return childNavigator.IsEmptyElement;
                }
                else if (this.attributeIndex != -1)
                { // If we're in an attribute, it's empty
                    return true;
                }
                else if (this.namespaceIndex != -1)
                { // If we're in a namespace, it's empty
                    return true;
                }
                else if (this.node.ChildNodes != null && this.node.ChildNodes.Count > 0)
                { // If we have a childNode, return false.
                    return false;
                }
                else
                { // otherwise return true.
                    return true;
                }
            }
        }
        public override string XmlLang
        {
            get { return "en-us"; }
        }

        public override XmlNameTable NameTable
        {
            // This throws if the navigator was built with a null document.
            get { return this.root.NameTable; }
        }

        public override object UnderlyingObject
        {
            get
            {
                if (childNavigator != null)
                { // If we're in a cached child node, return that
                    return childNavigator.UnderlyingObject;
                }
                else if (this.attributeIndex != -1)
                { // If we're in an attribute, return null
                    return null;
                }
                else if (this.namespaceIndex != -1)
                { // If we're in a namespace, return null
                    return null;
                }
                else
                { // otherwise return the node
                    return node;
                }
            }
        }

        public override bool HasAttributes
        {
            get
            {
                if (childNavigator != null)
                { // If we're in a cached child node, return that
                    return childNavigator.HasAttributes;
                }
                else if (this.attributeIndex != -1)
                { // If we're in an attribute, return false
                    return false;
                }
                else if (this.namespaceIndex != -1)
                { // If we're in a namespace, return false
                    return false;
                }
                else if (this.node.Attributes != null && this.node.Attributes.Count > 0)
                { // Otherwise, if we have more than 0 attributes, we have attributes.
                    return true;
                }
                else
                { // Otherwhise, we have no attributes..
                    return false;
                }
            }
        }

        public override string GetAttribute(string localName, string namespaceURI)
        {
            if (childNavigator != null)
            { // Send attribute get to our child.
                return childNavigator.GetAttribute(localName, namespaceURI);
            }
            // HasAttributes is false on an attribute or namespace position, so this lookup only
            // runs on an element. The lookup is by local name and namespace URI.
            if (this.HasAttributes)
            { // If we have attributes, attempt to get the correct one.
                XmlAttribute attribute = this.node.Attributes[localName, namespaceURI];
                if (attribute != null)
                { // If the attribute is not null (meaning we found it), return its value
                    return attribute.Value;
                }
            }
            // otherwise return string.empty.
            return string.Empty;
        }
        public override bool MoveToAttribute(string localName, string namespaceURI)
        {
            throw new NotImplementedException();
        }

        public override bool MoveToFirstAttribute()
        {
            if (childNavigator != null)
            { // Send to our child navigator
                return childNavigator.MoveToFirstAttribute();
            }
            if (this.namespaceIndex != -1)
            { // We can't move from a namespace
                return false;
            }
            // The attribute index always starts at 0. Nothing here checks that the current
            // position is not already an attribute.
            if (this.node.Attributes != null && this.node.Attributes.Count > 0)
            { // If we have attributes, set our attribute index to 0.
                this.attributeIndex = 0; // Really this is the first Attribute in collection
                return true;
            }
            else
            { // otherwise we can't move..
                return false;
            }
        }

        public override bool MoveToNextAttribute()
        {
            if (childNavigator != null)
            { // Send to our child navigator
                return childNavigator.MoveToNextAttribute();
            }
            if (this.namespaceIndex != -1)
            { // We can't move from a namespace
                return false;
            }
            // From an element, where the index is -1, this moves to attribute 0. This assumes
            // node.Attributes is non-null, which holds for elements but not for the document node.
            if (this.node.Attributes.Count > this.attributeIndex + 1)
            { // If we have more attributes, increment our index.
                this.attributeIndex++;
                return true;
            }
            else
            { // otherwise there are no more attributes.
                return false;
            }
        }
        public override void CreateAttribute(string prefix, string localName, string namespaceURI, string value)
        {
            if (childNavigator != null)
            { // Send Create Attribute call to our child navigator
                childNavigator.CreateAttribute(prefix, localName, namespaceURI, value);
                return;
            }

            // Otherwise, we should create the attribute on ourselves...
            if (this.node.Attributes == null)
            {
                throw new Exception("Node doesnot provide Attributes");
            }
            // The attribute keeps its prefix and namespaceURI.
            if (this.node is XmlElement)
            {
                XmlAttribute attribute = this.root.CreateAttribute(prefix, localName, namespaceURI);
                attribute.Value = value;
                ((XmlElement)node).SetAttributeNode(attribute);
                return;
            }
            throw new NotImplementedException();

        }

        public override bool MoveToFirstNamespace(XPathNamespaceScope namespaceScope)
        {
            if (childNavigator != null)
            { // Send to our child navigator
                return childNavigator.MoveToFirstNamespace(namespaceScope);
            }
            if (this.attributeIndex != -1)
            { // We can't move from an attribute
                return false;
            }
            // This reads the document element's namespace declarations regardless of the current
            // node, and throws if the document has no document element. The search starts before
            // the first attribute; where there is no declaration, the index stays -1.
            this.namespaceIndex = -1;
            return MoveToNextNamespace(namespaceScope);
        }

        public override bool MoveToNextNamespace(XPathNamespaceScope namespaceScope)
        {
            if (childNavigator != null)
            { // Send to our child navigator
                return childNavigator.MoveToNextNamespace(namespaceScope);
            }
            if (this.attributeIndex != -1)
            { // We can't move from an attribute
                return false;
            }
            // From -1 this finds the first namespace declaration of the document element, passing
            // over its attributes that declare no namespace.
            int index = this.namespaceIndex + 1;
            while (index < root.DocumentElement.Attributes.Count && root.DocumentElement.Attributes[index].NamespaceURI != XmlnsNamespace) { index++; }
            if (index < root.DocumentElement.Attributes.Count)
            { // If we have more namespaces, move our index to the next one.
                this.namespaceIndex = index;
                return true;
            }
            else
            { // otherwise there are no more namepsaces.
                return false;
            }
        }

        public override bool MoveToNext()
        {
            if (childNavigator != null)
            { // Send to our child navigator
                return childNavigator.MoveToNext();
            }
            if (this.attributeIndex != -1)
            { // We can't move from an attribute
                return false;
            }
            if (this.namespaceIndex != -1)
            { // We can't move from a namepace
                return false;
            }
            // NextSibling includes text, comment and whitespace nodes, which is why the class
            // expects element-only documents.
            if (this.node.NextSibling != null)
            { // If we have another sibling, move to it
                this.node = this.node.NextSibling;
                return true;
            }
            else
            { // otherwise we can't move..
                return false;
            }
        }

        public override bool MoveToPrevious()
        {
            if (this.childNavigator != null)
            { // Send to our child navigator
                return childNavigator.MoveToPrevious();
            }

            if (this.attributeIndex != -1)
            { // We can't move from an attribute
                return false;
            }
            if (this.namespaceIndex != -1)
            { // We can't move from a namepace
                return false;
            }

            throw new NotImplementedException();
        }

        public override bool MoveToFirst()
        {
            if (this.childNavigator != null)
            { // Send to our child navigator
                return childNavigator.MoveToFirst();
            }
            if (this.attributeIndex != -1)
            { // We can't move from an attribute
                return false;
            }
            if (this.namespaceIndex != -1)
            { // We can't move from a namepace
                return false;
            }
            throw new NotImplementedException();
        }

        public override bool MoveToFirstChild()
        {
            if (this.childNavigator != null)
            { // Send to our child navigator
                return childNavigator.MoveToFirstChild();
            }
            if (this.attributeIndex != -1)
            { // We can't move from an attribute
                return false;
            }
            if (this.namespaceIndex != -1)
            { // We can't move from a namepace
                return false;
            }
            // When the DOM node has children, navigation stays in this navigator and does not use
            // the cache.
            if (this.node.ChildNodes != null && this.node.ChildNodes.Count > 0)
            { // Support for common XML input
                this.node = node.FirstChild;
                return true;
            }
            if (this.node != null)
            {
                // Create Cache the childNavigator
                this.childNavigator = this.node.CreateNavigator();
                if (childNavigator != null)
                { // Attempt to move to child of child
                    if (childNavigator.MoveToFirstChild())
                    { // If successful, we're good
                        return true;
                    }
                    else
                    { // otherwise that child doesn't work...
                        this.childNavigator = null; // clear cache
                    }
                }
            }
            // If we couldn't make the child node work, we can't move..
            return false;
        }

        public override bool MoveToParent()
        {
            if (this.childNavigator != null)
            {
                // When the child navigator is back at its own root, clearing the cache returns
                // this navigator to the node that created it, and that counts as the parent step.
                if (this.childNavigator.NodeType != XPathNodeType.Root)
                { // Send to our child navigator
                    return childNavigator.MoveToParent();
                }// Root is a special case, we can simply clear the cache and have the above parent if(). Since its XPath document, this is valid XML. It's just a hack so we can have the same node as parent is the 'whole doc'.
                childNavigator = null;
                return true;

            }
            if (this.attributeIndex != -1)
            { // Move from the attribute back to its element
                // Leaving an attribute keeps node unchanged, so the parent of an attribute is its
                // owner element.
                this.attributeIndex = -1;
                return true;
            }
            if (this.namespaceIndex != -1)
            { // Move from the namespace back to its element
                this.namespaceIndex = -1;
                return true;
            }
            // From the document node this returns false. From the document element it moves to the
            // document, which NodeType reports as Root.
            if (this.node.ParentNode != null && this.node.NodeType != XmlNodeType.Document)
            { // If the parent node isn't the document, we're safe
                this.node = this.node.ParentNode;
                return true;
            }
            else
            { // can't move to a non-element parents
                return false;
            }
        }
        public override void MoveToRoot()
        {
            if (this.childNavigator != null)
            {  // Send to our child navigator
                this.childNavigator = null;
            }
            this.attributeIndex = -1;
            this.namespaceIndex = -1;

            this.node = this.root;
        }

        public override bool MoveTo(XPathNavigator other)
        {
            if (other is SimpleXmlNavigator)
            {
                SimpleXmlNavigator castOther = (SimpleXmlNavigator)other;

                // Root identity uses reference comparison. Navigators over different documents
                // cannot be aligned.
                if (castOther.root != this.root)
                {
                    throw new ArgumentException("Not same root node");
                }
                this.node = castOther.node;
                // The child navigator is cloned, so moving one navigator does not move the other.
                this.childNavigator = (castOther.childNavigator != null) ? castOther.childNavigator.Clone() : null;
                this.attributeIndex = castOther.attributeIndex;
                this.namespaceIndex = castOther.namespaceIndex;
                return true;
            }
            else
            {
                return false;
            }
        }
        public override bool MoveToId(string id)
        {
            throw new NotImplementedException();
        }

        public override bool IsSamePosition(XPathNavigator other)
        {
            // The cached child navigators' positions are compared too.
            if (other is SimpleXmlNavigator &&
                this.node == ((SimpleXmlNavigator)other).node &&
                this.node.Name == ((SimpleXmlNavigator)other).node.Name &&
                this.attributeIndex == ((SimpleXmlNavigator)other).attributeIndex &&
                this.namespaceIndex == ((SimpleXmlNavigator)other).namespaceIndex &&
                ((this.childNavigator == null) ? (((SimpleXmlNavigator)other).childNavigator == null) : (((SimpleXmlNavigator)other).childNavigator != null && this.childNavigator.IsSamePosition(((SimpleXmlNavigator)other).childNavigator))))
            {
                return true;
            }
            return false;
        }

        public override bool HasChildren
        {
            get
            {
                if (this.childNavigator != null)
                { // If we're in a cached child node, return that
                    return childNavigator.HasChildren;
                }
                else if (this.attributeIndex != -1)
                { // If we're in an attribute, return false
                    return false;
                }
                else if (this.namespaceIndex != -1)
                { // If we're in a namespace, return false
                    return false;
                }
                else if (this.node.ChildNodes != null && this.node.ChildNodes.Count > 0)
                { // Otherwise, if we have more than 0 child nodes, we have children.
                    return true;
                }
                else
                { // Otherwise, we have no children.
                    return false;
                }
            }
        }
        #endregion

        #region Non-XPathNavigator methods
        public void ReplaceSelf(XmlNode newNode)
        {
            if (this.childNavigator != null)
            { // We're not in the correct navigator position, error
                throw new InvalidOperationException();
            }
            // A cached child position or an attribute or namespace position fails here.
            if (this.NodeType != XPathNodeType.Element)
            { // we can't replace a node we're not in.
                throw new InvalidOperationException();
            }
            // newNode must already be a sibling under the same parent. The navigator still points
            // at the replaced node afterwards.
            if (this.node.ParentNode != newNode.ParentNode)
            { // we cant replace a node with one in a different parent
                throw new InvalidOperationException();
            }

            this.node.ParentNode.ReplaceChild(newNode, this.node);
        }

        /// <summary>
        /// Deletes the current node and its children.
        /// </summary>
        public override void DeleteSelf()
        {
            if (this.childNavigator != null)
            { // We're not in the correct navigator position, error
                throw new InvalidOperationException();
            }
            if (this.attributeIndex != -1)
            { // Remove only the attribute and move back to its element
                this.node.Attributes.RemoveAt(this.attributeIndex);
                this.attributeIndex = -1;
                return;
            }
            if (this.namespaceIndex != -1)
            { // A namespace node cannot be deleted
                throw new InvalidOperationException();
            }
            // After removal the navigator moves to the parent of the deleted node.
            XmlNode parent = this.node.ParentNode;
            parent.RemoveChild(this.node);
            this.node = parent;
        }
        #endregion

        #region IFormattable Members

        public string ToString(string format, IFormatProvider formatProvider)
        {
            // Without a format, an attribute yields its value and anything else yields its markup.
            if (string.IsNullOrEmpty(format))
            {
                XPathNodeType nodeType = this.NodeType;
                if (nodeType == XPathNodeType.Attribute)
                {
                    format = "Value";
                }
                else
                {
                    format = "OuterXml";
                }
            }

            switch (format)
            {
                case "Name":
                    return this.Name;

                case "Value":
                    return this.Value;

                case "InnerXml":
                    return this.InnerXml;

                case "OuterXml":
                    return this.OuterXml;

                default:
                    // Any other format is passed to the underlying object only if it implements
                    // IFormattable. Otherwise a FormatException is thrown.
                    if (this.UnderlyingObject is IFormattable)
                    {
                        return ((IFormattable)this.UnderlyingObject).ToString(format, formatProvider);
                    }
                    break;
            }

            throw new FormatException(string.Format("The {0} format string is not supported.", format));
        }
        #endregion

    }
}
