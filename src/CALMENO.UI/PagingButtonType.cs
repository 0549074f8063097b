using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace CALMENO.UI
{
	/// <summary>
	/// 分页的方式
	/// </summary>
	public enum PagingButtonType : byte 
	{ 
		/// <summary>
		/// 文字
		/// </summary>
		Text = 0, 
		/// <summary>
		/// 图片
		/// </summary>
		Image = 1 
	}
}
