/*
 * Composite control that, as written, only produces children in the designer: CreateChildControls
 * clears child view state, empties Controls, builds the hierarchy and clears child view state
 * again.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace CALMENO.UI
{
	[DefaultProperty("ColumnsList"),ToolboxData("<{0}:Popup runat=server></{0}:Popup>")]
	[ParseChildren(true,"ColumnsList")]
	public class Popup : CompositeControl
	{
        public Popup()
		{
		}

        private HtmlGenericControl GetBillContentForTable()
        {
            HtmlTable _table = new HtmlTable();

            HtmlGenericControl _div = new HtmlGenericControl();
            return _div;
        }

        protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
		}

        /// <summary>
        /// Child view state is cleared both before and after the hierarchy is built, so no saved
        /// state reaches the new children.
        /// </summary>
        protected override void CreateChildControls()
		{
            //清除ViewState状态
            ClearChildViewState();
			//清除该控件集合
			Controls.Clear();
			//创建控件的层次结构
			CreateControlHierarchy();
            //清除ViewState状态
			ClearChildViewState();
		}

        protected virtual void CreateControlHierarchy()
		{
			// At run time nothing is added, so Controls stays empty; in the designer one empty div
			// from GetBillContentForTable is added.
			if(this.DesignMode)
			{
                HtmlGenericControl _div = GetBillContentForTable();
             
               // 空Div，不显示内容
                Controls.Add(_div);
			}
            
		}
	}
}
