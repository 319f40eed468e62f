/*
 * Gates reads of the application's configuration file and base directory behind a one-time
 * passphrase check. Register must run first. Until it sets OK_Pass, every getter returns an empty
 * string. The three database helpers delegate to Get_ConnectStr with fixed connection-string
 * names.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Net.NetworkInformation;
namespace ConfigHelper
{
    public static class Config
    {
        private static bool OK_Pass = false;
        // 返回检测 
        private static bool bAllowPower()
        {
            return OK_Pass;
        }
        private static bool bolFirst = false;
        [Browsable(false)]
        public static void Register(string PassWords)
        {
            // Only the first call is evaluated. bolFirst is set even when the passphrase does not
            // match, so a later correct call cannot unlock the getters.
            if (!bolFirst)
            {
                if (PassWords == "PLACEHOLDER_PASSWORD")
                    OK_Pass = true;

                bolFirst = true;
            }
        }
        // 返回 数据库连接字符串
        public static string Get_ConnectStr(string strKey)
        {
            if (!bAllowPower()) return "";
            try
            {
                // A missing name makes the indexer return null, so ToString throws and the catch
                // turns that into an empty string.
                return ConfigurationManager.ConnectionStrings[strKey].ToString();
            }
            catch (Exception e)
            {
                return "";
            }
        }

        // 返回 配置项字符串 
        public static string Get_AppSettings(string strKey)
        {
            if (!bAllowPower()) return "";
            try
            {
                // Unlike Get_ConnectStr, a missing key yields null here rather than an empty
                // string.
                return ConfigurationManager.AppSettings[strKey];
            }
            catch (Exception e)
            {
                return "";
            }
        }

        // 获取 Sql Server连接字符串
        public static string Get_SqlConnectStr()
        {
            if (!bAllowPower()) return "";
            return Get_ConnectStr("SqlConnectStr");
        }

        // 获取 mysql 的连接字符串

        public static string Get_MySqlConnectStr()
        {
            if (!bAllowPower()) return "";
            return Get_ConnectStr("MySqlConnectStr");
        }

        // 获取 access db 的连接字符串

        public static string Get_AccessConnectStr()
        {
            if (!bAllowPower()) return "";
            return Get_ConnectStr("AccessConnectStr");
        }

        //获取 当前程序运行 目录
        public static string Get_CurrentPath()
        {
            if (!bAllowPower()) return "";
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
