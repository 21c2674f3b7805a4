using System.Xml;

namespace Prisatro.Data
{
    /// <summary>
    /// Despite the name, this returns the document's standard navigator, not a SimpleXmlNavigator.
    /// </summary>
    public static class XmlDocumentExtension
    {
        /// <summary>
        /// Creates a new XPathNavigator for the document.
        /// </summary>
        /// <returns>A new XPathNavigator instance.</returns>
        public static System.Xml.XPath.XPathNavigator CreateSimpleNavigator(this XmlDocument doc)
        {
            return doc.CreateNavigator();
        }
    }
}
