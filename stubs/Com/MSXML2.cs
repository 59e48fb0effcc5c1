// 替身：MSXML2.DOMDocument（COM 的 XML 文档；此机器无 COM）。建在 System.Xml.XmlDocument 上，
// 另加调用方用到的 COM 写法成员 loadXML、xml。
using System.Xml;

namespace MSXML2
{
    public class DOMDocument : XmlDocument
    {
        /// <summary>载入 XML 文本；与 COM 一样，解析失败返回 false 而不抛出。</summary>
        public bool loadXML(string bstrXML)
        {
            try
            {
                LoadXml(bstrXML);
                return true;
            }
            catch (XmlException)
            {
                RemoveAll();
                return false;
            }
        }

        /// <summary>整个文档的 XML 文本。</summary>
        public string xml
        {
            get { return OuterXml; }
        }
    }
}
