/*
 * Reads and writes Windows INI files through kernel32 profile calls. ReadValue and WriteValue act
 * on the file held in sPath, which Path can repoint, while ReadKeyValues and ReadSections take
 * their file path as an argument. Both section readers split kernel32's buffer of null-terminated
 * strings into a list of trimmed, non-empty strings.
 */
namespace MAGIC_VERSION
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;

    public class Ini
    {
        /// <summary>
        /// Built once per instance from the current directory at that moment; kernel32 resolves a
        /// bare file name against the Windows directory, so the path must stay absolute.
        /// </summary>
        private string sPath = (Directory.GetCurrentDirectory() + "/StartupSettings.ini");

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32.dll")]
        public static extern int GetPrivateProfileSection(string section, byte[] buffer, int nSize, string filePath);
        [DllImport("kernel32.dll")]
        public static extern int GetPrivateProfileSectionNamesA(byte[] buffer, int iLen, string fileName);
        public List<string> ReadKeyValues(string section, string filePath)
        {
            byte[] buffer = new byte[0x7fff];
            string str = "";
            int startIndex = 0;
            List<string> list = new List<string>();
            // GetUpperBound(0) is 32766, one byte under the buffer; the result excludes the final
            // null, so for a=1\0b=2\0\0 it is 8, and the loop emits a=1 at i=3 and b=2 at i=7.
            int length = GetPrivateProfileSection(section, buffer, buffer.GetUpperBound(0), filePath);
            for (int i = 0; i < length; i++)
            {
                if (buffer[i] == 0)
                {
                    str = Encoding.Default.GetString(buffer, startIndex, i - startIndex).Trim();
                    startIndex = i + 1;
                    if (str.Length > 0)
                    {
                        list.Add(str);
                    }
                }
            }
            return list;
        }

        public List<string> ReadSections(string filePath)
        {
            byte[] buffer = new byte[0xffff];
            int num = GetPrivateProfileSectionNamesA(buffer, buffer.GetUpperBound(0), filePath);
            List<string> list = new List<string>();
            if (num > 0)
            {
                int startIndex = 0;
                for (int i = 0; i < num; i++)
                {
                    if (buffer[i] == 0)
                    {
                        string str = Encoding.Default.GetString(buffer, startIndex, i - startIndex).Trim();
                        startIndex = i + 1;
                        if (str != "")
                        {
                            list.Add(str);
                        }
                    }
                }
            }
            return list;
        }


        public string ReadValue(string section, string key)
        {
            StringBuilder retVal = new StringBuilder(0xff);
            // Values over 254 characters are truncated, and a missing key or section yields the
            // empty default.
            GetPrivateProfileString(section, key, "", retVal, 0xff, this.sPath);
            return retVal.ToString();
        }

        public void WriteValue(string section, string key, string value)
        {
            // A null value deletes the key and a null key deletes the whole section.
            WritePrivateProfileString(section, key, value, this.sPath);
        }

        public string Path
        {
            get
            {
                return this.sPath;
            }
            set
            {
                this.sPath = value;
            }
        }
    }
}
