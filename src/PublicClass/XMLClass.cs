/*
 * Loads an XML file and copies the inner text of every node an XPath selects into a one-column
 * table named Value, which is wrapped in a DataSet.
 */
using System.Data;
using System.Xml;

namespace Service.PublicClass
{
    /// <summary>
    /// XML文件读取。
    /// </summary>
    public class XMLClass
    {
        /// <summary>
        /// 读取XML文件中XPath选中的节点,每个节点一行,第0列为节点文本
        /// </summary>
        /// <param name="path">XML文件路径</param>
        /// <param name="xpath">XPath</param>
        public static DataSet GetXmlData(string path, string xpath)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            DataTable table = new DataTable();
            table.Columns.Add("Value");
            // InnerText joins the text of all descendants, so an element with children gives their
            // text run together; an XPath that matches nothing gives an empty table.
            foreach (XmlNode node in doc.SelectNodes(xpath))
            {
                table.Rows.Add(node.InnerText);
            }
            DataSet ds = new DataSet();
            ds.Tables.Add(table);
            return ds;
        }
    }
}
