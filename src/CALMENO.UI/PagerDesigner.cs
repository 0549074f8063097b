/*
 * Design-time renderer for the Pager control: it renders the designed component with a fixed
 * RecordCount into an HTML string for the designer surface, and turns an exception during
 * rendering into a placeholder showing the exception's message.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.ComponentModel.Design;
using System.ComponentModel;
using System.Web.UI.Design;
using System.Web.UI.Design.WebControls;
using System.IO;

namespace CALMENO.UI
{
    public class PagerDesigner : PanelDesigner
    {
        private Pager wb = null;
        public override string GetDesignTimeHtml()
        {
            // The cast returns the component itself, so the RecordCount below is set on the
            // designed instance, not on a copy.
            wb = (Pager)Component;
            wb.RecordCount = 225;
            StringWriter sw = new System.IO.StringWriter();
            HtmlTextWriter tw = new HtmlTextWriter(sw);
            wb.RenderControl(tw);
            return sw.ToString();
        }

        protected override string GetErrorDesignTimeHtml(Exception e)
        {
            string message = "创建控件时出错！" + e.Message;
            return CreatePlaceHolderDesignTimeHtml(message);
        }
        public PagerDesigner()
            : base()
        {
            this.ReadOnly = true;
        }
    }
}
