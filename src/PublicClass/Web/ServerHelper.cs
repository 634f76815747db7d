using System.Web;

namespace Service.PublicClass.Web
{
    /// <summary>
    /// 网站服务器方法。
    /// </summary>
    public class ServerHelper
    {
        /// <summary>
        /// 虚拟路径转为服务器物理路径
        /// </summary>
        /// <param name="path">虚拟路径,如~/ProConnInfo.config</param>
        public static string MapPath(string path)
        {
            return HttpContext.Current.Server.MapPath(path);
        }
    }
}
