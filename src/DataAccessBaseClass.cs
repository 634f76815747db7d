using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Text;
using Service.PublicClass;
using Service.PublicClass.Web;

namespace Service.Data
{
    /// <summary>
    /// 数据库访问层。
    /// </summary>
    public class DataAccessBaseClass
    {
        /// <summary>
        /// 数据库连接文件(标准配置文件ProConnInfo.config)的绝对路径参数配置至config中,以实现部署调整及动态变更。
        /// 注：更改configRelativePath参数时，必须确保参数指向存储ProConnInfo.config的路径中，否则会导致错误而引发业务异常
        /// </summary>
        public static string ConnStringFilePath;

        /// <summary>
        /// 构造函数。
        /// </summary>
        public DataAccessBaseClass() { }
        /// <summary>
        /// 数据库错误日志
        /// </summary>
        static string ErrLogPath = Dir.App_Data + @"\DBErrLog\";
        /// <summary>
        /// 分隔标示
        /// </summary>
        static string ColumnsSplit = Convert.ToString('\t');
        /// <summary>
        /// 从配置文件中获取数据库连接字符串
        /// </summary>
        /// <param name="db_name">连接配置表中的数据库标识名(系统项目前缀)</param>
        /// <returns></returns>
        protected static string ConnString(string db_name)
        {
            string EncryptedConnStr = string.Empty;
            try
            {
                //查找数据库配置。
                var dataView = XMLClass.GetXmlData(ProConnInfoPath(), "/root/add[@key='" + db_name + ".DbConnStr']").Tables[0].DefaultView;

                // When several entries match the key, the last one wins. When none match,
                // EncryptedConnStr stays empty and that empty value is passed on to Decrypt.
                foreach (DataRowView rowView in dataView)
                {
                    EncryptedConnStr = rowView[0].ToString();
                }
                // The decryption key is fixed here, so every entry in ProConnInfo.config must be
                // encrypted with the same key.
                return EncryptClass.Decrypt(EncryptedConnStr, "11111111");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 获取ProConnInfo.config文件绝对路径
        /// </summary>
        /// <returns></returns>
        private static string ProConnInfoPath()
        {
            string filename = String.Empty;
            string AppType = System.Configuration.ConfigurationManager.AppSettings["AppType"];//应用类型(a:Winform应用程序,b:ASP.Net应用程序)
            string configRelativePath = String.Empty;
            // A missing AppType is treated as a web application ("b").
            if (String.IsNullOrEmpty(AppType)) { AppType = "b"; }
            //应用程序(winform|asp.net)获取ProConnInfo.config文件绝对路径方式不同
            if (AppType.ToLower() == "a")
            {
                configRelativePath = ConfigClass.ConfigSettings("ProConnInfoPath");//设置ProConnInfo.config相对路径
                //app.config中设置的相对路径若为绝对路径直接赋值文件路径,否则以应用程序运行路径组合成绝对路径
                if (CommonClass.IsPhyPath(configRelativePath))
                {
                    filename = configRelativePath;
                }
                else
                {
                    // The path is joined by plain concatenation, so a relative setting needs a
                    // leading separator, for example "\Config\ProConnInfo.config".
                    // The base is the executable's folder, whatever the working directory.
                    filename = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/') + configRelativePath;
                }
            }
            else if (AppType.ToLower() == "b")
            {
                configRelativePath = ConfigClassWeb.ConfigSettings("ProConnInfoPath");//设置ProConnInfo.config相对路径
                //web.config中设置的相对路径若为绝对路径直接赋值文件路径,否则获取服务器根路径并与相对路径拼接为绝对路径
                if (CommonClass.IsPhyPath(configRelativePath))
                {
                    filename = configRelativePath;
                }
                else
                {
                    // The path is resolved against the web application's root through
                    // ServerHelper.MapPath.
                    filename = ServerHelper.MapPath(configRelativePath);
                }
            }

            // Any AppType other than "a" or "b" returns an empty path, so the XML lookup in
            // ConnString then fails.
            return filename;
        }

        /// <summary>
        /// 数据库操作异常，写入日志
        /// </summary>
        /// <param name="dbName">数据库标识</param>
        /// <param name="SQL">SQL</param>
        /// <param name="errMsg">错误信息</param>
        protected static void DBErrLogSave(string dbName, string SQL, string errMsg)
        {
            // Logging is turned on only by SQLErrSave = "y", in any letter case.
            string IsDoSave = System.Configuration.ConfigurationManager.AppSettings["SQLErrSave"];
            if (!String.IsNullOrEmpty(IsDoSave) && IsDoSave.ToLower() == "y")
            {
                try
                {
                    string LogFilePath = ErrLogPath + "SqlErrorLog.txt";
                    // The directory and file are created on demand. The StreamWriter in append
                    // mode would also create the file, so the explicit File.Create only makes sure
                    // it exists.
                    if (!Directory.Exists(ErrLogPath)) { Directory.CreateDirectory(ErrLogPath); }
                    FileStream fs = null;
                    if (!File.Exists(LogFilePath))
                    {
                        fs = File.Create(LogFilePath);
                        fs.Close();
                    }
                    // The log is appended in GB2312, so Chinese text in the SQL and the messages
                    // stays readable in that encoding.
                    StreamWriter sw = new StreamWriter(LogFilePath, true, Encoding.GetEncoding("gb2312"));
                    sw.WriteLine("#########Sql异常开始#########");
                    // Each entry is one tab-separated line of time, database tag, SQL and full
                    // exception text, under a marker line.
                    sw.WriteLine(DateTime.Now.ToString() + ColumnsSplit + dbName + ColumnsSplit + SQL + ColumnsSplit + errMsg);
                    sw.Close();
                }
                catch { }
            }
        }
    }
}
