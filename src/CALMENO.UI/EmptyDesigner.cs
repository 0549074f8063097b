/*
 * Makes the Web Forms designer show a plain placeholder box instead of rendering the control.
 */
using System.Web.UI.Design;

namespace CALMENO.UI
{
    /// <summary>
    /// 设计时不显示内容的设计器（PopRefer、Windows）
    /// </summary>
    public class EmptyDesigner : ControlDesigner
    {
        public override string GetDesignTimeHtml()
        {
            return CreatePlaceHolderDesignTimeHtml();
        }
    }
}
