using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.ComponentModel.Design;
using System.Drawing.Design;

namespace CALMENO.UI
{
	#region ColumnsType
	/// <summary>
	/// 列类型
	/// </summary>
	public enum TableColumnsType
	{
		/// <summary>
		///彈出參照框類型
		/// </summary>
		General=0,

		/// <summary>
		///下拉框類型
		/// </summary>
		DropDownList=1,

		/// <summary>
		///常规参照类型
		/// </summary>
		Refer=2,

		/// <summary>
		///eWebEditor编辑器类型
		/// </summary>
		eWebEditor=3,

		/// <summary>
		///勾选框类型
		/// </summary>
		CheckBox=4,

		/// <summary>
		///没有类型
		/// </summary>
		None=5
	}
	#endregion

	#region TableSumColPos
	/// <summary>
	/// 合计栏位置
	/// </summary>
	public enum TableSumColPos
	{
		/// <summary>
		///不显示
		/// </summary>
		None=0,

		/// <summary>
		///上方显示
		/// </summary>
		Top=1,

		/// <summary>
		///下方显示
		/// </summary>
		Bottom=2
	}
	#endregion

	#region TableType
	/// <summary>
	/// CALMENO.UI.Table类型
	/// </summary>
	public enum TableType
	{
		/// <summary>
		///一般表
		/// </summary>
		General=0,

		/// <summary>
		///输入表
		/// </summary>
		Input=1,

		/// <summary>
		///一般异步表
		/// </summary>
		Asyn=2,

		/// <summary>
		///分页异步表
		/// </summary>
		Page=3
	}
	#endregion
}
