/*
 * Gives the App_Data folder under the application's base directory; the path is built on each
 * read, and the folder may not exist.
 */
using System;
using System.IO;

namespace Service.PublicClass
{
    /// <summary>
    /// 应用程序目录。
    /// </summary>
    public class Dir
    {
        /// <summary>
        /// 应用程序的App_Data目录
        /// </summary>
        public static string App_Data
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data"); }
        }
    }
}
