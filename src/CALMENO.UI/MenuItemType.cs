/*
 * Marks a menu entry as either an ordinary item (General, 0) or a separator line (Separate, 1).
 */
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.ComponentModel.Design;
using System.Drawing.Design;

namespace CALMENO.UI
{
	public enum MenuItemType
	{
		/// <summary>
		/// 一般菜单
		/// </summary>
		General=0,

		/// <summary>
		/// 菜单分隔线
		/// </summary>
		Separate=1
	}
}
