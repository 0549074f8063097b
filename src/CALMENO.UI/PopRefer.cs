/*
 * Renders one popup reference window per page. The markup is a hidden full-page background div and
 * iframe, plus a framed popup with a title cell, a close cell and a content iframe. An inline
 * script then hides the popup and wires mouse handlers on the title so it can be dragged. During
 * PreRender the control puts the embedded script and stylesheet tags at the top of the page head
 * once per page. It uses a registered empty startup script as the marker, and any further instance
 * on the same page gets a browser alert instead.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.ComponentModel;
using System.ComponentModel.Design;

[assembly:TagPrefix("CALMENO.UI","CALMENO")]
namespace CALMENO.UI
{
	#region PopRefer弹出参照窗口控件
	/// <summary>
	/// <strong>PopRefer 弹出的参照窗口</strong>
	/// </summary>
	/// <remarks>
	///继承自 <c>WebControl</c>,
	///实现功能：<b>弹出参照窗体</b>。
	///<para type="notes">实现功能：<b>弹出参照窗体</b>。</para>
	///<para type="notes">PopRefer只能放置在页面中一个，而且必须放置在</para>
	///<para type="code">ScriptManager</para>
	///<para type="notes">里面，也就是没加runat=server的区域。</para>
	///<para type="code">CALMENO.UI.Refer</para>
	///<para type="notes">在文本框上打开模式窗口</para>
	///<para type="notes">使用方法1：</para>
	///<para type="code">
	///1、Ajax控件加：enablepartialrendering="true" EnableScriptGlobalization="true" EnableScriptLocalization="true" ScriptMode="Release" AllowCustomErrorsRedirect="false"
	///2、Ajax的下面一行必须加上 ：PopRefer ID="__R" runat="server" 。
	///3、Ajax的下面一行必须加上 ：&lt;script src="../JS/PopRefer.js" type="text/javascript"&gt;&lt;/script&gt;
	///4、代码：&lt;input type="text" runat="server" id="this没有限制" /&gt;
	///5、代码：this没有限制.Attributes.Add("readOnly","true");
	///6、代码：this没有限制.Attributes.Add("onclick","PopRefer('src地址','返回D的值','返回待显示的值');");
	///</para>
	///<para type="notes">使用方法2：</para>
	///<para type="code">
	///1、Ajax控件加：enablepartialrendering="true" EnableScriptGlobalization="true" EnableScriptLocalization="true" ScriptMode="Release" AllowCustomErrorsRedirect="false"
	///2、Ajax的下面一行必须加上 ：PopRefer ID="__R" runat="server" 。
	///3、Ajax的下面一行必须加上 ：&lt;script src="../JS/PopRefer.js" type="text/javascript"&gt;&lt;/script&gt;
	///4、代码：&lt;input type="text" runat="server" id="this没有限制" /&gt;
	///5、代码：this没有限制.Attributes.Add("readOnly","true");
	///6、代码：this没有限制.Attributes.Add("onclick","PopRefer_StartDropDownWindow('src地址','返回D的值','返回待显示的值','ID','返回待显示的值',true,宽,高,this);");
	///</para>
	///<para type="notes">使用方法3：</para>
	///<para type="code">
	///1、Ajax控件加：enablepartialrendering="true" EnableScriptGlobalization="true" EnableScriptLocalization="true" ScriptMode="Release" AllowCustomErrorsRedirect="false"
	///2、Ajax的下面一行必须加上 ：PopRefer ID="__R" runat="server" 。
	///3、Ajax的下面一行必须加上 ：&lt;script src="../JS/PopRefer.js" type="text/javascript"&gt;&lt;/script&gt;
	///4、代码：&lt;input type="text" runat="server" id="this没有限制" /&gt;
	///5、代码：this没有限制.Attributes.Add("readOnly","true");
	///6、代码：state1id.Attributes.Add("ImePermit", "Password");
	///7、代码：state1id.Attributes.Add("onkeydown", "PopRefer_InputPress(this);");
	///8、代码：state1id.Attributes.Add("onkeyup", "PopRefer_ShowReferList('state1id','state1name','2','GetShuYu() && reids','200'); ");
	///9、代码：state1id.Attributes.Add("onchange", "PopRefer_ReferChange('state1id','state1name','2',' && reids');");
	///</para>
	///</remarks>
	///<seealso cref="CALMENO.UI.Refer"/>
	[
	DefaultProperty("PopReferID"),
	ToolboxData("<{0}:PopRefer runat=server></{0}:PopRefer>"),
	Designer(typeof(EmptyDesigner))
	]
    public class PopRefer:WebControl  
    {
		/// <summary>
		/// Id prefix for the generated elements: with "__R" the background pieces become "__RBGDV"
		/// and "__RBGFR", and the element hidden on load is "__RDV".
		/// </summary>
		private  string _strPopReferID="__R";
		/// <summary>
		/// Id of the element that receives the drag handlers; "__RTitle" is the title cell written
		/// by GetStringForWindows.
		/// </summary>
		private string _strDragControlID="__RTitle";
		/// <summary>
		/// Id of an element to wire as a close trigger; the close script is emitted only when this
		/// is non-empty.
		/// </summary>
		private string _strCloseControlID="";
		/// <summary>
		/// PopRefer构造函数
		/// </summary>
		public PopRefer()
		{
			
		}

		/// <summary>
		/// Writes the static markup first and then a script block after it, so that the
		/// getElementById calls find elements already in the document.
		/// </summary>
		protected override void RenderContents(HtmlTextWriter output)
		{
			string html=GetStringForWindows();
			string js="<script>";
			// Hides the popup frame on load; with the default prefix this targets "__RDV", the
			// frame div emitted below.
			if(this._strPopReferID!=""&&(!DesignMode))
			{
				js=js+"document.getElementById('"+this._strPopReferID+"DV').style.display='none';";
			}

			// Both the drag and close wiring are skipped at design time, where no client script
			// runs.
			if(this._strDragControlID!=""&&(!DesignMode))
			{
				if(this._strDragControlID!=null&&this._strDragControlID!="")
				{
					// The script variable names embed ClientID so they stay distinct across
					// controls; each handler passes the popup id to PopRefer_StartDrag,
					// PopRefer_StopDrag or PopRefer_Drag, which must exist on the page when the
					// user drags.
					js=js+"var __R_D_"+this.ClientID+"=document.getElementById('"+this._strDragControlID+"');";
					js=js+"__R_D_"+this.ClientID+".onmousedown=function(){PopRefer_StartDrag(event,'"+this._strPopReferID+"');};";
					js=js+"__R_D_"+this.ClientID+".onmouseup=function(){PopRefer_StopDrag(event,'"+this._strPopReferID+"');};";
					js=js+"__R_D_"+this.ClientID+".onmousemove=function(){PopRefer_Drag(event,'"+this._strPopReferID+"');};";
					js=js+"__R_D_"+this.ClientID+".style.cursor=\"default\";";
				}

				if(this._strCloseControlID!=null&&this._strCloseControlID!="")
				{
					js=js+"var __R_Close_"+this.ClientID+"=document.getElementById('"+this._strCloseControlID+"');";
					js=js+"__R_Close_"+this.ClientID+".attachEvent('onmousedown',function(){R_CancelWindow('"+this._strPopReferID+"');});";
				}
			}
			js+="</script>";
			html+=js;

			output.Write(html);
		}

		/// <summary>
		/// Builds the static popup markup; only the two background elements use the configurable
		/// prefix, while the frame, title, content iframe and hidden inputs carry fixed "__R…" ids.
		/// </summary>
		private string GetStringForWindows()
		{
			StringBuilder sb=new StringBuilder();

			// The background div and transparent iframe cover the page from position 1px,1px and
			// start hidden; the iframe sits at z-index 200.
			sb.AppendLine("<div id=\""+this._strPopReferID+"BGDV\" style=\"display: none;width: 100%; height: 100%; position: absolute;left: 1px; top: 1px; \"></div>");
			sb.AppendLine("<iframe id=\""+this._strPopReferID+"BGFR\" name=\""+this._strPopReferID+"BGFR\" src=\"\" scroll=\"none\" style=\"background-color: Transparent; width: 100%; height: 99%; position: absolute; display: none; left: 1px; top: 1px; z-index: 200;\" frameborder=\"0\"></iframe>");

			sb.AppendLine("<div id=\"__RDV\" class=\"PopRefer_Frame\">");
			sb.AppendLine("<table  border=\"0\" cellpadding=\"0\" cellspacing=\"0\" style=\" width:100%;height:99%;table-layout: fixed;\">");
			sb.AppendLine("<tr>");
			sb.AppendLine("<td id = \"__RTitle\" class=\"PopRefer_Title rtitlecss\">正在加载，请稍候...</td>");
			// Clicking the second title cell calls R_CancelWindow with the fixed id "__R".
			sb.AppendLine("<td class=\"PopRefer_Title rtitlecss_close\" onclick=\"R_CancelWindow('__R')\"></td></tr><tr>");
			// The content cell is sized to the full height less 30px; the hidden inputs "__RJS"
			// and "__RSRC" are posted with the form.
			sb.AppendLine("<td colspan=\"2\" style=\"height:calc(100% - 30px);\"><iframe id=\"__RFR\" name=\"__RFR\" src = \"\" scroll = \"none\"  frameborder =\"0\" marginheight=\"0\" marginwidth=\"0\"></iframe></td></tr></table></div><input id=\"__RJS\" name=\"__RJS\" type=\"hidden\" /><input id=\"__RSRC\" name=\"__RSRC\" type=\"hidden\" />");

			return sb.ToString();
		}



		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);  //从 WebControl 继承的
			// Registration happens in PreRender because controls can still be added to the head
			// before rendering begins.
			if(!DesignMode)
				DoRegisterScript();
		}


		/// <summary>
		/// Runs once for each PopRefer instance; the first call on a page includes the resources
		/// and every later call only raises an alert.
		/// </summary>
		private void DoRegisterScript()
		{
			// A head without runat=server leaves Page.Header null, and the resource tags would
			// have nowhere to go.
			if(Page.Header==null)
				throw new Exception("HTML代码head没有加runat=server，请联系开发人员添加。");

			ClientScriptManager clientScript = Page.Page.ClientScript;
			// The empty startup script under the key "CALMENO.UI.PopRefer" acts only as a per-page
			// flag. A second instance sees it and registers an alert under a new Guid key, which
			// is unique, so the alert is never merged with another registration.
			if(!clientScript.IsStartupScriptRegistered(GetType(),"CALMENO.UI.PopRefer"))
			{
				string ResURL=GetResURL(Page.Page);

				Literal c=new Literal();
				c.Text=ResURL;

				// Inserting at index 0 puts the script and stylesheet before everything else
				// already in the head.
				Page.Header.Controls.AddAt(0,c);
				clientScript.RegisterStartupScript(GetType(),"CALMENO.UI.PopRefer","");	
			}
			else
				clientScript.RegisterStartupScript(GetType(),Guid.NewGuid().ToString(),"alert('PopRefer控件只能在页面放置一个，请检查代码。');");
		}


		/// <summary>
		/// 返回PopRefer组件必要的资源路径数据（Java Script和CSS文件）
		/// </summary>
		/// <param name="_p">调用该方法的页面实例</param>
		/// <returns>返回引用所必须的HTML代码</returns>
		public string GetResURL(Page _p)
		{
			// Resource names must match the assembly's embedded resource names exactly; the result
			// is a script tag followed by a stylesheet link.
			ClientScriptManager clientScript = _p.ClientScript;

			return ""
				+"<script src=\""
				+clientScript.GetWebResourceUrl(GetType(),"CALMENO.UI.Resources_min.JavaScript.UI_PopRefer.js")
				+"\" type=\"text/javascript\"></script>"
				+"<link href=\""+clientScript.GetWebResourceUrl(GetType(),"CALMENO.UI.Resources_min.CSS.UI_PopRefer.css")+"\" rel=\"stylesheet\" type=\"text/css\" />";
		}
	}
	#endregion
}
