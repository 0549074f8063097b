/*
 * Serializable choice between showing a label (0) or a value (1).
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.Design;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel.Design;

namespace CALMENO.UI
{
	[Serializable]
	public enum DisplayMode
	{
		Label=0,
		Value=1,
	}

}
