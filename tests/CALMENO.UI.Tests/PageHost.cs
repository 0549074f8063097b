/*
 * Runs a WebForms page outside a web server. The static constructor fills the AppDomain data that
 * ApplicationHost would set, then Render builds an HttpContext whose response writes into a
 * StringWriter, runs the page through ProcessRequest and returns what was written. The caller's
 * callback runs during page Load, after the head and form exist. HttpContext.Current is
 * process-wide, so the attribute here turns off parallel test runs.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

// One HttpContext and page at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CALMENO.UI.Tests
{
    /// <summary>Runs a page through the ASP.NET life cycle with the given controls and returns its HTML.</summary>
    static class PageHost
    {
        /// <summary>
        /// Runs once, before the first Render, making the test output folder the application root
        /// at "/".
        /// </summary>
        static PageHost()
        {
            // What System.Web.Hosting.ApplicationHost sets for a hosted application: the test folder is the site.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            AppDomain.CurrentDomain.SetData(".appDomain", "*");
            AppDomain.CurrentDomain.SetData(".appPath", dir);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appId", "calmeno-tests");
            AppDomain.CurrentDomain.SetData(".domainId", "calmeno-tests");
            AppDomain.CurrentDomain.SetData(".hostingVirtualPath", "/");
            // The install directory is taken as the folder of the assembly that holds object.
            AppDomain.CurrentDomain.SetData(".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location));
        }

        class HostPage : Page
        {
            public Action<Page, Control> Build;
            protected override void OnInit(EventArgs e)
            {
                HtmlHead head = new HtmlHead();
                HtmlForm form = new HtmlForm { ID = "form1" };
                Controls.Add(head);
                Controls.Add(form);
                // Head and form are added before base.OnInit so the page has its Form and header
                // before any callback adds controls.
                base.OnInit(e);
            }
            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                // Controls added here catch up on the Init and Load steps they missed, so they
                // render as if declared in markup.
                Build(this, Form);
            }
        }

        public static string Render(Action<Page, Control> build)
        {
            StringWriter output = new StringWriter();
            // A request for Default.aspx on localhost with an empty query string; the response
            // writes into output.
            HttpContext context = new HttpContext(new HttpRequest("Default.aspx", "http://localhost/Default.aspx", ""), new HttpResponse(output));
            HttpContext.Current = context;
            HostPage page = new HostPage { Build = build };
            context.Handler = page;
            try
            {
                ((IHttpHandler)page).ProcessRequest(context);
                // Flush pushes any buffered response text into the StringWriter before it is read.
                context.Response.Flush();
            }
            finally
            {
                // Cleared even when the page throws, so the next test starts without a stale
                // context.
                HttpContext.Current = null;
            }
            return output.ToString();
        }
    }
}
