/*
 * Keeps preferences in one XmlDocument loaded lazily from _resources/preference.xml, a path
 * resolved against the current working directory. Every public method calls initPreference first,
 * and once the flag is set the in-memory document is reused. Get and set touch only that document,
 * and SaveChange writes it back to the file as UTF-8.
 */
using System.Xml;

namespace CALDERIX.Utility
{
    /// <summary>
    /// 偏好設定管理器。
    /// </summary>
    public static class Preference
    {
        public const string PREFERENCE_XML_PATH = "_resources/preference.xml";
        private static bool _initialized;
        private static XmlDocument _xmlRoot;

        public static void SaveChange()
        {
            initPreference();
            using (XmlTextWriter writer = new XmlTextWriter(PREFERENCE_XML_PATH, System.Text.Encoding.UTF8))
            {
                _xmlRoot.Save(writer);
            }
        }

        public static string GetValue(string keyPath, string defaultValue)
        {
            initPreference();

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

                // InnerText joins all descendant text. For a leaf element this is just its value.
                return node.InnerText;
            }
            catch
            {
                // A malformed XPath in keyPath lands here and yields the default instead of an
                // exception.
                return defaultValue;
            }
        }

        public static void SetValue(string keyPath, string value)
        {
            initPreference();

            // 取得節點
            XmlNode node = _xmlRoot.DocumentElement.SelectSingleNode(keyPath);

            // 判斷節點是否存在
            if (node == null)
            {
                // 不存在就建立
                node = _xmlRoot.CreateNode(XmlNodeType.Element, keyPath, null);
                _xmlRoot.DocumentElement.AppendChild(node);
            }

            node.InnerText = value;
        }

        /// <summary>
        /// 初始化偏好設定。
        /// </summary>
        private static void initPreference()
        {
            if (_initialized)
            {
                return;
            }

            _xmlRoot = new XmlDocument();
            try
            {
                using (XmlTextReader reader = new XmlTextReader(PREFERENCE_XML_PATH))
                {
                    reader.XmlResolver = null;
                    _xmlRoot.Load(reader);
                }
            }
            catch
            {
                // Any load failure, such as a missing file or malformed XML, leaves an empty <app>
                // root. This keeps DocumentElement non-null for the lookups above.
                _xmlRoot = new XmlDocument();
                _xmlRoot.AppendChild(_xmlRoot.CreateElement("app"));

            }

            // The flag is set on both paths, so a failed load is not retried. The next SaveChange
            // overwrites the file with the fallback document.
            _initialized = true;
        }
    }
}
