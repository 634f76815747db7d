using System.Web.Configuration;

namespace Service.PublicClass.Web
{
    /// <summary>
    /// 网站配置(web.config)。
    /// </summary>
    public class ConfigClassWeb
    {
        /// <summary>
        /// 读取appSettings中的配置
        /// </summary>
        /// <param name="key">配置名</param>
        public static string ConfigSettings(string key)
        {
            return WebConfigurationManager.AppSettings[key];
        }
    }
}
