/*
 * Field data kinds: String 0, Date 1, DateTime 2, Number 3.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace CALMENO.UI
{
	public enum DataFieldType 
	{
		String=0,
		Date=1,
		DateTime=2,
		Number=3
	}
}
