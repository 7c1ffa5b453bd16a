using System;
using System.Xml;
using System.Web;
using System.Web.Hosting;

namespace CALDERIX.Utility
{
    /// <summary>
    /// 語言環境工具。
    /// </summary>
    public static class LanguageUtility
    {
        /// <summary>
        /// 語言設定檔的名稱。
        /// </summary>
        public static readonly string CONFIG_XML_PATH;

        /// <summary>
        /// 代表現在使用此套件的環境是否為網站。
        /// </summary>
        private static bool isWebApp;

        /// <summary>
        /// Holds the two attribute values read from the file; each stays null when the file does
        /// not supply it.
        /// </summary>
        private class LanguageData
        {
            public LanguageData()
            {
                m_locate = null;
                m_region = null;
            }

            public string Locate
            {
                get
                {
                    return m_locate;
                }
                set
                {
                    m_locate = value;
                }
            }

            public string Region
            {
                get
                {
                    return m_region;
                }
                set
                {
                    m_region = value;
                }
            }

            private string m_locate;

            private string m_region;
        }

        /// <summary>
        /// 靜態物件的建構式，初始化佔存區設定檔名稱。
        /// </summary>
        static LanguageUtility()
        {
            // The web check below runs once, on first use of the type; a first use from a thread
            // with no current request takes the relative path instead of the mapped one.
            _initialized = false;
            _language = null;

            // 判斷是否為網站應用
            isWebApp = HttpContext.Current != null;

            // 設定檔設定
            if (isWebApp)
            {
                // 網站：取得 ~/ 佔存字元在實體檔案路徑中的等位字串
                CONFIG_XML_PATH = HostingEnvironment.MapPath("~/_resources/") + "language.xml";
            }
            else
            {
                // 其他 ( 應用程式專案 )
                CONFIG_XML_PATH = string.Format("_resources/language.xml");
            }
        }

        private static bool _initialized;

        private static LanguageData _language;

        /// <summary>
        /// 取得語系地區代碼。
        /// </summary>
        public static string Locate
        {
            get
            {
                // The file is parsed on the first read of either property and the result is kept
                // for the life of the process, so later edits to the file are not picked up.
                if (!_initialized) initLanguageEnv();
                return _language.Locate;
            }
        }

        /// <summary>
        /// 取得國別區域代碼。
        /// </summary>
        public static string Region
        {
            get
            {
                if (!_initialized) initLanguageEnv();
                return _language.Region;
            }
        }

        /// <summary>
        /// 解析設定檔。
        /// </summary>
        private static void initLanguageEnv()
        {
            // If opening or reading the file throws, _initialized stays false, so the next
            // property read parses again into a fresh object.
            _language = new LanguageData();

            XmlTextReader reader = new XmlTextReader(CONFIG_XML_PATH);
            // A null resolver keeps the reader from fetching external DTDs or entities named in
            // the file.
            reader.XmlResolver = null;
            parseXml(reader, _language);
            reader.Close();

            _initialized = true;
        }

        /// <summary>
        /// 檢查文件中是否存在有效的節點：
        /// muf
        /// </summary>
        /// <param name="reader">
        /// 讀取文件。
        /// </param>
        /// <param name="data">
        /// 取得值。
        /// </param>
        private static void parseXml(XmlTextReader reader, LanguageData data)
        {
            // 講解：XmlTextReader.Read(); 是讀取 XML 下一個標記 ( tag )。
            while (reader.Read())
            {
                XmlNodeType nType = reader.NodeType;

                // 講解：XmlNodeType 是枚舉，其值是 XML 的標記資訊狀態。
                if (nType == XmlNodeType.Element) // 當狀態等於 Element 時
                {
                    // 講解：標記是否 xxx ? 是則解析，反之跳過
                    if (reader.Name.Equals("muf"))
                    {
                        parseMuf(reader, data);

                        return;
                    }
                    else
                    {
                        // Skip passes over this whole element and its children, so muf is found
                        // only as the root element, not nested inside another one.
                        reader.Skip();
                    }
                }
            }
        }

        /// <summary>
        /// 檢查文件中是否存在有效的節點：
        /// language
        /// </summary>
        /// <param name="reader">
        /// 讀取文件。
        /// </param>
        /// <param name="data">
        /// 取得值。
        /// </param>
        private static void parseMuf(XmlTextReader reader, LanguageData data)
        {
            // 講解：所有 IsEmptyElement 為 true 的標記 ( 無 innerText、有 innerXml 的節點 ) 會略過解析。
            if (reader.IsEmptyElement)
            {
                // 略過動作。
            }

            else while (reader.Read())
            {
                // Reading stops at the first EndElement met here or at the end of the document;
                // text and comments inside muf are ignored.
                XmlNodeType nType = reader.NodeType;

                // 講解：XmlNodeType 是枚舉，其值是 XML 的標記資訊狀態。
                if (nType == XmlNodeType.Element) // 當狀態等於 Element 時
                {
                    // 講解：標記是否 xxx ? 是則解析，反之跳過
                    if (reader.Name.Equals("language"))
                    {
                        // Values go straight into data; a language element lacking an attribute
                        // leaves that value as it was.
                        parseLanguage(reader, data);
                    }
                    else reader.Skip();
                }

                else if (nType == XmlNodeType.EndElement) // 當狀態等於 EndElement 時 ( `element`結尾的標記 )
                {
                    // 讀取結束、並跳回上個程序（結構稱做：堆疊）。
                    return;
                }
            }// END while (reader.Read())
        }

        /// <summary>
        /// 檢查文件中是否存在有效的語系地區。
        /// </summary>
        /// <param name="reader">
        /// 讀取文件。
        /// </param>
        private static void parseLanguage(XmlTextReader reader, LanguageData data)
        {
            // 講解：MoveToFirstAttribute() 函數將游標移到 第一個 填值在 Reader.Name 的 XML 參數集中。
            // 此處語意等同於 Reader.AttributeCount > 0。
            if (reader.MoveToFirstAttribute())
            {
                // Attribute names are matched case-sensitively, and any other attribute is
                // ignored.
                do // 訪問動作開始 !
                {
                    // find // 找指定的參數、然後取出其值進行解析
                    if (reader.Name.Equals("locate"))
                    {
                        data.Locate = reader.Value;
                    }
                    else if (reader.Name.Equals("region"))
                    {
                        data.Region = reader.Value;
                    }

                } while (reader.MoveToNextAttribute()); // 當 MoveToNextAttribute 回傳 false 時結束訪問。
            }

            // -> 讀取完所有的 Attribute 後 -> 到到 Elements 與 TagName 標記 !
            // 略過動作。
            reader.Skip();
        }
    }
}
