/*
 * Reads and writes INI-style settings through the kernel32 profile API, against one file path held
 * in static state. Init sets that path and, if the file lacks a UTF-8 byte order mark, rewrites
 * the file as UTF-8. Strings are then handed to the API as UTF-8 byte arrays, so the bytes pass
 * through unconverted. WriteString can append an explanation in the form '<! ... >', which the
 * read methods strip off again. The delete methods remove a key, a section or every section by
 * passing null arguments to WritePrivateProfileString.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;


namespace ConfigHelper
{
    /// <summary>
    /// Kernel32.dll 奇怪的数据编码
    /// </summary>
    public static class ReadWriteInI
    {
        #region 导入 Kernel32 API 函数
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileInt(
            string lpAppName, string lpKeyName,
            int nDefault, string lpFileName);

        /// <summary>
        /// Byte-array parameters deliver section, key and default as raw encoded bytes. The return
        /// value counts the bytes copied, not counting the terminating NUL.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(
            byte[] lpAppName, byte[] lpKeyName, byte[] lpDefault,
            byte[] lpReturnedString, int nSize, string lpFileName);


        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileStringA(
            string lpAppName, string lpKeyName, string lpDefault,
            System.Text.StringBuilder lpReturnedString, int nSize,
            string lpFileName);

        [DllImport("kernel32.dll")]
        private static extern int WritePrivateProfileString(
            byte[] lpAppName, byte[] lpKeyName,
            byte[] lpString, string lpFileName);
        #endregion
        /// <summary>
        /// 初始化 使用默认值 init
        /// </summary>
        private static string m_IniFile =
        Environment.CurrentDirectory + @"\config.ini";

        /// <summary>
        /// Every byte conversion for the API uses this encoding, matching the UTF-8 that Init
        /// converts the file to.
        /// </summary>
        private static Encoding m_Encoding = Encoding.UTF8;

        public static void Init(string IniFile)
        {
            m_IniFile = IniFile;
            // A missing file is left alone, and only the path changes.
            if (File.Exists(m_IniFile))
            {
                byte[] buf = File.ReadAllBytes(m_IniFile);
                BinaryReader br = new BinaryReader(new FileStream(m_IniFile, FileMode.Open, FileAccess.Read), Encoding.Default);
                // Only the first three bytes are read, to test for the UTF-8 mark EF BB BF. A file
                // shorter than that leaves the remaining bytes zero, so it counts as lacking the
                // mark.
                var bom0 = new byte[3];
                br.Read(bom0, 0, 3);
                br.Close();
                // 数据编码重写入
                if (bom0[0] != 0xEF || bom0[1] != 0xBB || bom0[2] != 0xBF)
                {

                    // The text is decoded with the system default code page and a line break is
                    // prepended. The UTF-8 StreamWriter writes the mark, so the next Init skips
                    // this rewrite.
                    string str = "\r\n" + File.ReadAllText(m_IniFile, Encoding.Default);// 重写入
                    using (StreamWriter sw = new StreamWriter(m_IniFile, false, Encoding.UTF8)) // false覆盖，写入的文件格式为utf-8
                    {
                        sw.WriteLine(str);
                        sw.Close();
                    }
                }
            }
        }


        private static byte[] getBytes(string strVal)
        {
            // Empty and null both map to null, which the API treats as an absent argument. In
            // WriteString, an empty value without an explanation therefore deletes the key.
            if (strVal == string.Empty || strVal == null) return null;
            return m_Encoding.GetBytes(strVal);
        }
        /// <summary>
        /// 根据 指定的 键值读取
        /// </summary>
        /// <param name="KeySection">根节点</param>
        /// <param name="KeyName">键</param>
        /// <param name="defVal">默认值</param>
        /// <returns></returns>
        public static string ReadString(string KeySection, string KeyName, string defVal = "")
        {
            try
            {
                byte[] secBuf = getBytes(KeySection);
                byte[] keyBuf = getBytes(KeyName);
                byte[] defBuf = getBytes(defVal);
                // Values longer than the buffer are cut off at 2047 bytes, which can split a
                // multi-byte UTF-8 character.
                byte[] retBuf = new byte[2048];
                int size = GetPrivateProfileString(secBuf, keyBuf, defBuf, retBuf, retBuf.Length, m_IniFile);
                string ret = m_Encoding.GetString(retBuf, 0, size).Trim();
                // For 'COM3   <! serial port >', pos is 7 and the result is 'COM3'. A value
                // starting with '<!' becomes empty.
                int pos = ret.LastIndexOf("<!");
                if (pos > -1)
                {
                    if (pos == 0)
                        ret = "";
                    else ret = ret.Substring(0, pos).Trim();
                }
                return ret;
            }
            catch (Exception ee)
            {
                // The exception message is appended to tt.txt in the current directory before the
                // default is returned.
                File.AppendAllText(Environment.CurrentDirectory + "\\tt.txt", "error:" + ee.Message + "\r\n");
                return defVal;
            }
        }

        /// <summary>
        /// 根据 指定的 键值读取
        /// </summary>
        /// <param name="KeySection">根节点</param>
        /// <param name="KeyName">键</param>
        /// <param name="defVal">默认值</param>
        /// <returns></returns>
        private static string ReadStringA(string KeySection, string KeyName, string defVal = "")
        {
            try
            {
                StringBuilder lpReturnedString = new StringBuilder(2048);
                GetPrivateProfileStringA(KeySection, KeyName, defVal,
                                         lpReturnedString, lpReturnedString.Capacity, m_IniFile);

                string ret = lpReturnedString.ToString().Trim();
                int pos = ret.LastIndexOf("<!");
                if (pos > -1)
                {
                    if (pos == 0)
                        ret = "";
                    else ret = ret.Substring(0, pos).Trim();
                }
                return ret;
            }
            catch (Exception ee)
            {
                return defVal;
            }

        }

        /// <summary>
        /// 写入值到指定节点
        /// </summary>
        /// <param name="KeySection">根节点</param>
        /// <param name="KeyName">键</param>
        /// <param name="strVal">键值</param>
        /// <param name="strExplain">说明</param>
        public static void WriteString(string KeySection, string KeyName, string strVal, string strExplain = "")
        {
            // With value 'on' and explanation 'enabled', the stored text is 'on   <! enabled >',
            // which ReadString cuts back to 'on'.
            string sparam = strVal + (strExplain == string.Empty ? "" : "   <! " + strExplain + " >"); ;
            byte[] secBuf = getBytes(KeySection);
            byte[] keyBuf = getBytes(KeyName);
            byte[] strBuf = getBytes(sparam);

            WritePrivateProfileString(secBuf, keyBuf, strBuf, m_IniFile);
        }

        /// <summary>
        /// 删除节点
        /// </summary>
        /// <param name="KeySection">根节点</param>
        /// <param name="KeyName">键</param>
        public static void DeleteSection(string KeySection, string KeyName)
        {
            byte[] secBuf = getBytes(KeySection);
            byte[] keyBuf = getBytes(KeyName);

            // A null value removes just this key from the section.
            WritePrivateProfileString(secBuf, keyBuf, null, m_IniFile);
        }


        /// <summary>
        /// 删除跟节点
        /// </summary>
        /// <param name="KeySection">根节点</param>
        public static void DeleteRootSection(string KeySection)
        {
            byte[] secBuf = getBytes(KeySection);
            // A null key removes the whole section together with all its keys.
            WritePrivateProfileString(secBuf, null, null, m_IniFile);
        }

        /// <summary>
        /// 删除所有节点 （慎用!）
        /// </summary>
        public static void DeleteAllSection()
        {
            // A null section lists the section names, each ending in a NUL; each one is removed
            // with its keys.
            byte[] retBuf = new byte[65536];
            int size = GetPrivateProfileString(null, null, null, retBuf, retBuf.Length, m_IniFile);
            // RemoveEmptyEntries drops the empty item left by the extra NUL that ends the list.
            foreach (string sec in m_Encoding.GetString(retBuf, 0, size).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                DeleteRootSection(sec);
            // With every argument null the profile API only flushes its cache.
            WritePrivateProfileString(null, null, null, m_IniFile);
        }
    }
}
