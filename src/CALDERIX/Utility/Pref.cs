/*
 * Gives typed access to the two XML-backed stores. Values are kept as text: booleans and integers
 * are written with ToString and read back with TryParse, and a missing or empty value returns the
 * caller's default. Preference changes stay in memory until Save is called, while UISetting writes
 * its file on every set.
 */
using System;

namespace CALDERIX.Utility
{
    /// <summary>
    /// 偏好設定工具。
    /// </summary>
    public static class Pref
    {
        public static void Save()
        {
            Preference.SaveChange();
        }

        public static string GetString(string key, string defaultValue)
        {
            return Preference.GetValue(key, defaultValue);
        }

        public static void SetString(string key, string value)
        {
            Preference.SetValue(key, value);
        }

        public static bool GetBoolean(string key, bool defaultValue)
        {
            bool retVal;
            // A null default is passed so that a missing node and an empty node both reach the
            // IsNullOrEmpty check, and only then fall back to the caller's default.
            string value = Preference.GetValue(key, null);

            // 判斷數值是否存在
            if (string.IsNullOrEmpty(value))
            {
                // 不存在就傳回內部預設值
                return defaultValue;
            }
            else if (bool.TryParse(value, out retVal))
            {
                // 成功轉換
                return retVal;
            }
            else
            {
                // 失敗轉換
                throw new Exception("無效的布林值：" + value);
            }
        }

        public static void SetBoolean(string key, bool value)
        {
            // bool.ToString gives "True" or "False", which GetBoolean parses back.
            Preference.SetValue(key, value.ToString());
        }

        public static int GetInteger(string key, int defaultValue)
        {
            int retVal;
            string value = Preference.GetValue(key, null);

            // 判斷數值是否存在
            if (string.IsNullOrEmpty(value))
            {
                // 不存在就傳回內部預設值
                return defaultValue;
            }
            else if ( int.TryParse( value , out retVal ) )
            {
                // 成功轉換
                return retVal;
            }
            else
            {
                // 失敗轉換
                throw new Exception("無效的整數值：" + value);
            }
        }

        public static void SetInteger(string key, int value)
        {
            Preference.SetValue(key, value.ToString());
        }

        public static void SaveUISetting()
        {
            // UISetting.SetValue already saves each change, so this rewrites the file with the
            // same contents.
            UISetting.SaveChange();
        }

        public static string GetStringFromUISetting(string key, string defaultValue)
        {
            return UISetting.GetValue(key, defaultValue);
        }

        public static void SetStringFromUISetting(string key, string value)
        {
            UISetting.SetValue(key, value);
        }
    }
}
