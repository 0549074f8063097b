/*
 * Renders a draggable popup window control. The output is a hidden background div and iframe named
 * from WindowsID, followed by a script that hides the element whose id is WindowsID and wires drag
 * and close handlers. During PreRender the first instance on a page inserts the embedded script
 * tag into the head, using an empty startup script as the per-page flag. GetResURLForPage shares
 * that flag, so either path includes the script at most once.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace CALMENO.UI
{
	#region Windows弹出参照窗口控件
	/// <summary>
	/// <strong>Windows 弹出的窗口</strong>
	/// </summary>
	/// <remarks>
	///继承自 <c>WebControl</c>,
	///实现功能：<b>弹出窗体</b>。
	///<para type="notes">实现功能：<b>弹出窗体</b>。</para>
	///
	///<para type="notes">使用方法：</para>
	///<para type="code">
	///1、代码：&lt;input type="button" value="点击Button" id="Button1" onclick="Windows_Show('Windows1');" /&gt;
	///2、代码：&lt;cc1:Windows ID="Windows1" WindowsID="Windows1" runat="server"&gt;弹出窗口&lt;/cc1:Windows&gt;
	///</para>
	///</remarks>
	///<seealso cref="CALMENO.UI.PopRefer"/>
	[
	DefaultProperty("WindowsID"),
	ToolboxData("<{0}:Windows runat=server></{0}:Windows>"),
	Designer(typeof(EmptyDesigner))
	]

    public class Windows:WebControl 
    {
		/// <summary>
		/// When empty, nothing is hidden and the background ids reduce to "BGDV" and "BGFR".
		/// </summary>
		private  string _strWindowsID="";
		/// <summary>
		/// 要显示的窗口ID
		/// </summary>
		[
		Category("通用"),
		Bindable(true),
		DefaultValue(""),
		Description("要显示的窗口ID"),
		]
		public string WindowsID 
		{
			get { return _strWindowsID; }
			set { _strWindowsID = value; }
		}


		/// <summary>
		/// Must be non-empty for both the drag and the close wiring to be emitted.
		/// </summary>
		private string _strDragControlID="";
		/// <summary>
		/// 拖动区域控件ID
		/// </summary>
		[
			Category("通用"),
			Bindable(true),
			DefaultValue(""),
			Description("拖动区域控件ID"),
		]
		public string DragControlID 
		{
			get { return _strDragControlID; }
			set { _strDragControlID = value; }
		}

		/// <summary>
		/// Wired only when DragControlID is also set, because this check sits inside the drag
		/// block.
		/// </summary>
		private string _strCloseControlID="";
		/// <summary>
		/// 关闭控件ID
		/// </summary>
		[
			Category("通用"),
			Bindable(true),
			DefaultValue(""),
			Description("关闭控件ID"),
			]
		public string CloseControlID 
		{
			get { return _strCloseControlID; }
			set { _strCloseControlID = value; }
		}


		protected override void RenderContents(HtmlTextWriter output)
		{
			string html=GetStringForWindows();
			string js="<script>";
			// In the usage example ID and WindowsID are both "Windows1", so the element hidden
			// here is the control's own rendered tag holding its content.
			if(this._strWindowsID!=""&&(!DesignMode))
			{
				js=js+"document.getElementById('"+this._strWindowsID+"').style.display='none';";
			}

			if(this._strDragControlID!=""&&(!DesignMode))
			{
				if(this._strDragControlID!=null&&this._strDragControlID!="")
				{
					// The drag element is passed to Windows_StartDrag and Windows_Drag along with
					// the window id, but Windows_StopDrag receives only the element.
					js=js+"var _Win_Drag_"+this.ClientID+"=document.getElementById('"+this._strDragControlID+"');";
					js=js+"_Win_Drag_"+this.ClientID+".onmousedown=function(){Windows_StartDrag(_Win_Drag_"+this.ClientID+",'"+this._strWindowsID+"');};";
					js=js+"_Win_Drag_"+this.ClientID+".onmouseup=function(){Windows_StopDrag(_Win_Drag_"+this.ClientID+");};";
					js=js+"_Win_Drag_"+this.ClientID+".onmousemove=function(){Windows_Drag(_Win_Drag_"+this.ClientID+",'"+this._strWindowsID+"');};";
					js=js+"_Win_Drag_"+this.ClientID+".style.cursor=\"default\";";
				}

				if(this._strCloseControlID!=null&&this._strCloseControlID!="")
				{
					js=js+"var _Win_Close_"+this.ClientID+"=document.getElementById('"+this._strCloseControlID+"');";
					// A mousedown on the close element calls Windows_Close with the window id.
					js=js+"_Win_Close_"+this.ClientID+".addEventListener('mousedown',function(){Windows_Close('"+this._strWindowsID+"');});";
				}
			}
			js+="</script>";
			html+=js;

			output.Write(html);
		}

		private string GetStringForWindows()
		{
			string str="";

			// For WindowsID "Windows1" this yields "Windows1BGDV" and "Windows1BGFR", both hidden
			// at the start.
			str+="<div id=\""+this._strWindowsID+"BGDV\" style=\"display: none;width: 100%; height: 100%; position: absolute;left: 1px; top: 1px; \"></div>";
			str+="<iframe id=\""+this._strWindowsID+"BGFR\" name=\""+this._strWindowsID+"BGFR\" src=\"\" scroll=\"none\" style=\"background-color: Transparent; width: 100%; height: 99%; position: absolute; display: none; left: 1px; top: 1px; z-index: 200;\" frameborder=\"0\"></iframe>";
			
			return str;
		}


		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);  //从 WebControl 继承的
			// At design time no page script exists, so registration is skipped.
			if(!DesignMode)
				DoRegisterScript();
		}


		/// <summary>
		/// Unlike PopRefer, further instances are silent; they share the script inserted by the
		/// first.
		/// </summary>
		private void DoRegisterScript()
		{
			if(Page.Header==null)
				throw new Exception("HTML代码head没有加runat=server，请联系开发人员添加。");

			ClientScriptManager clientScript = Page.Page.ClientScript;
			// Skips the insertion if GetResURLForPage or another instance has already set the
			// "CALMENO.UI.Windows" flag.
			if(!clientScript.IsStartupScriptRegistered(GetType(), "CALMENO.UI.Windows")) 
			{
				string ResURL=GetResURL(Page.Page);

				Literal c=new Literal();
				c.Text=ResURL;

				Page.Header.Controls.AddAt(0,c);
				clientScript.RegisterStartupScript(GetType(), "CALMENO.UI.Windows", "");	
			}
		}


		/// <summary>
		/// 返回Windows显示窗口组件必要的资源路径数据（Java Script文件）
		/// </summary>
		/// <param name="_p">调用该方法的页面实例</param>
		/// <returns>返回引用所必须的HTML代码</returns>
		public string GetResURL(Page _p) 
		{
			// Returns only a script tag; unlike PopRefer, no stylesheet is included.
			ClientScriptManager clientScript = _p.ClientScript;

			return ""
				+"<script src=\""
				+clientScript.GetWebResourceUrl(GetType(),"CALMENO.UI.Resources_min.JavaScript.UI_Windows.js")
				+"\" type=\"text/javascript\"></script>";
		}

		/// <summary>
		/// 返回一个页面的Windows显示窗口组件必要的资源路径数据（Java Script文件）
		/// </summary>
		/// <param name="_p">调用该方法的页面实例</param>
		/// <returns>返回引用所必须的HTML代码</returns>
		public string GetResURLForPage(Page _p) 
		{
			// Returns the script tag and sets the shared flag on the first call per page, and ""
			// after that; the caller must write the returned string itself, because the head is
			// left untouched.
			string str="";
			ClientScriptManager clientScript = _p.ClientScript;
			if(!clientScript.IsStartupScriptRegistered(GetType(), "CALMENO.UI.Windows")) 
			{
				str=GetResURL(_p);
				clientScript.RegisterStartupScript(GetType(), "CALMENO.UI.Windows", "");	
			}
			return str;
		}

    }
	#endregion
}
