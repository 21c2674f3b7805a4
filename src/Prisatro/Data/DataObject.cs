/*
 * Adds only a distinct type over DataElement; its constructor passes everything straight to the
 * base.
 */
namespace Prisatro.Data
{
    /// <summary>
    /// Класс объекта (структуры)
    /// </summary>
    public class DataObject : DataElement
    {
        public DataObject(string name, string[] attributeNames, IDataElement parentElement) : base(name, attributeNames, parentElement)
        { 
        }
    }
}
