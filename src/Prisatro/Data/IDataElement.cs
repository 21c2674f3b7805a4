using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace Prisatro.Data
{
    /// <summary>
    /// A named value on an element.
    /// </summary>
    public interface IDataItem
    {
    }

    /// <summary>
    /// A node of the data tree that DataNavigator shows to XPath.
    /// </summary>
    public interface IDataElement
    {
        string Name { get; set; }
        IDataElement Parent { get; }
        Collection<IDataElement> Children { get; }
        int ElementId { get; }

        void AddChild(IDataElement child);
        void RemoveChild(IDataElement child);

        int AttributeCount { get; }
        bool HasAttribute(string name);
        DataAttribute GetAttribute(string name);
        List<DataAttribute> GetAttributes();
        void SetAttribute(string name, object value);
    }

    /// <summary>
    /// An element whose content is read or written through a stream; Stream is null until Create
    /// or Open.
    /// </summary>
    public interface IDataStream : IDataElement
    {
        Stream Stream { get; }

        void Create();
        void Open();
        void Close();
    }

    /// <summary>
    /// A file on disk, in memory or in an archive.
    /// </summary>
    public interface IDataFile : IDataStream
    {
        string FullPath { get; }
        string FileName { get; }
        System.DateTime LastWriteTime { get; }

        void Delete();
    }
}
