/*
 * Signature for handlers that take a source object and PageChangedEventArgs.
 */
using System.Web.UI;


namespace CALMENO.UI
{
	public delegate void  PageChangedEventHandler(object src, PageChangedEventArgs e);
}
