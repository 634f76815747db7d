using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Reflection;

namespace Service.Data
{
    public static class DataTableExtension
    {
        public static List<T> ToList<T>(this DataTable dt) where T : class,new()
        {
            // The authorization check runs on every conversion call.
            AuthorizeClass.AuthorizeCheck();
            List<PropertyInfo> list = new List<PropertyInfo>();
            Type entity = typeof(T);
            // Only public properties whose name matches a column name are mapped, so extra columns
            // and extra properties are ignored.
            Array.ForEach<PropertyInfo>(entity.GetProperties(), p => { if (dt.Columns.IndexOf(p.Name) != -1) list.Add(p); });
            List<T> result = new List<T>();
            foreach (DataRow row in dt.Rows)
            {
                T t = new T();
                // DBNull leaves the property at its default value. SetValue needs the column's
                // type to fit the property's type exactly. For example, a decimal column mapped to
                // a double property throws ArgumentException.
                list.ForEach(p => { if (row[p.Name] != DBNull.Value) p.SetValue(t, row[p.Name], null); });
                result.Add(t);
            }
            return result;
        }

        public static DataTable ToDataTable<T>(this IEnumerable<T> value) where T : class
        {
            AuthorizeClass.AuthorizeCheck();
            List<PropertyInfo> properties = new List<PropertyInfo>();
            Type ty = typeof(T);
            DataTable result = new DataTable();

            // There is one column per public property, typed by the property's type. DataSet columns
            // do not accept nullable types, so a Nullable<T> property gets a column of type T.
            Array.ForEach<PropertyInfo>(ty.GetProperties(), p => { properties.Add(p); result.Columns.Add(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType); });

            foreach (var item in value)
            {
                var datarow = result.NewRow();
                // A null property value is written as DBNull.
                properties.ForEach(p => { datarow[p.Name] = p.GetValue(item, null) ?? DBNull.Value; });
                result.Rows.Add(datarow);
            }
            return result;
        }

        /// <summary>
        /// DataTable转成实体类
        /// </summary>
        /// <typeparam name="T">要生成的实体类</typeparam>
        /// <param name="dt">要转换的dt</param>
        /// <returns></returns>
        public static T ToEntity<T>(this DataTable dt) where T : class, new()
        {
            AuthorizeClass.AuthorizeCheck();
            // The instance is created before the empty check, so a null or empty table still costs
            // one construction and then returns null.
            T t = new T();    //实例化
            //检查DataTable是否合法
            if (dt == null || dt.Rows.Count == 0)
                return null;
            // 返回指定类型 T 的所有公共属性
            foreach (var c in typeof(T).GetProperties())
            {
                // 如果DataTable中存在当前属性的名称并且此属性值不为空
                if (dt.Columns.Contains(c.Name) && dt.Rows[0][c.Name] != DBNull.Value)
                {
                    // 将当前对应的属性的值赋给当前的t[c.name]
                    t.GetType().GetProperty(c.Name).SetValue(t, dt.Rows[0][c.Name], null);
                }
            }
            // Only the first row is converted, and the remaining rows are ignored.
            return t;   //返回实体类
        }

        /// <summary>
        /// DataRow转换为 【T类型实体】
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dr"></param>
        /// <returns></returns>
        public static T ToEntity<T>(this DataRow dr) where T : new()
        {
            AuthorizeClass.AuthorizeCheck();
            // For reference types, default(T) is null, so new T() is used. For value types,
            // default(T) is already the instance; it is boxed once, so SetValue fills that box.
            object t = default(T) != null ? default(T) : new T();
            PropertyInfo[] objP = t.GetType().GetProperties();

            foreach (PropertyInfo item in objP)
            {
                // A missing column and a DBNull both return null, and both leave the property
                // untouched.
                object val = getPropertyVal(dr, item.Name);
                if (val != null)
                {
                    item.SetValue(t, val, null);
                }
            }

            return (T)t;
        }


        /// <summary>
        /// 根据属性名获取值
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private static object getPropertyVal(DataRow dr, string key)
        {
            object val = null;
            // IndexOf returns -1 instead of throwing when the column does not exist, so the
            // DataRow indexer is reached only for existing columns.
            if (dr.Table.Columns.IndexOf(key) >= 0)
            {

                if (dr[key] == DBNull.Value)
                {
                    val = null;
                }
                else
                {
                    val = dr[key];
                }
            }
            return val;
        }
    }
}
