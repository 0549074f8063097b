/*
 * Input-method modes, numbered 0 to 4: auto, normal, active, inactive, disabled.
 */
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;


namespace CALMENO.UI
{															
	public enum ImeModeType
	{
		Auto=0,
		Normal=1,
		Active=2,
		Inactive=3,
		Disabled=4
	}
}
