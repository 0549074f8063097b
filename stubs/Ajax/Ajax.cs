// Stand-in for Ajax.NET (namespace Ajax), the outside library CALMENO.UI calls and no registry serves.
// Only the members the callers use: Utility.RegisterTypeForAjax(Type), [AjaxMethod(HttpSessionStateRequirement)],
// plus the HTTP handler (AjaxHandler) that the site registers in web.config (path "ajax.ashx").
//
// Client convention (the client scripts rely on it):
// - RegisterTypeForAjax(type) puts on the page a script defining a JS object named after the type's full name
//   (e.g. CALMENO.UI.Table, CALMENO.Utility.DataCache, CALMENO.UI.Refer) with one function per [AjaxMethod] method,
//   taking the method's arguments in order, then a callback.
// - A call POSTs to <application root>/ajax.ashx the JSON {"type": "<full name>, <assembly>", "method": "<name>",
//   "args": [...]}; the handler invokes the method on a new instance of the type and answers the JSON
//   {"value": <result>, "error": null | "message"}. object[] results serialize as JSON arrays.
// - The call is asynchronous; the callback receives that object.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ajax
{
    public enum HttpSessionStateRequirement { None, Read, ReadWrite }

    [AttributeUsage(AttributeTargets.Method)]
    public class AjaxMethodAttribute : Attribute
    {
        public AjaxMethodAttribute(HttpSessionStateRequirement requirement) { }
    }

    public static class Utility
    {
        public const string HandlerPath = "ajax.ashx";

        const string Core = @"function Ajax_Call(type, method, n, a) {
  var x = new XMLHttpRequest(), cb = a[n];
  x.open('POST', Ajax_Url, true);
  x.setRequestHeader('Content-Type', 'application/json; charset=utf-8');
  x.onload = x.onerror = function () {
    var r;
    try { r = JSON.parse(x.responseText); } catch (e) { r = { value: null, error: x.status + ' ' + x.statusText }; }
    cb(r);
  };
  x.send(JSON.stringify({ type: type, method: method, args: Array.prototype.slice.call(a, 0, n) }));
}
";

        /// <summary>Puts the client proxy of the type's [AjaxMethod] methods on the page being run.</summary>
        public static void RegisterTypeForAjax(Type type)
        {
            Page page = HttpContext.Current == null ? null : HttpContext.Current.Handler as Page;
            if (page == null) return;
            ClientScriptManager cs = page.ClientScript;
            if (!cs.IsClientScriptBlockRegistered(typeof(Utility), "Ajax.Core"))
            {
                string root = (HttpRuntime.AppDomainAppVirtualPath ?? "/").TrimEnd('/');
                cs.RegisterClientScriptBlock(typeof(Utility), "Ajax.Core", "var Ajax_Url = '" + root + "/" + HandlerPath + "';\n" + Core, true);
            }
            if (!cs.IsClientScriptBlockRegistered(typeof(Utility), type.FullName))
                cs.RegisterClientScriptBlock(typeof(Utility), type.FullName, ProxyScript(type), true);
        }

        static string ProxyScript(Type type)
        {
            StringBuilder sb = new StringBuilder();
            string[] parts = type.FullName.Split('.');
            string name = "window";
            for (int i = 0; i < parts.Length - 1; i++)
            {
                name += "." + parts[i];
                sb.Append(name + " = " + name + " || {};\n");
            }
            sb.Append(name + "." + parts[parts.Length - 1] + " = {\n");
            string typeName = type.FullName + ", " + type.Assembly.GetName().Name;
            foreach (MethodInfo m in type.GetMethods())
            {
                if (!m.IsDefined(typeof(AjaxMethodAttribute), true)) continue;
                sb.Append("  " + m.Name + ": function () { return Ajax_Call('" + typeName + "', '" + m.Name + "', "
                    + m.GetParameters().Length + ", arguments); },\n");
            }
            sb.Append("};\n");
            return sb.ToString();
        }
    }

    /// <summary>Runs a posted call of an [AjaxMethod] method and answers {"value": ..., "error": ...}.</summary>
    public class AjaxHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            context.Response.ContentType = "application/json";
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.Write(Invoke(body));
        }

        public static string Invoke(string json)
        {
            object value = null;
            string error = null;
            try
            {
                JObject call = JObject.Parse(json);
                Type type = Type.GetType((string)call["type"], true);
                MethodInfo method = type.GetMethod((string)call["method"]);
                if (method == null || !method.IsDefined(typeof(AjaxMethodAttribute), true))
                    throw new MissingMethodException(type.FullName, (string)call["method"]);
                JArray posted = (JArray)call["args"];
                ParameterInfo[] ps = method.GetParameters();
                object[] args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++) args[i] = posted[i].ToObject(ps[i].ParameterType);
                value = method.Invoke(method.IsStatic ? null : Activator.CreateInstance(type), args);
            }
            catch (TargetInvocationException e)
            {
                error = e.InnerException.Message;
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            return JsonConvert.SerializeObject(new { value = value, error = error });
        }
    }
}
