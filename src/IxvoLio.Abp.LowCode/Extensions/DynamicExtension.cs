/*
 * Converts sequences of dynamic objects that are key/value collections, such as ExpandoObject,
 * into either a list of dictionaries or a DataTable whose columns come from the first object's
 * keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;

namespace IxvoLio.Abp.LowCode.Extensions
{
    public static class DynamicExtension
    {

        /// <summary>
        /// 动态对象转 字典集合
        /// </summary>
        /// <param name="list">动态对象List</param>
        /// <returns></returns>
        public static IEnumerable<IDictionary<string, object>> ToListDictionary(this IEnumerable<object> list)
        {
            // Count() enumerates the source once to size the list. Each item is then cast with as,
            // so an item that is not an IDictionary<string, object> becomes a null entry instead
            // of throwing.
            List<IDictionary<string, object>> dics = new List<IDictionary<string, object>>(list.Count());
            foreach (var item in list)
            {
                dics.Add(item as IDictionary<string, object>);
            }
            return dics;
        }

        // 动态对象列表转datatable
        public static DataTable ToDataTable(this IEnumerable<object> items, string tableName = "")
        {
            //先取第一列获取列的集合
            DataTable dtDataTable = new DataTable(string.IsNullOrWhiteSpace(tableName) ? "Table" : tableName);
            if (items.Any() == false)
            {
                // An empty source yields a table with no columns and no rows.
                return dtDataTable;
            }
            ((IEnumerable)items.FirstOrDefault()).Cast<KeyValuePair<string, object>>().Select(p => p.Key).ToList().ForEach(col =>
            {
                // Columns are added by name only, so later items may use only keys the first item
                // had, or assigning dr[col.Key] throws.
                dtDataTable.Columns.Add(col);
            });
            // 开始取每行的值
            items.ToList().ForEach(data =>
            {
                //有列就 添加到datatable的行
                DataRow dr = dtDataTable.NewRow();
                //为行的每列赋值
                ((IEnumerable)data).Cast<KeyValuePair<string, object>>().ToList().ForEach(col => dr[col.Key] = col.Value);
                //行集合添加当前行
                dtDataTable.Rows.Add(dr);
            });
            return dtDataTable;
        }
    }
}
