/*
 * Two static helpers: one reads a string value under the SOFTWARE\Service key of the local
 * machine, the other tests whether a path is absolute by its start.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Service.PublicClass
{
    /// <summary>
    /// 公共方法。
    /// </summary>
    public class CommonClass
    {
        /// <summary>
        /// 读取注册表HKEY_LOCAL_MACHINE\SOFTWARE\Service下的值,不存在时返回null
        /// </summary>
        /// <param name="name">值名称</param>
        public static string GetRegistData(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Service"))
            {
                // A missing value gives null through the cast, but a value of another kind, such
                // as a DWORD, makes the cast throw InvalidCastException.
                return key == null ? null : (string)key.GetValue(name);
            }
        }

        /// <summary>
        /// 是否为绝对路径(以盘符如C:\或/开头)
        /// </summary>
        /// <param name="path">路径</param>
        public static bool IsPhyPath(string path)
        {
            // Only a drive letter with a backslash, or a leading slash, counts: "C:/x", "C:x" and
            // "\x" all give false.
            return !string.IsNullOrEmpty(path) && Regex.IsMatch(path, @"^([A-Za-z]:\\|/)");
        }
    }
}
