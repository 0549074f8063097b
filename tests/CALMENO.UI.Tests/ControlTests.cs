/*
 * Renders the CALMENO.UI lookup, pop-up frame and window controls through PageHost and checks the
 * HTML and script they emit, and calls Refer's server-side lookup directly. Each test builds its
 * controls inside the page callback, so they join the page during Load. The expectations assume an
 * unregistered license: the Refer text box carries License().RegHtml as its title, and the key
 * handling and arrow image of the registered build are absent.
 */
using System;
using CALMENO.Utility;
using Xunit;

namespace CALMENO.UI.Tests
{
    public class ControlTests
    {
        [Fact]
        public void Refer_RendersHiddenFieldsAndOpensItsPathOnDoubleClick()
        {
            // Child ids are built from the control ID "rf" joined with "__", which is what the
            // hidden field assertions below look for.
            string html = PageHost.Render((page, form) =>
                form.Controls.Add(new Refer { ID = "rf", Path = "Lookup.aspx", Class_Name = "DeptName", IDValue = "3", CodeValue = "0201", TextValue = "会计科" }));
            Assert.Contains("id=\"rf__hd__ID\" type=\"hidden\" value=\"3\"", html);
            Assert.Contains("id=\"rf__hd__Code\" type=\"hidden\" value=\"0201\"", html);
            Assert.Contains("id=\"rf__hd__Name\" type=\"hidden\" value=\"会计科\"", html);
            Assert.Contains("id=\"rf__hd__Other\" type=\"hidden\"", html);
            Assert.Matches("id=\"rf__txtName\"[^>]*title=\"" + new License().RegHtml + "\"", html);
            // Attribute values are HTML-encoded on render, so each apostrophe of the script call
            // appears as &#39;; Path is passed right after the control id.
            Assert.Contains("ondblclick=\" return R_ShowWindow(&#39;rf&#39;,&#39;Lookup.aspx&#39;,&#39;true&#39;,&#39;400px&#39;,&#39;400px&#39;,&#39;&#39;,false,&#39;&#39;)\"", html);
            Assert.Contains("CALMENO.UI.Refer = {", html);
            // unregistered: no Enter / blur lookup, no arrow image
            Assert.DoesNotContain("R_KeyDown", html);
            Assert.DoesNotContain("rf__Image", html);
        }

        [Fact]
        public void ReferAjaxGetName_AsksTheBllClassForTheCode()
        {
            Refer r = new Refer();
            // A match comes back as ID, code and name joined by "∨"; the partial code "02" with
            // the third argument false gives an empty string, and an unknown class name throws.
            Assert.Equal("3∨0201∨会计科", r.ReferAjaxGetName("0201", "", true, "DeptName"));
            Assert.Equal("", r.ReferAjaxGetName("02", "", false, "DeptName"));
            Assert.Throws<ArgumentException>(() => r.ReferAjaxGetName("01", "", true, "NoSuchClass"));
        }

        [Fact]
        public void PopRefer_RendersTheHiddenDraggableLookupFrameOnce()
        {
            // Two controls are placed on purpose: the frame ids __RDV and __RFR are shared, and
            // the alert text, which says only one PopRefer may be placed per page, is expected in
            // the output.
            string html = PageHost.Render((page, form) => { form.Controls.Add(new PopRefer { ID = "p1" }); form.Controls.Add(new PopRefer { ID = "p2" }); });
            Assert.Contains("<div id=\"__RDV\" class=\"PopRefer_Frame\">", html);
            Assert.Contains("<iframe id=\"__RFR\"", html);
            Assert.Contains("document.getElementById('__RDV').style.display='none';", html);
            Assert.Contains("onmousedown=function(){PopRefer_StartDrag(event,'__R');}", html);
            Assert.Contains("onclick=\"R_CancelWindow('__R')\"", html);
            Assert.Contains("alert('PopRefer控件只能在页面放置一个，请检查代码。');", html);
        }

        [Fact]
        public void Windows_HidesItsWindowAndMakesItDraggable()
        {
            string html = PageHost.Render((page, form) =>
                form.Controls.Add(new Windows { ID = "w", WindowsID = "win1", DragControlID = "win1Title", CloseControlID = "win1X" }));
            Assert.Contains("document.getElementById('win1').style.display='none';", html);
            Assert.Contains("_Win_Drag_w.onmousedown=function(){Windows_StartDrag(_Win_Drag_w,'win1');};", html);
            Assert.Contains("_Win_Drag_w.onmousemove=function(){Windows_Drag(_Win_Drag_w,'win1');};", html);
            Assert.Contains("<div id=\"win1BGDV\"", html);
            Assert.Contains("_Win_Close_w.addEventListener('mousedown',function(){Windows_Close('win1');});", html);
        }
    }
}
