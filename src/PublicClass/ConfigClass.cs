using System.Configuration;

namespace Service.PublicClass
{
    /// <summary>
    /// 应用程序配置(app.config)。
    /// </summary>
    public class ConfigClass
    {
        /// <summary>
        /// 读取appSettings中的配置
        /// </summary>
        /// <param name="key">配置名</param>
        public static string ConfigSettings(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
