using System.Drawing.Design;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.ComponentModel.Design;
using System.Web.Hosting;


namespace CALMENO.UI
{
	public enum ShowCustomInfoSection : byte 
	{ 
		Left = 1, 
		Right = 2, 
		/// <summary>
		/// Never is 0, so an unset field means Never, despite coming last.
		/// </summary>
		Never = 0 
	}

	public enum ShowInputBox : byte 
	{ 
		Never = 0, 
		Auto = 1, 
		Always = 2 
	}
}
