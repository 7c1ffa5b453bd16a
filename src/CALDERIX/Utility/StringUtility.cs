using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Web;
using System.Web.Hosting;

namespace CALDERIX.Utility
{
    /// <summary>
    /// 字串資源工具。
    /// </summary>
    public static class StringUtility
    {
        /// <summary>
        /// 字串資源的位置。
        /// </summary>
        public static readonly string STRINGS_XML_PATH;

        /// <summary>
        /// 代表現在使用此套件的環境是否為網站。
        /// </summary>
        private static bool isWebApp;

        /// <summary>
        /// Name-to-value map. Adding an existing name replaces its value, which is how the locale
        /// files override strings.xml.
        /// </summary>
        private class ValueTable
        {
            private Dictionary<string, string> _items;

            public ValueTable()
            {
                _items = new Dictionary<string, string>();
            }

            public void Add(string name, string value)
            {
                // 相同名稱的值先移除再添加
                if (_items.ContainsKey(name))
                {
                    _items.Remove( name );
                }

                _items.Add( name , value );
            }

            /// <summary>
            /// Unknown names return null, and every String overload passes that null on to its
            /// caller.
            /// </summary>
            public string Find(string name)
            {
                string retVal;
                if (_items.TryGetValue(name, out retVal))
                {
                    return retVal;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// 靜態物件的建構式，初始化佔存區設定檔名稱。
        /// </summary>
        static StringUtility()
        {
            _initialized = false;
            _stringValues = new ValueTable();

            // 判斷是否為網站應用
            isWebApp = HttpContext.Current != null;

            // 設定檔設定
            if (isWebApp)
            {
                // 網站：取得 ~/ 佔存字元在實體檔案路徑中的等位字串
                STRINGS_XML_PATH = HostingEnvironment.MapPath("~/_resources/");
            }
            else
            {
                // 其他 ( 應用程式專案 )
                STRINGS_XML_PATH = string.Format("_resources/");
            }
        }

        private static bool _initialized ;

        private static ValueTable _stringValues;

        /// <summary>
        /// 取得字串的值。
        /// </summary>
        public static string String(string name)
        {
            initialize();
            return _stringValues.Find(name);
        }

        /// <summary>
        /// 取得字串的值。
        /// </summary>
        public static string String(string name , object arg0)
        {
            initialize();
            string result = _stringValues.Find(name);
            if (result != null)
            {
                // This is plain text replacement, not string.Format, so other braces stay literal
                // and never throw. arg0 must not be null because ToString is called on it.
                return result.Replace("{0}", arg0.ToString());
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 取得字串的值。
        /// </summary>
        public static string String(string name , object arg0 , object arg1)
        {
            initialize();
            string result = _stringValues.Find(name);
            if (result != null)
            {
                string mid = result.Replace("{0}", arg0.ToString());
                return mid.Replace("{1}", arg1.ToString());
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 取得字串的值。
        /// </summary>
        public static string String(string name, object[] args)
        {
            initialize();
            string result = _stringValues.Find(name);
            if (result != null)
            {
                int index = 0;
                foreach (object arg in args)
                {
                    // Each replacement works on the previous result, so an argument containing
                    // "{1}" is itself replaced by the next argument. Example: "{0}" with args
                    // ["{1}", "x"] gives "x".
                    result = result.Replace("{" + index.ToString() + "}", arg.ToString());
                    index++;
                }

                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 初始化。
        /// </summary>
        private static void initialize()
        {
            if (_initialized)
            {
                return;
            }

            // Values load once. If the folder is missing the table stays empty and every lookup
            // returns null.
            loadValues(STRINGS_XML_PATH, _stringValues);
            _initialized = true;
        }

        /// <summary>
        /// 取得語言資訊 - 根據 LanguageUtility 加載 strings-*-*.xml。
        /// </summary>
        private static void loadValues(string path , ValueTable table)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            // Files load in this order, and later files override earlier ones for the same name.
            // Example: Locate "zh" and Region "TW" make strings-zh-TW.xml win over strings-zh.xml
            // and strings.xml.
            string file = path + "strings.xml";
            string file_1 = path + "strings-" + LanguageUtility.Locate + ".xml";
            string file_2 = path + "strings-" + LanguageUtility.Locate + "-" + LanguageUtility.Region + ".xml";

            if (File.Exists(file))
            {
                XmlTextReader reader = new XmlTextReader(file);
                reader.XmlResolver = null;
                parseValueXml(reader, table);
                reader.Close();
            }

            if (File.Exists(file_1))
            {
                XmlTextReader reader = new XmlTextReader(file_1);
                reader.XmlResolver = null;
                parseValueXml(reader, table);
                reader.Close();
            }

            if (File.Exists(file_2))
            {
                XmlTextReader reader = new XmlTextReader(file_2);
                reader.XmlResolver = null;
                parseValueXml(reader, table);
                reader.Close();
            }
        }

        /// <summary>
        /// 檢查文件中是否存在有效的節點：
        /// value
        /// </summary>
        /// <param name="reader">
        /// 讀取文件。
        /// </param>
        /// <param name="table">
        /// 將值保存的儲存空間。
        /// </param>
        private static void parseValueXml(XmlTextReader reader , ValueTable table)
        {
            // 講解：XmlTextReader.Read(); 是讀取 XML 下一個標記 ( tag )。
            while ( reader.Read() )
            {
                // The document root must be named value. Any other element is skipped with its
                // whole subtree, so a differently named root yields no strings. Only the first
                // value element is parsed, because the method returns after it.
                XmlNodeType nType = reader.NodeType;

                // 講解：XmlNodeType 是枚舉，其值是 XML 的標記資訊狀態。
                if ( nType == XmlNodeType.Element ) // 當狀態等於 Element 時
                {
                    // 講解：標記是否 xxx ? 是則解析，反之跳過
                    if ( reader.Name.Equals("value") )
                    {
                        parseValue( reader , table );

                        return;
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
            }
        }

        /// <summary>
        /// 檢查文件中是否存在有效的節點：
        /// string
        /// </summary>
        /// <param name="reader">
        /// 讀取文件。
        /// </param>
        /// <param name="table">
        /// 將值保存的儲存空間。
        /// </param>
        private static void parseValue(XmlTextReader reader , ValueTable table)
        {
            // 講解：所有 IsEmptyElement 為 true 的標記 ( 無 innerText、有 innerXml 的節點 ) 會略過解析。
            if ( reader.IsEmptyElement )
            {
                // 略過動作。
            }

            else while ( reader.Read() )
            {
                // An empty <value/> adds nothing, because the loop is never entered.
                XmlNodeType nType = reader.NodeType;

                // 講解：XmlNodeType 是枚舉，其值是 XML 的標記資訊狀態。
                if ( nType == XmlNodeType.Element ) // 當狀態等於 Element 時
                {
                    // 講解：標記是否 xxx ? 是則解析，反之跳過；跳過後已停在下一個節點，緊接的 Element 在此接著解析
                    do
                    {
                        // parseValueString and Skip both leave the reader on the next sibling. The
                        // loop keeps going while that sibling is an element, without another Read.
                        // Whitespace between elements ends the loop, and the outer Read moves on.
                        if ( reader.Name.Equals("string") )
                        {
                            parseValueString( reader , table );
                        }
                        else reader.Skip();
                    } while ( reader.NodeType == XmlNodeType.Element );

                    // An end element reached right after the sibling elements is </value>, which
                    // ends parsing.
                    if ( reader.NodeType == XmlNodeType.EndElement ) return;
                }

                else if ( nType == XmlNodeType.EndElement ) // 當狀態等於 EndElement 時 ( `element`結尾的標記 )
                {
                    // 讀取結束、並跳回上個程序（結構稱做：堆疊）。
                    return;
                }
            }// END while (reader.Read())
        }

        /// <summary>
        /// 檢查文件中是否存在有效的字串資源。
        /// </summary>
        /// <param name="reader">
        /// 讀取文件。
        /// </param>
        /// <param name="table">
        /// 將值保存的儲存空間。
        /// </param>
        private static void parseValueString(XmlTextReader reader , ValueTable table)
        {
            // Only the name and value attributes are read, and any child text is ignored. A
            // missing value attribute stores null. A missing name drops the entry.
            string stringName = null;
            string stringValue = null;

            // 講解：MoveToFirstAttribute() 函數將游標移到 第一個 填值在 Reader.Name 的 XML 參數集中。
            // 此處語意等同於 Reader.AttributeCount > 0。
            if ( reader.MoveToFirstAttribute() )
            {
                do // 訪問動作開始 !
                {
                    // find // 找指定的參數、然後取出其值進行解析
                    if (reader.Name.Equals("name"))
                    {
                        stringName = reader.Value;
                    }
                    else if (reader.Name.Equals("value"))
                    {
                        stringValue = reader.Value;
                    }

                } while ( reader.MoveToNextAttribute() ); // 當 MoveToNextAttribute 回傳 false 時結束訪問。
            }
            
            if ( stringName != null )
            {
                // 將字串加入堆疊
                table.Add(stringName, stringValue);
            }

            // -> 讀取完所有的 Attribute 後 -> 到到 Elements 與 TagName 標記 !
            // 略過動作。
            reader.Skip();
        }
    }
}
