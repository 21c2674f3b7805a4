/*
 * Exposes a tree of IDataElement nodes as an XPathNavigator so that XPath queries and XML output
 * can run over it, and turns navigator positions into strings. The position is the element held in
 * node plus attributeIndex, which is -1 on the element itself and otherwise indexes into
 * node.GetAttributes(). When a childless element implements IXPathNavigable, MoveToFirstChild
 * enters it through childNavigator. While that field is set, most members forward to it until
 * MoveToParent or MoveToRoot climbs back out. XmlFormatter applies the same format names to any
 * XPathNavigator handed to string formatting.
 */
using System;
using System.Xml;
using System.Xml.XPath;

namespace Prisatro.Data
{
    public class DataNavigator : System.Xml.XPath.XPathNavigator, IFormattable
    {
        /// <summary>
        /// Shared by a navigator and all its clones; the copy constructor takes it back by casting
        /// NameTable to NameTable.
        /// </summary>
        private NameTable nametable;
        /// <summary>
        /// Fixed at construction and copied to clones; MoveTo compares it by reference to refuse
        /// navigators over a different tree.
        /// </summary>
        private IDataElement root;
        private IDataElement node;
        /// <summary>
        /// Non-null only while the position is inside a nested document entered from an
        /// IXPathNavigable node; the whole position then lives in this navigator, and node stays on
        /// the owning element.
        /// </summary>
        private System.Xml.XPath.XPathNavigator childNavigator;
        /// <summary>
        /// -1 means the position is the element in node; 0 or more selects an entry of
        /// node.GetAttributes() while node stays on the owning element.
        /// </summary>
        private int attributeIndex = -1;

        #region Конструкторы

        public DataNavigator(IDataElement rootElement)
        {
            nametable = new NameTable();
            // The name table starts out holding the empty string, which is what NamespaceURI and
            // Prefix return for elements of the data tree.
            nametable.Add(string.Empty);

            root = rootElement;
            // The start element need not be the top of its tree; MoveToRoot still climbs Parent
            // links past it.
            node = root;
            childNavigator = null;
        }

        public DataNavigator(DataNavigator navigator)
        {
            nametable = (System.Xml.NameTable)navigator.NameTable;

            root = navigator.root;
            node = navigator.node;

            if (navigator.childNavigator != null)
            {
                // Cloning the nested navigator keeps the two navigators independent inside a
                // nested document too.
                childNavigator = navigator.childNavigator.Clone();
            }
            else
            {
                childNavigator = null;
            }

            attributeIndex = navigator.attributeIndex;
        }

        #endregion

        #region Свойства XPathNavigator

        /// <summary>
        /// The order of checks matters: the nested view wins, then an attribute, then the element.
        /// An element with no Parent reports Root, so the top element of the data tree acts as the
        /// document root.
        /// </summary>
        public override System.Xml.XPath.XPathNodeType NodeType
        {
            get
            {
                if (childNavigator != null)
                {
                    return childNavigator.NodeType;
                }

                // Возвращаем Атрибут
                if (attributeIndex != -1)
                {
                    return XPathNodeType.Attribute;
                }

                if (node.Parent == null)
                {
                    return XPathNodeType.Root;
                }
                else
                {
                    return XPathNodeType.Element;
                }
            }
        }

        public override string LocalName
        {
            get
            {
                string str = null;

                if (childNavigator != null)
                {
                    return childNavigator.LocalName;
                }
                if (attributeIndex != -1)
                {
                    str = node.GetAttributes()[attributeIndex].Name;
                }
                else
                {
                    str = node.Name;
                }
                // Unlike Name, a null or empty element or attribute name is replaced by a fixed
                // non-empty string, so LocalName is never empty outside a nested document.
                if (str == null || str.Length == 0)
                {
                    str = "ASDF";
                }
                return str;
            }
        }

        public override string Name
        {
            get
            {
                if (childNavigator != null)
                {
                    return childNavigator.Name;
                }

                if (attributeIndex != -1)
                {
                    return node.GetAttributes()[attributeIndex].Name;
                }

                return node.Name;
            }
        }

        public override string NamespaceURI
        {
            get
            {
                if (childNavigator != null)
                {
                    return childNavigator.NamespaceURI;
                }
                // Elements and attributes of the data tree carry no namespace.
                return string.Empty;
            }
        }

        public override string Prefix
        {
            get
            {
                if (childNavigator != null)
                {
                    return childNavigator.Prefix;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Elements give an empty string rather than their concatenated text; only attributes carry
        /// a value, which is the attribute's StringValue.
        /// </summary>
        public override string Value
        {
            get
            {
                if (childNavigator != null)
                {
                    return childNavigator.Value;
                }

                if (attributeIndex != -1)
                {
                    return node.GetAttributes()[attributeIndex].StringValue;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public override string BaseURI
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// An element counts as empty when Children is null or has no entries, even if it has
        /// attributes; an attribute always reports empty.
        /// </summary>
        public override bool IsEmptyElement
        {
            get
            {
                if (childNavigator != null)
                {
                    return childNavigator.IsEmptyElement;
                }

                if (attributeIndex != -1)
                {
                    return true;
                }

                if (node.Children != null && node.Children.Count > 0)
                {
                    return false;
                }

                return true;
            }
        }

        public override string XmlLang
        {
            get
            {
                return "en-us";
            }
        }

        public override XmlNameTable NameTable
        {
            get
            {
                return nametable;
            }
        }

        /// <summary>
        /// Attributes have no object of their own and yield null, so the fallback format in
        /// ToString can't reach them; an element yields the IDataElement itself.
        /// </summary>
        public override object UnderlyingObject
        {
            get
            {
                if (childNavigator != null)
                {
                    return childNavigator.UnderlyingObject;
                }

                if (attributeIndex != -1)
                {
                    return null;
                }

                return node;
            }
        }

        #endregion

        #region Методы XPathNavigator

        /// <summary>
        /// Clones copy the position but share the element objects, so edits made through one
        /// navigator (CreateAttribute, ReplaceSelf, DeleteSelf) are seen by the others.
        /// </summary>
        public override System.Xml.XPath.XPathNavigator Clone()
        {
            return new DataNavigator(this);
        }

        public override XPathNavigator CreateNavigator()
        {
            // The base implementation returns Clone(), which gives a new DataNavigator at the same
            // position.
            return base.CreateNavigator();
        }

        /// <summary>
        /// Reports false while on an attribute, so GetAttribute called there returns an empty
        /// string.
        /// </summary>
        public override bool HasAttributes
        {
            get
            {
                if (childNavigator != null)
                {
                    return childNavigator.HasAttributes;
                }

                if (attributeIndex != -1)
                {
                    return false;
                }

                if (node.AttributeCount > 0)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Outside a nested document namespaceURI is ignored and lookup goes by name through
        /// node.GetAttribute. A missing attribute, an element without attributes, or a position on
        /// an attribute all give an empty string.
        /// </summary>
        public override string GetAttribute(string localName, string namespaceURI)
        {
            if (childNavigator != null)
            {
                return childNavigator.GetAttribute(localName, namespaceURI);
            }

            if (HasAttributes)
            {
                DataAttribute attribute = node.GetAttribute(localName);
                if (attribute != null)
                {
                    return attribute.StringValue;
                }
            }

            return string.Empty;
        }

        public override bool MoveToAttribute(string localName, string namespaceURI)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Moving onto an attribute only sets attributeIndex; node keeps the owning element, so
        /// MoveToParent returns just by resetting the index.
        /// </summary>
        public override bool MoveToFirstAttribute()
        {
            if (childNavigator != null)
            {
                return childNavigator.MoveToFirstAttribute();
            }

            if (node.AttributeCount > 0)
            {
                attributeIndex = 0;
                return true;
            }
            else
            {
                return false;
            }
        }

        public override bool MoveToNextAttribute()
        {
            if (childNavigator != null)
            {
                return childNavigator.MoveToNextAttribute();
            }

            // Example: with AttributeCount 3 and attributeIndex 1, 3 > 2 holds and the index
            // becomes 2; from 2, 3 > 3 fails and the position stays. From the element itself
            // (index -1) this acts like MoveToFirstAttribute.
            if (node.AttributeCount > this.attributeIndex + 1)
            {
                attributeIndex++;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Outside a nested document prefix and namespaceURI are ignored and the navigator does not
        /// move. Only a DataElement node can take the new attribute, which is stored through
        /// SetAttribute.
        /// </summary>
        public override void CreateAttribute(string prefix, string localName, string namespaceURI, string value)
        {
            if (childNavigator != null)
            {
                childNavigator.CreateAttribute(prefix, localName, namespaceURI, value);
            }
            else
            {
                // Узел не может содержать более одного атрибута с одинаковым именем
                // Узел не может содержать атрибут и подэлемент с одинаковым именем
                if (node.HasAttribute(localName))
                {
                    throw new Exception("Attribute can't overwrite Property");
                }

                if (node is DataElement)
                {
                    ((DataElement)node).SetAttribute(localName, value);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// The data tree has no namespaces, so namespace lookups return empty and namespace moves
        /// return false.
        /// </summary>
        public override string GetNamespace(string localname)
        {
            return string.Empty;
        }

        public override bool MoveToNamespace(string Namespace)
        {
            return false;
        }

        public override bool MoveToFirstNamespace(XPathNamespaceScope namespaceScope)
        {
            return false;
        }

        public override bool MoveToNextNamespace(XPathNamespaceScope namespaceScope)
        {
            return false;
        }

        /// <summary>
        /// A sibling is found through the node's index in Parent.Children. The last child, the top
        /// element and an attribute all stay put and return false. Example: as child 1 of 3,
        /// IndexOf gives 1 and 3 &gt; 2 holds, so the position moves to child 2.
        /// </summary>
        public override bool MoveToNext()
        {
            if (childNavigator != null)
            {
                return childNavigator.MoveToNext();
            }

            if (attributeIndex != -1)
            {
                return false;
            }

            if (node.Parent != null)
            {
                int id = node.Parent.Children.IndexOf(node);
                if (node.Parent.Children.Count > (id + 1))
                {
                    node = node.Parent.Children[id + 1];
                    return true;
                }
            }

            return false;
        }

        public override bool MoveToPrevious()
        {
            if (childNavigator != null)
            {
                return childNavigator.MoveToPrevious();
            }

            if (attributeIndex != -1)
            {
                return false;
            }

            throw new NotImplementedException();
        }

        public override bool MoveToFirst()
        {
            if (childNavigator != null)
            {
                return childNavigator.MoveToFirst();
            }

            if (attributeIndex != -1)
            {
                return false;
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Real children take precedence; only a node without children that implements
        /// IXPathNavigable is entered as a nested document.
        /// </summary>
        public override bool MoveToFirstChild()
        {
            if (childNavigator != null)
            {
                return childNavigator.MoveToFirstChild();
            }

            if (attributeIndex != -1)
            {
                return false;
            }

            if (node.Children != null && node.Children.Count > 0)
            {
                node = node.Children[0];
                return true;
            }
            
            if (node is IXPathNavigable)
            {
                childNavigator = ((IXPathNavigable)node).CreateNavigator();
                if (childNavigator != null)
                {
                    // The nested navigator starts at its own root, which is passed over by moving
                    // straight to its first child; if it has none, the field is cleared again and
                    // the position stays on node.
                    if (childNavigator.MoveToFirstChild())
                    {
                        return true;
                    }
                    else
                    {
                        childNavigator = null;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Leaves the nested view before anything else, then an attribute, then moves the element
        /// up; the top element returns false.
        /// </summary>
        public override bool MoveToParent()
        {
            if (childNavigator != null)
            {
                // A nested view standing at its own root stands for the owning node, so clearing
                // it completes the move.
                if (childNavigator.NodeType == XPathNodeType.Root)
                {
                    childNavigator = null;
                    return true;
                }

                // The nested document's root was passed over on the way down, so the way up
                // passes over it too and returns to the owning node.
                bool moved = childNavigator.MoveToParent();
                if (childNavigator.NodeType == XPathNodeType.Root)
                {
                    childNavigator = null;
                }
                return moved;
            }

            // From an attribute the parent is the owning element, which node already holds.
            if (attributeIndex != -1)
            {
                attributeIndex = -1;
                return true;
            }

            if (node.Parent != null)
            {
                node = node.Parent;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Climbs Parent links from the current node rather than jumping to root, so it reaches the
        /// top of the whole tree even when the navigator was built on an inner element.
        /// </summary>
        public override void MoveToRoot()
        {
            if (childNavigator != null)
            {
                childNavigator = null;
            }
            attributeIndex = -1;

            while (node.Parent != null)
            {
                node = node.Parent;
            }
        }

        /// <summary>
        /// Only another DataNavigator over the same root object can be adopted. Any other navigator
        /// type returns false and leaves this position unchanged, while a DataNavigator over a
        /// different root throws.
        /// </summary>
        public override bool MoveTo(System.Xml.XPath.XPathNavigator other)
        {
            if (other is DataNavigator)
            {
                DataNavigator otherNavigator = (DataNavigator)other;
                if (otherNavigator.root != root)
                {
                    throw new ArgumentException("Not same root node");
                }
                else
                {
                    this.node = otherNavigator.node;
                    // The child navigator is cloned, not shared, so moving one navigator never
                    // moves the other's nested view.
                    this.childNavigator = (otherNavigator.childNavigator != null) ? otherNavigator.childNavigator.Clone() : null;
                    this.attributeIndex = otherNavigator.attributeIndex;
                    return true;
                }
            }

            return false;
        }

        public override bool MoveToId(string id)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Elements are matched by Name and ElementId rather than by reference, so two distinct
        /// elements that share both compare as the same position.
        /// </summary>
        public override bool IsSamePosition(System.Xml.XPath.XPathNavigator other)
        {
            // Name, ElementId, attribute index and the nested view's position are compared.
            if ((other is DataNavigator) && (node.Name == ((DataNavigator)other).node.Name) && (node.ElementId == ((DataNavigator)other).node.ElementId)
                && (attributeIndex == ((DataNavigator)other).attributeIndex)
                && ((childNavigator == null) ? (((DataNavigator)other).childNavigator == null) : (((DataNavigator)other).childNavigator != null && childNavigator.IsSamePosition(((DataNavigator)other).childNavigator))))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts only real children; a node that MoveToFirstChild would enter as a nested document
        /// still reports false here.
        /// </summary>
        public override bool HasChildren
        {
            get
            {
                if (childNavigator != null)
                {
                    return childNavigator.HasChildren;
                }

                if (attributeIndex != -1)
                {
                    return false;
                }

                if (node.Children != null && node.Children.Count > 0)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Puts newNode into its parent's Children at the current element's index and moves onto
        /// it. newNode must already have the same Parent. A nested view, an attribute position or
        /// the top element (NodeType Root) raise InvalidOperationException.
        /// </summary>
        public void ReplaceSelf(DataElement newNode)
        {
            if (childNavigator != null)
            {
                throw new InvalidOperationException();
            }

            if (NodeType != System.Xml.XPath.XPathNodeType.Element)
            {
                throw new InvalidOperationException();
            }

            if (node.Parent != newNode.Parent)
            {
                throw new InvalidOperationException();
            }

            // Example: replacing child 2 of 4 writes newNode into slot 2, and the siblings keep
            // their indices.
            int id = node.Parent.Children.IndexOf(node);

            DataElement old = (DataElement)node.Parent.Children[id];
            node.Parent.Children[id] = newNode;

            this.node = newNode;
        }

        /// <summary>
        /// Inside a nested document this throws; otherwise the position afterwards is the owning
        /// element or the parent of the removed node.
        /// </summary>
        public override void DeleteSelf()
        {
            if (childNavigator != null)
            {
                throw new InvalidOperationException();
            }

            // On an attribute only the attribute is removed, and the navigator returns to its element.
            if (attributeIndex != -1)
            {
                // The attribute is cleared by setting its value to null under its own name.
                node.SetAttribute(node.GetAttributes()[attributeIndex].Name, null);
                attributeIndex = -1;
                return;
            }

            System.Collections.ObjectModel.Collection<IDataElement> children = node.Parent.Children;
            int index = children.IndexOf(node);

            if (index == -1)
            {
                throw new Exception("Self not found in Parent.Children");
            }

            // The navigator moves to the parent of the removed node.
            children.RemoveAt(index);
            node = node.Parent;
        }

        #endregion

        #region IFormattable Members

        /// <summary>
        /// With no format, attributes print their Value and everything else its OuterXml. Example:
        /// "Name" on an element named Item gives "Item". An unknown format such as "N2" goes to the
        /// underlying element when it is IFormattable; otherwise FormatException is thrown.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (string.IsNullOrEmpty(format))
            {
                XPathNodeType type = this.NodeType;
                if (type == XPathNodeType.Attribute)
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

    /// <summary>
    /// Lets string.Format render navigators with formats such as {0:Name}: GetFormat hands out this
    /// object as the ICustomFormatter, and Format applies the same rules as DataNavigator.ToString
    /// to any XPathNavigator.
    /// </summary>
    public class XmlFormatter : IFormatProvider, ICustomFormatter
    {
        #region IFormatProvider Members

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            if (arg is XPathNavigator)
            {
                XPathNavigator navigator = (XPathNavigator)arg;

                if (string.IsNullOrEmpty(format))
                {
                    XPathNodeType type = navigator.NodeType;
                    if (type == XPathNodeType.Attribute)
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
                        return navigator.Name;

                    case "Value":
                        return navigator.Value;

                    case "InnerXml":
                        return navigator.InnerXml;

                    case "OuterXml":
                        return navigator.OuterXml;

                    default:
                        if (navigator.UnderlyingObject is IFormattable)
                        {
                            return ((IFormattable)navigator.UnderlyingObject).ToString(format, formatProvider);
                        }

                        break;
                }

                throw new FormatException(string.Format("The {0} format string is not supported.", format));
            }
            else
            {
                // Arguments that are not navigators fall back to their own IFormattable.ToString,
                // or to plain ToString.
                if (arg is IFormattable)
                {
                    return ((IFormattable)arg).ToString(format, formatProvider);
                }
                else
                {
                    // A null argument gives an empty string.
                    return (arg != null) ? arg.ToString() : string.Empty;
                }
            }
        }

        /// <summary>
        /// Only requests for ICustomFormatter are answered, which is the type string.Format asks a
        /// provider for; any other type gets null.
        /// </summary>
        public object GetFormat(Type formatType)
        {
            if (formatType == typeof(ICustomFormatter))
            {
                return this;
            }
            return null;
        }

        #endregion
    }
}
