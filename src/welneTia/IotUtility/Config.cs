/*
 * Keeps one XML document in memory, loaded from and saved to a file, and reads or writes single
 * values by XPath from its root element. Load must succeed before Save, GetValue or SetValue can
 * be used, or they throw "not initialized". All four methods take the same lock, so calls from
 * several threads run one at a time on the shared document.
 */
using System;
using System.Text;
using System.Xml;

namespace welneTia.IotUtility
{
    /// <summary>
    /// 簡易設定檔處理器
    /// </summary>
    public class Config
    {
        /// <summary>配置存取連鎖</summary>
        object _xmlLock = new object();
        /// <summary>xml根節點</summary>
        XmlDocument _xmlRoot = null;

        /// <summary>初始化配置資訊實體</summary>
        public Config()
        {
        }

        /// <summary>從檔案中讀取配置資料</summary>
        /// <param name="filename">檔名</param>
        public void Load(string filename)
        {
            lock (_xmlLock)
            {
                try
                {
                    _xmlRoot = new XmlDocument();
                    // External resources are not resolved, either by the document or by the reader
                    // that actually parses the file.
                    _xmlRoot.XmlResolver = null;
                    using (XmlTextReader reader = new XmlTextReader(filename) { XmlResolver = null })
                    {
                        _xmlRoot.Load(reader);
                    }
                }
                catch (Exception ex)
                {
                    // A failed load leaves no partial document behind, so later calls report not
                    // initialized instead of reading half-parsed data.
                    _xmlRoot = null;
                    throw ex;
                }
            }
        }

        /// <summary>將配置資料存成檔案</summary>
        /// <param name="filename"></param>
        public void Save(string filename)
        {
            lock (_xmlLock)
            {
                if (_xmlRoot == null)
                {
                    throw new Exception("not initialized");
                }
                using (XmlTextWriter writer = new XmlTextWriter(filename, Encoding.UTF8))
                {
                    _xmlRoot.Save(writer);
                }
            }
        }

        /// <summary>取得指定參數的值，如果參數不存在時就用defaultValue服務</summary>
        /// <param name="keyPath"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public string GetValue(string keyPath, string defaultValue)
        {
            lock (_xmlLock)
            {
                if (_xmlRoot == null)
                {
                    throw new Exception("not initialized");
                }
                try
                {
                    // An XPath that begins with '/' is evaluated from the document root whatever
                    // the context node is, so absolute paths such as "/config/bridge/channel" work
                    // here. An invalid expression falls into the catch and yields defaultValue.
                    XmlNode xn = _xmlRoot.DocumentElement.SelectSingleNode(keyPath);
                    if (xn == null)
                    {
                        return defaultValue;
                    }
                    else
                    {
                        return xn.InnerText;
                    }
                }
                catch
                {
                    return defaultValue;
                }
            }
        }

        /// <summary>為指定參數指定其數值，指定路徑並不存在就建置，如果上層結構不存在就可能會失敗</summary>
        /// <param name="keyPath"></param>
        /// <param name="value"></param>
        public void SetValue(string keyPath, string value)
        {
            lock (_xmlLock)
            {
                if (_xmlRoot == null)
                {
                    throw new Exception("not initialized");
                }
                XmlNode xn = _xmlRoot.DocumentElement.SelectSingleNode(keyPath);
                if (xn == null)
                {
                    // The new element takes the whole keyPath as its name and goes directly under
                    // the root element. Only a plain child name can be created this way;
                    // intermediate elements of a longer path are not built.
                    xn = _xmlRoot.CreateNode(XmlNodeType.Element, keyPath, null);
                    _xmlRoot.DocumentElement.AppendChild(xn);
                }
                xn.InnerText = value;
            }
        }
    }
}
