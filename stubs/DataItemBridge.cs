// Stand-in for the native settings bridge (CSharpNovelDataItemDllBridge), which can't be had here:
// it reads the XML settings file with System.Xml.
using System.Xml.Linq;

namespace CSharpNovelDataItemDllBridgeNameSpace
{
    public static class CDataItemBuilder
    {
        /// <summary>
        /// The root element of the XML file at strPath.
        /// </summary>
        public static IDataItem Instance(string strPath)
        {
            return new IDataItem(XDocument.Load(strPath).Root);
        }
    }

    public class IDataItem
    {
        XElement m_element;

        public IDataItem(XElement element)
        {
            m_element = element;
        }

        /// <summary>
        /// The child element of that name, or null.
        /// </summary>
        public IDataItem GetSubItem(string strName)
        {
            XElement child = m_element.Element(strName);
            return child == null ? null : new IDataItem(child);
        }

        /// <summary>
        /// The attribute's value, or null when it is missing.
        /// </summary>
        public string GetAttribute(string strName)
        {
            return (string)m_element.Attribute(strName);
        }
    }
}
