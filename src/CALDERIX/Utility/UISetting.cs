/*
 * Persists UI settings in _resources/setting.xml. initSetting creates the file with a default
 * document containing AutoLock set to false when it is missing, loads it once into a shared
 * XmlDocument, and falls back to the same default in memory if loading fails. SetValue updates the
 * document and immediately calls SaveChange, which serializes the whole document to a string and
 * rewrites the file. File reads and writes run inside a lock on lockData.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;

namespace CALDERIX.Utility
{
    /// <summary>
    /// 使用者介面設定工具。
    /// </summary>
    public static class UISetting
    {
        public const string UI_SETTING_XML_PATH = "_resources/setting.xml";
        /// <summary>
        /// Being public, this object can also be locked by other code to keep its own access in
        /// step with reads and writes of the settings file.
        /// </summary>
        public static object lockData = new object();
        private static bool _initialized = false;
        private static XmlDocument _xmlRoot = null;

        public static void SaveChange()
        {
            initSetting();

            lock (lockData)
            {
                string xmlStr = "";

                using (MemoryStream textStream = new MemoryStream())
                {
                    // The writer's encoding has no byte order mark, so decoding the buffer gives a
                    // string without a leading BOM character.
                    using (XmlWriter xmlWriter = XmlWriter.Create(textStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                    {
                        _xmlRoot.WriteTo(xmlWriter);
                        xmlWriter.Flush();
                        // The buffer is read after Flush and inside the writer's using block, so
                        // it already holds the complete output.
                        xmlStr = Encoding.UTF8.GetString(textStream.ToArray());
                    }
                }

                // File.Create truncates an existing file. Skipping an empty result keeps the
                // previous settings on disk.
                if (xmlStr != "")
                {
                    using (FileStream stream = File.Create(UI_SETTING_XML_PATH))
                    {
                        Byte[] thebytes = new UTF8Encoding(true).GetBytes(xmlStr);
                        stream.Write(thebytes, 0, thebytes.Length);
                    }
                }
            }
        }

        public static string GetValue(string keyPath, string defaultValue)
        {
            initSetting();

            try
            {
                // 取得節點
                XmlNode node = _xmlRoot.DocumentElement.SelectSingleNode(keyPath);

                // 判斷節點是否存在
                if (node == null)
                {
                    // 不存在就傳回內部預設值
                    return defaultValue;
                }

                return node.InnerText;
            }
            catch
            {
                return defaultValue;
            }
        }

        public static void SetValue(string keyPath, string value)
        {
            initSetting();

            // 取得節點
            XmlNode node = _xmlRoot.DocumentElement.SelectSingleNode(keyPath);

            // 判斷節點是否存在
            if (node == null)
            {
                // 不存在就建立
                node = _xmlRoot.CreateNode(XmlNodeType.Element, keyPath, null);
                // As in Preference, a missing node takes keyPath as its element name under the
                // root, so keyPath must then be a plain element name.
                _xmlRoot.DocumentElement.AppendChild(node);
            }

            node.InnerText = value;

            // 馬上儲存變更
            SaveChange();
        }

        /// <summary>
        /// 初始化使用者介面設定。
        /// </summary>
        private static void initSetting()
        {
            if (_initialized)
            {
                return;
            }

            // The default file is written before loading, so even a first run leaves a settings
            // file on disk.
            if (!File.Exists(UI_SETTING_XML_PATH))
            {
                using (FileStream stream = File.Create(UI_SETTING_XML_PATH))
                {
                    Byte[] thebytes = new UTF8Encoding(true).GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\" ?><app><AutoLock>false</AutoLock></app>");
                    stream.Write(thebytes, 0, thebytes.Length);
                }
            }

            _xmlRoot = new XmlDocument();

            try
            {
                lock (lockData)
                {
                    using (XmlTextReader reader = new XmlTextReader(UI_SETTING_XML_PATH))
                    {
                        reader.XmlResolver = null;
                        _xmlRoot.Load(reader);
                    }
                }
            }
            catch
            {
                _xmlRoot = new XmlDocument();
                // This fallback exists only in memory until the next SaveChange or SetValue writes
                // it out.
                _xmlRoot.LoadXml("<app><AutoLock>false</AutoLock></app>");
            }

            _initialized = true;
        }
    }
}
