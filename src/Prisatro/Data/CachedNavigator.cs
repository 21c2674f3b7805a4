/*
 * Wraps an XPathNavigator and records each node reached by forward moves into a tree of Item
 * objects, so a subtree already walked can be walked again without moving the base navigator.
 * While cacheLevel is zero, each move is passed to the base navigator and the node it lands on is
 * copied into a new Item linked to currentItem. A failed move stores a sentinel Item of type All
 * at that link. MoveToFirstChild(true) on an item whose child subtree CheckForEnds finds complete
 * enters replay and raises cacheLevel; moves then follow the recorded links, and MoveToParent
 * lowers it until recording resumes where the base navigator still sits. Nothing is recorded until
 * MoveToParent finds the base navigator on its root.
 */
using System;
using System.Xml;
using System.Xml.XPath;

namespace Prisatro.Data
{
    public class CachedNavigator : XPathNavigator
    {
        /// <summary>
        /// One recorded node. A null link means that direction has not been read yet; a link to an
        /// Item of type All means it was read and nothing is there (no children, no attributes, or
        /// no further sibling).
        /// </summary>
        protected class Item
        {
            public string Name;
            public string NamespaceURI;
            public string Value;
            public Item Parent;
            public Item Previous;
            public Item Next;
            public Item FirstChild;
            public Item FirstAttribute;
            /// <summary>
            /// All is used only as the end marker, so a fresh Item is a sentinel until a move
            /// copies the base navigator's node type into it.
            /// </summary>
            public XPathNodeType NodeType = XPathNodeType.All;
        }


        // Data
        Item rootItem = null, currentItem = null;
        /// <summary>
        /// Depth of replay. Zero means recording, in step with baseNavigator; each move into a
        /// cached first child or first attribute adds one and each replayed MoveToParent takes one
        /// off, so getting back to zero leaves currentItem on the item matching the base
        /// navigator's position.
        /// </summary>
        int cacheLevel = 0;
        XPathNavigator baseNavigator;
        XmlNamespaceManager namespaceManager;

        /// <summary>
        /// The base navigator is not moved here and currentItem stays null, so MoveToFirstChild,
        /// MoveToNext, MoveToFirstAttribute and MoveToNextAttribute throw until MoveToParent has
        /// built the root item.
        /// </summary>
        public CachedNavigator(XPathNavigator baseNavigator)
        {
            this.baseNavigator = baseNavigator;
            namespaceManager = new XmlNamespaceManager(baseNavigator.NameTable);
        }

        /// <summary>
        /// Undo all CacheContext
        /// </summary>
        public void ClearCache()
        {
            // Drops the whole recorded tree and leaves replay; the base navigator keeps its
            // position, and a new tree starts only when a later MoveToParent finds it on the root.
            this.rootItem = null;
            this.currentItem = null;
            this.cacheLevel = 0;
        }
        /// <summary>
        /// The move methods step over sentinels rather than onto them, so the node properties below
        /// read a real recorded node; a sentinel here throws.
        /// </summary>
        protected Item CurrentItem
        {
            get
            {
                if (currentItem.NodeType == XPathNodeType.All)
                {
                    throw new InvalidOperationException("MqttItem has All type");
                }
                return currentItem;
            }
        }
        public override System.Xml.XmlNameTable NameTable
        {
            get { return baseNavigator.NameTable; }
        }
        public override XPathNodeType NodeType
        {
            get { return CurrentItem.NodeType; }
        }
        public override string LocalName
        {
            get
            {
                // For a recorded name "x:item" the colon is at 1 and this gives "item"; a name
                // with no colon, or one starting with a colon (idx 0), is returned whole. Prefix
                // splits the same way.
                int idx = CurrentItem.Name.IndexOf(':');
                if (idx > 0)
                    return CurrentItem.Name.Substring(idx + 1);
                else
                    return CurrentItem.Name;
            }
        }
        public override string Name
        {
            get { return CurrentItem.Name; }
        }
        public override string NamespaceURI
        {
            get
            {
                // Recorded with the item, since the base navigator may be elsewhere during replay.
                return CurrentItem.NamespaceURI;
            }
        }
        public override string Prefix
        {
            get
            {
                int idx = CurrentItem.Name.IndexOf(':');
                if (idx > 0)
                    return CurrentItem.Name.Substring(0, idx);
                else
                    return string.Empty;
            }
        }
        public override string BaseURI
        {
            get { throw new NotImplementedException(); }
        }
        public override bool IsEmptyElement
        {
            get { throw new NotImplementedException(); }
        }
        public override string Value
        {
            get
            {
                return CurrentItem.Value;
            }
        }

        public override XPathNavigator Clone()
        {
            throw new InvalidOperationException("Clone is not possible for Cache");
        }

        public override bool IsSamePosition(XPathNavigator other)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reports whether the sibling chain from firstItem, and beneath each non-attribute item
        /// its children and attributes, was read through to the end markers. Any null link means a
        /// move there was never recorded and replay could not follow it, so the result is false.
        /// Example: child B with sentinel FirstChild, sentinel FirstAttribute and sentinel Next
        /// gives true; if B.Next is still null, false.
        /// </summary>
        protected bool CheckForEnds(Item firstItem)
        {
            Item child = firstItem;
            do
            {
                if (child.NodeType != XPathNodeType.Attribute)
                {
                    if (child.FirstChild == null)
                        return false;
                    if (child.FirstChild.NodeType != XPathNodeType.All && !CheckForEnds(child.FirstChild))
                        return false;
                    if (child.FirstAttribute == null)
                        return false;
                    if (child.FirstAttribute.NodeType != XPathNodeType.All && !CheckForEnds(child.FirstAttribute))
                        return false;
                }
                if (child.Next == null)
                    return false;
                child = child.Next;
            } while (child.NodeType != XPathNodeType.All);

            return true;
        }
        public override bool MoveTo(XPathNavigator other)
        {
            throw new NotImplementedException();
        }

        public override bool MoveToFirstAttribute()
        {
            // Replay path, only while cacheLevel is above zero; entering a recorded attribute list
            // counts as one level down, undone by MoveToParent.
            if (currentItem != null && cacheLevel > 0 && currentItem.FirstAttribute != null)
            {
                if (currentItem.FirstAttribute.NodeType == XPathNodeType.All)
                {
                    return false;
                }
                currentItem = currentItem.FirstAttribute;
                cacheLevel++;
                return true;
            }

            if (cacheLevel > 0)
            {
                throw new InvalidOperationException("CacheLevel active");
            }
            if (currentItem == null)
            {
                throw new InvalidOperationException("no currentItem");
            }

            // Recording path: any earlier FirstAttribute link of this item is replaced by the new
            // item.
            if (baseNavigator.MoveToFirstAttribute())
            {
                Item item;
                item = new Item();
                item.NodeType = baseNavigator.NodeType;
                item.Name = baseNavigator.Name;
                item.Value = baseNavigator.Value;
                item.Parent = currentItem;
                currentItem.FirstAttribute = item;
                currentItem = item;
                // Set only after currentItem is the new item, because Prefix reads the name of
                // currentItem.
                item.NamespaceURI = baseNavigator.LookupNamespace(Prefix);
                return true;
            }
            // With cacheLevel zero the base navigator is asked again on the next call, so this
            // sentinel is what lets a replayed MoveToFirstAttribute from this item return false
            // instead of throwing.
            Item sentinel;
            sentinel = new Item();
            sentinel.NodeType = XPathNodeType.All;
            sentinel.Parent = currentItem;
            currentItem.FirstAttribute = sentinel;
            return false;
        }

        /// <summary>
        /// Recording mode passes false, so outside replay a recorded child list is not reused (a
        /// recorded no-children sentinel still returns false); replay can only start through
        /// MoveToFirstChild(true).
        /// </summary>
        public override bool MoveToFirstChild()
        {
            // During a replay the cached children are used.
            return MoveToFirstChild(cacheLevel > 0);
        }
        /// <param name="tryCache">Try using Cached Nodes first, if possible</param>
        /// <returns></returns>
        public bool MoveToFirstChild(bool tryCache)
        {
            // A sentinel first child answers false in either mode. A recorded child list is
            // entered only when tryCache is set and CheckForEnds finds its whole subtree recorded;
            // otherwise recording mode reads it afresh from the base navigator and replaces the
            // old link.
            if (currentItem != null && currentItem.FirstChild != null)
            {
                if (currentItem.FirstChild.NodeType == XPathNodeType.All)
                {
                    return false;
                }
                if (tryCache && CheckForEnds(currentItem.FirstChild))
                {
                    currentItem = currentItem.FirstChild;
                    cacheLevel++;
                    return true;
                }
            }
            if (cacheLevel > 0)
            {
                throw new InvalidOperationException("CacheLevel active");
            }
            if (currentItem == null)
            {
                throw new InvalidOperationException("no currentItem");
            }
            if (baseNavigator.MoveToFirstChild())
            {
                Item item;
                item = new Item();
                item.NodeType = baseNavigator.NodeType;
                item.Name = baseNavigator.Name;
                item.Value = baseNavigator.Value;
                item.Parent = currentItem;
                // Sentinels are stored at once for what the base navigator already reports as
                // missing, so CheckForEnds can treat this item's attributes or children as
                // complete without visiting them.
                if (!baseNavigator.HasAttributes)
                {
                    Item noAttributes;
                    noAttributes = new Item();
                    noAttributes.NodeType = XPathNodeType.All;
                    noAttributes.Parent = item;
                    item.FirstAttribute = noAttributes;
                }
                if (!baseNavigator.HasChildren)
                {
                    Item noChildren;
                    noChildren = new Item();
                    noChildren.NodeType = XPathNodeType.All;
                    noChildren.Parent = item;
                    item.FirstChild = noChildren;
                }
                currentItem.FirstChild = item;
                currentItem = item;
                item.NamespaceURI = baseNavigator.LookupNamespace(Prefix);
                return true;
            }
            Item sentinel;
            sentinel = new Item();
            sentinel.NodeType = XPathNodeType.All;
            sentinel.Parent = currentItem;
            currentItem.FirstChild = sentinel;
            return false;
        }

        public override bool MoveToFirstNamespace(XPathNamespaceScope namespaceScope)
        {
            throw new NotImplementedException();
        }

        public override bool MoveToId(string id)
        {
            throw new NotImplementedException();
        }

        public override bool MoveToNext()
        {
            // An attribute has no siblings; its Next link holds the following attribute.
            if (currentItem != null && currentItem.NodeType == XPathNodeType.Attribute)
            {
                return false;
            }
            // Siblings in replay are at the same depth, so cacheLevel does not change.
            if (currentItem != null && cacheLevel > 0 && currentItem.Next != null)
            {
                if (currentItem.Next.NodeType == XPathNodeType.All)
                {
                    return false;
                }
                currentItem = currentItem.Next;
                return true;
            }

            if (cacheLevel > 0)
            {
                throw new InvalidOperationException("CacheLevel active");
            }
            if (currentItem == null)
            {
                throw new InvalidOperationException("no currentItem");
            }
            // Recording path: the new sibling shares currentItem's parent and links back through
            // Previous; any earlier Next link is replaced.
            if (baseNavigator.MoveToNext())
            {
                Item item;
                item = new Item();
                item.NodeType = baseNavigator.NodeType;
                item.Name = baseNavigator.Name;
                item.Value = baseNavigator.Value;
                item.Parent = currentItem.Parent;
                item.Previous = currentItem;
                if (!baseNavigator.HasAttributes)
                {
                    Item noAttributes;
                    noAttributes = new Item();
                    noAttributes.NodeType = XPathNodeType.All;
                    noAttributes.Parent = item;
                    item.FirstAttribute = noAttributes;
                }
                if (!baseNavigator.HasChildren)
                {
                    Item noChildren;
                    noChildren = new Item();
                    noChildren.NodeType = XPathNodeType.All;
                    noChildren.Parent = item;
                    item.FirstChild = noChildren;
                }
                currentItem.Next = item;
                currentItem = item;
                item.NamespaceURI = baseNavigator.LookupNamespace(Prefix);
                return true;
            }
            // This end-of-siblings sentinel lets CheckForEnds accept the chain and a replayed
            // MoveToNext return false here.
            Item sentinel;
            sentinel = new Item();
            sentinel.NodeType = XPathNodeType.All;
            sentinel.Parent = currentItem.Parent;
            currentItem.Next = sentinel;
            return false;
        }

        public override bool MoveToNextAttribute()
        {
            if (currentItem == null)
            {
                throw new InvalidOperationException("no currentItem");
            }
            // On a non-attribute item this returns false without touching the base navigator.
            if (currentItem.NodeType != XPathNodeType.Attribute)
            {
                return false;
            }

            if (cacheLevel > 0 && currentItem.Next != null)
            {
                if (currentItem.Next.NodeType == XPathNodeType.All)
                {
                    return false;
                }
                currentItem = currentItem.Next;
                return true;
            }

            if (cacheLevel > 0)
            {
                throw new InvalidOperationException("CacheLevel active");
            }

            // Recording path: attributes chain through Next and Previous and all take their
            // element as Parent.
            if (baseNavigator.MoveToNextAttribute())
            {
                Item item;
                item = new Item();
                item.NodeType = baseNavigator.NodeType;
                item.Name = baseNavigator.Name;
                item.Value = baseNavigator.Value;
                item.Parent = currentItem.Parent;
                item.Previous = currentItem;
                currentItem.Next = item;
                currentItem = item;
                item.NamespaceURI = baseNavigator.LookupNamespace(Prefix);
                return true;
            }
            Item sentinel;
            sentinel = new Item();
            sentinel.NodeType = XPathNodeType.All;
            sentinel.Parent = currentItem.Parent;
            currentItem.Next = sentinel;
            return false;
        }

        public override bool MoveToNextNamespace(XPathNamespaceScope namespaceScope)
        {
            throw new NotImplementedException();
        }

        public override bool MoveToParent()
        {
            // Replay path: stepping up undoes one level taken by a cached first-child or
            // first-attribute move.
            if (currentItem != null && cacheLevel > 0)
            {
                cacheLevel--;
                if (currentItem.Parent == null)
                {
                    return false;
                }
                currentItem = currentItem.Parent;
                return true;
            }

            if (cacheLevel > 0)
            {
                throw new InvalidOperationException("CacheLevel active");
            }

            bool result = baseNavigator.MoveToParent();
            // Until a root item exists MoveToParent only climbs the base navigator. Example with
            // the base on body under html under the root: the first call moves to html and records
            // nothing; the second reaches the root, creates the root item and returns true; a call
            // made while the base is already on the root creates it and returns false.
            if (rootItem == null)
            {
                if (baseNavigator.NodeType == XPathNodeType.Root)
                {
                    Item item = new Item();
                    item.NodeType = XPathNodeType.Root;
                    item.Name = baseNavigator.Name;
                    this.rootItem = item;
                    this.currentItem = item;
                    return result;
                }
                return result;
            }
            if (currentItem == null)
            {
                throw new InvalidOperationException("no currentItem");
            }

            // The root item has no Parent, matching the base navigator's false at the document
            // root.
            if (currentItem.Parent == null)
            {
                return false;
            }
            currentItem = currentItem.Parent;
            return true;
        }

        public override bool MoveToPrevious()
        {
            throw new NotImplementedException();
        }
    }

}
