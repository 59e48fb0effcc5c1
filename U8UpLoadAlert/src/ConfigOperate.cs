/*
 * Reads one value from an XML file whose path is a directory string joined to a file name, looking
 * under the UpLoadConfig root element. Each call loads the file again. Any failure is swallowed,
 * so callers get a fallback value instead of an exception.
 */
using System;
using System.Xml;

namespace U8UpLoadAlert
{
    public class ConfigOperate
    {
        /// <summary>
        /// 获取间隔时间，单位是毫秒
        /// </summary>
        /// <returns></returns>
        public int GetInterval(string u8MarkPath, string configName, string nodeName)
        {
            // Returned unchanged on any failure: missing file, absent node (a null node throws and
            // is caught), or text that is not a valid integer.
            int mSeconds = 86400000;//每隔24小时就是86400000毫秒
            
            try
            {
                XmlDocument doc = new XmlDocument();

                // This is plain concatenation, so u8MarkPath must already end with a path
                // separator.
                string path = u8MarkPath + configName;
                doc.Load(path);
                XmlNode xmlNode = doc.SelectSingleNode("UpLoadConfig/" + nodeName);
                // For example, node text " 3600000 " is trimmed and gives 3600000.
                mSeconds = Convert.ToInt32(xmlNode.InnerText.Trim());
            }
            catch (Exception)
            {
               
            }
          
            return mSeconds;
        }
        /// <summary>
        /// 获取配置信息
        /// </summary>
        /// <param name="u8MarkPath"></param>
        /// <param name="configName"></param>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        public string GetConfigValue(string u8MarkPath, string configName, string nodeName)
        {
            // Stays empty on any failure, so a missing node looks the same as an empty one.
            string returnStr=string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();

                string path = u8MarkPath + configName;
                doc.Load(path);
                XmlNode xmlNode = doc.SelectSingleNode("UpLoadConfig/" + nodeName);
                returnStr = xmlNode.InnerText.Trim();
            }
            catch (Exception)
            {

            }
          
            return returnStr;
        }
    }
}
