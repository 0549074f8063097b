/*
 * Looks up a department by code in a fixed in-memory table. It scans the rows in order and returns
 * the first match as ID∨code∨name, or an empty string when no row matches.
 */
using CALMENO.Utility;

namespace BLL
{
    /// <summary>
    /// 部门参照：按编码取部门名称（Refer.ReferAjaxGetName 以 Class_Name="DeptName" 加载本类）
    /// </summary>
    public class DeptName : IReferAjaxGetName
    {
        /// <summary>部门表：ID、编码、名称、是否末级</summary>
        public static readonly string[][] Depts =
        {
            new[] { "1", "01", "总经办", "1" },
            new[] { "2", "02", "财务部", "0" },
            new[] { "3", "0201", "会计科", "1" },
            new[] { "4", "0202", "出纳科", "1" },
            new[] { "5", "03", "销售部", "1" },
        };

        public string ReferAjaxGetName(string strCode, string strOther, bool IsNotEnd)
        {
            foreach (string[] d in Depts)
            {
                // When IsNotEnd is false, only rows whose last column is "1" match. So code "02"
                // gives "" unless IsNotEnd is true, and "0201" gives "3∨0201∨会计科" either way.
                if (d[1] == strCode && (IsNotEnd || d[3] == "1"))
                {
                    return d[0] + "∨" + d[1] + "∨" + d[2];
                }
            }
            return "";
        }
    }
}
