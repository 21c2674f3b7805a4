/*
 * Defines a named element holding DataAttribute name/value pairs and child IDataElement objects,
 * with a sequential ElementId and PropertyChanged raised by SetAttribute. Attribute reads go
 * through the virtual GetAttributes, while SetAttribute edits the stored collection directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Prisatro.Data
{
    public class DataAttribute : IDataItem
    {
        string name;
        public object Value;
        public DataAttribute(string name, object value)
        {
            this.name = name;
            this.Value = value;
        }

        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Null when Value is null, so a declared but unset attribute reads as null rather than an
        /// empty string.
        /// </summary>
        public string StringValue
        {
            get
            {
                if (Value == null) return null;
                else return Value.ToString();
            }
        }
    }

    public abstract class DataElement : IDataElement, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by all instances; each element built by the main constructor takes the next value
        /// as its ElementId, starting at 0.
        /// </summary>
        private static int createIndex = 0;
        protected IDataElement parent;
        protected System.Collections.ObjectModel.Collection<IDataElement> children;
        System.Collections.ObjectModel.Collection<DataAttribute> attributes;

        public DataElement(string name, string[] attributeNames, IDataElement parentElement)
        {
            this.name = name;
            // parent must be set before the collections are created, because CreateAttributes and
            // CreateChildrens consult it.
            this.parent = parentElement;

            this.attributes = this.CreateAttributes();
            this.children = this.CreateChildrens();

            // Declared names start with a null Value; a null array and empty names are skipped,
            // and a repeated name is added twice, with lookups finding the first.
            if (attributeNames != null)
                foreach (string s in attributeNames)
                    if (s.Length > 0)
                        attributes.Add(new DataAttribute(s, null));

            navIndex = createIndex++;
        }

        /// <summary>
        /// Copies name, parent and ElementId and adds the same DataAttribute and child objects by
        /// reference, so the copy counts as its source in AddChild and RemoveChild, and a value
        /// changed in place by SetAttribute shows through both.
        /// </summary>
        public DataElement(DataElement navElement)
        {
            this.name = navElement.name;
            this.parent = navElement.parent;

            this.attributes = this.CreateAttributes();
            this.children = this.CreateChildrens();
            foreach (DataAttribute a in navElement.attributes)
                attributes.Add(a);
            foreach (IDataElement e in navElement.children)
                children.Add(e);

            this.navIndex = navElement.navIndex;
        }

        public int ElementId
        {
            get { return navIndex; }
        }
        protected int navIndex;
        protected string name;

        public virtual string ClassName
        {
            get { return this.GetType().Name; }
        }
        public virtual string Name
        {
            get
            {
                // A null name falls back to the runtime type name; setting Name to null restores
                // that.
                if (name != null) return name;
                return ClassName;
            }
            set { this.name = value; }
        }

        public IDataElement Parent
        {
            get { return this.parent; }
            set { this.parent = value; }
        }
        IDataElement IDataElement.Parent
        {
            get { return this.parent; }
        }


        public System.Collections.ObjectModel.Collection<IDataElement> Children
        {
            get { return this.children; }
        }

        public void AddChild(IDataElement child)
        {
            // Identity is by ElementId, so a copy of this element is refused as well as the
            // element itself.
            if (this.ElementId == child.ElementId)
                throw new InvalidOperationException("Self cannot be added as child");
            this.children.Add(child);
        }

        public void RemoveChild(IDataElement child)
        {
            if (this.ElementId == child.ElementId)
                throw new InvalidOperationException("Self cannot be removed as child");
            this.children.Remove(child);
        }

        public int AttributeCount
        {
            get { return GetAttributes().Count; }
        }

        /// <summary>
        /// Tests presence only: an attribute declared in the constructor with a null Value still
        /// counts.
        /// </summary>
        public bool HasAttribute(string name)
        {
            return GetAttribute(name) != null;
        }

        public DataAttribute GetAttribute(string name)
        {
            // Case-sensitive ordinal match; null when absent.
            return GetAttributes().FirstOrDefault(m => m.Name.Equals(name));
        }

        public DataAttribute GetAttribute(int index)
        {
            return this.GetAttributes()[index];
        }

        /// <summary>
        /// Returns a new list on each call, so editing it leaves the element unchanged; an override
        /// changes what AttributeCount, HasAttribute and both GetAttribute overloads see, but not
        /// SetAttribute.
        /// </summary>
        public virtual List<DataAttribute> GetAttributes()
        {
            return attributes.ToList();
        }

        public void SetAttribute(string name, object value)
        {
            DataAttribute dAttr = attributes.FirstOrDefault(m => m.Name.Equals(name));
            if (value == null)
            {
                // Setting null removes the attribute and raises PropertyChanged.
                if (dAttr != null)
                {
                    attributes.Remove(dAttr);
                    OnPropertyChanged(name);
                }
            }
            else
            {
                // PropertyChanged fires on every non-null set, even when the value is unchanged,
                // with the attribute name as its argument.
                if (dAttr == null)
                    attributes.Add(new DataAttribute(name, value));
                else
                    dAttr.Value = value;
                OnPropertyChanged(name);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual System.Collections.ObjectModel.Collection<DataAttribute> CreateAttributes()
        {
            // Asks the nearest DataElement parent, whose override, if any, decides the collection;
            // with base implementations all the way up, the chain ends at the topmost ancestor,
            // which makes a new empty collection. It runs from the constructor, so a subclass
            // override runs before the subclass constructor body.
            if (this.parent != null && parent is DataElement)
                return ((DataElement)parent).CreateAttributes();
            return new System.Collections.ObjectModel.Collection<DataAttribute>();
        }
        protected virtual System.Collections.ObjectModel.Collection<IDataElement> CreateChildrens()
        {
            if (this.parent != null && parent is DataElement)
                return ((DataElement)parent).CreateChildrens();
            return new System.Collections.ObjectModel.Collection<IDataElement>();
        }
    }
}
