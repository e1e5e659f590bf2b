// Stand-in for the Anthem.NET library (callbacks for ASP.NET WebForms pages), written from what
// StormCMS calls: Manager, [Method] and ICallBackControl. A callback is a post of the page's form by
// the script Anthem.js (embedded here, written into the page by Register) with the field
// Anthem_CallBack=true. The page runs its usual lifecycle; then the [Method] named by Anthem_Method
// is called on the page or on the control whose id is in Anthem_Control (arguments: the JSON array
// Anthem_Args), or, for an event, the page has raised the postback event of __EVENTTARGET. Instead
// of the page's HTML the reply is JSON: {value, error, controls, state, scripts} - the method's
// result or error message, the HTML of the controls to update (by ClientID), the page's new hidden
// state fields (__VIEWSTATE, __EVENTVALIDATION...) and the scripts to evaluate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;

namespace Anthem
{
    /// <summary>Marks a public method of a page or control that the browser may call by callback.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class MethodAttribute : Attribute
    {
    }

    /// <summary>A control whose postback event can be raised by callback.</summary>
    public interface ICallBackControl
    {
        /// <summary>Script evaluated in the browser after the callback; if it names a function,
        /// the function gets the reply.</summary>
        string PostCallBackFunction { get; set; }
    }

    public static class Manager
    {
        internal const string CallBackField = "Anthem_CallBack";
        internal const string MethodField = "Anthem_Method";
        internal const string ControlField = "Anthem_Control";
        internal const string ArgsField = "Anthem_Args";

        static readonly Regex hiddenField = new Regex("<input type=\"hidden\" name=\"(__\\w+)\"[^>]*? value=\"([^\"]*)\"");
        static string script;

        /// <summary>What one request has collected.</summary>
        class State
        {
            public Page Page;
            public List<Control> Registered = new List<Control>();
            public List<string> Scripts = new List<string>();
            public Dictionary<string, string> Updated = new Dictionary<string, string>();
            public bool Invoked;
            public object Value;
            public string Error;
        }

        /// <summary>True while the current request is a callback.</summary>
        internal static bool IsCallBack
        {
            get { return HttpContext.Current != null && HttpContext.Current.Request.Form[CallBackField] == "true"; }
        }

        /// <summary>Makes the page (or the control's page) take callbacks and, on an ordinary request,
        /// gives it the client script; a registered control's [Method]s can be called by its id.</summary>
        public static void Register(Control control)
        {
            State s = current(control);
            if (!s.Registered.Contains(control))
                s.Registered.Add(control);
        }

        /// <summary>Script that raises the control's postback event by callback, e.g. for onchange.</summary>
        public static string GetCallbackEventReference(ICallBackControl control, bool causesValidation, string validationGroup)
        {
            Control c = (Control)control;
            current(c);
            return callBackEvent(c, causesValidation, validationGroup, control.PostCallBackFunction);
        }

        /// <summary>Script to be evaluated in the browser once the current callback's reply is applied.</summary>
        public static void AddScriptForClientSideEval(string script)
        {
            if (IsCallBack)
                current(null).Scripts.Add(script);
        }

        internal static string callBackEvent(Control c, bool causesValidation, string validationGroup, string postCallBack)
        {
            return string.Format("Anthem_FireCallBackEvent('{0}','',{1},'{2}','{3}');",
                HttpUtility.JavaScriptStringEncode(c.UniqueID), causesValidation ? "true" : "false",
                HttpUtility.JavaScriptStringEncode(validationGroup), HttpUtility.JavaScriptStringEncode(postCallBack));
        }

        /// <summary>Renders a control inside an element with the id "anthem_" + id, which the
        /// client script fills with the control's new HTML when the control is updated by a callback.</summary>
        internal static void RenderUpdatable(string id, HtmlTextWriter writer, string tag, bool update, Action<HtmlTextWriter> render)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, "anthem_" + id);
            writer.RenderBeginTag(tag);
            State s = HttpContext.Current == null ? null : HttpContext.Current.Items[typeof(Manager)] as State;
            if (update && s != null && IsCallBack)
            {
                using (StringWriter sw = new StringWriter())
                {
                    using (HtmlTextWriter hw = new HtmlTextWriter(sw))
                        render(hw);
                    s.Updated[id] = sw.ToString();
                    writer.Write(s.Updated[id]);
                }
            }
            else
            {
                render(writer);
            }
            writer.RenderEndTag();
        }

        static State current(Control control)
        {
            HttpContext context = HttpContext.Current;
            State s = context.Items[typeof(Manager)] as State;
            if (s != null)
                return s;
            s = new State();
            s.Page = control as Page ?? (control == null ? null : control.Page) ?? context.CurrentHandler as Page;
            context.Items[typeof(Manager)] = s;
            if (IsCallBack)
            {
                s.Page.LoadComplete += delegate { invoke(s); };
                s.Page.PreRenderComplete += delegate
                {
                    invoke(s);
                    s.Page.SetRenderMethodDelegate(delegate (HtmlTextWriter writer, Control container) { renderReply(s, writer, container); });
                };
            }
            else
            {
                if (script == null)
                {
                    using (StreamReader r = new StreamReader(typeof(Manager).Assembly.GetManifestResourceStream("Anthem.Anthem.js")))
                        script = r.ReadToEnd();
                }
                s.Page.ClientScript.RegisterClientScriptBlock(typeof(Manager), "Anthem", script, true);
            }
            return s;
        }

        /// <summary>Calls the method the callback names, after the page's load and postback events.</summary>
        static void invoke(State s)
        {
            if (s.Invoked)
                return;
            s.Invoked = true;
            HttpRequest request = HttpContext.Current.Request;
            string name = request.Form[MethodField];
            if (string.IsNullOrEmpty(name))
                return;
            string id = request.Form[ControlField];
            try
            {
                object target = string.IsNullOrEmpty(id) ? s.Page : findControl(s, id);
                if (target == null)
                    throw new ArgumentException("Control not found: " + id);
                JavaScriptSerializer json = new JavaScriptSerializer();
                object[] args = (object[])json.DeserializeObject(request.Form[ArgsField] ?? "[]");
                MethodInfo method = null;
                foreach (MethodInfo m in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name == name && m.IsDefined(typeof(MethodAttribute), true)
                        && (method == null || m.GetParameters().Length == args.Length))
                        method = m;
                }
                if (method == null)
                    throw new MissingMethodException(target.GetType().Name, name);
                s.Value = method.Invoke(target, arguments(json, method.GetParameters(), args));
            }
            catch (Exception ex) when (!(ex is ThreadAbortException))
            {
                Exception inner = ex is TargetInvocationException ? ex.InnerException : ex;
                // Response.Redirect (or End) in the method ends the request as it would in an event
                if (inner is ThreadAbortException)
                    throw inner;
                s.Error = inner.Message;
            }
        }

        /// <summary>The JSON arguments converted to the parameters' types; a params array takes the rest.</summary>
        static object[] arguments(JavaScriptSerializer json, ParameterInfo[] ps, object[] args)
        {
            object[] result = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                if (i == ps.Length - 1 && ps[i].IsDefined(typeof(ParamArrayAttribute), false)
                    && !(args.Length == ps.Length && args[i] is object[]))
                {
                    Array rest = Array.CreateInstance(t.GetElementType(), Math.Max(0, args.Length - i));
                    for (int j = 0; j < rest.Length; j++)
                        rest.SetValue(json.ConvertToType(args[i + j], t.GetElementType()), j);
                    result[i] = rest;
                }
                else if (i < args.Length)
                    result[i] = json.ConvertToType(args[i], t);
                else if (ps[i].IsOptional)
                    result[i] = ps[i].DefaultValue;
                else
                    throw new ArgumentException("Missing argument: " + ps[i].Name);
            }
            return result;
        }

        /// <summary>A registered control, else any control of the page, with the given ClientID or UniqueID.</summary>
        static Control findControl(State s, string id)
        {
            foreach (Control c in s.Registered)
            {
                if (c.ClientID == id || c.UniqueID == id)
                    return c;
            }
            return findControl(s.Page, id);
        }

        static Control findControl(Control parent, string id)
        {
            foreach (Control c in parent.Controls)
            {
                if (c.ClientID == id || c.UniqueID == id)
                    return c;
                Control found = findControl(c, id);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>The method's result as JSON takes it: a dictionary keyed by other values than text
        /// (e.g. ids) with its keys written as text.</summary>
        static object jsonValue(object value)
        {
            System.Collections.IDictionary dictionary = value as System.Collections.IDictionary;
            if (dictionary == null)
                return value;
            Dictionary<string, object> result = new Dictionary<string, object>();
            foreach (System.Collections.DictionaryEntry e in dictionary)
                result[Convert.ToString(e.Key, System.Globalization.CultureInfo.InvariantCulture)] = e.Value;
            return result;
        }

        /// <summary>Renders the page as usual, to collect the updated controls and the new hidden
        /// state fields, and writes the JSON reply in place of the page.</summary>
        static void renderReply(State s, HtmlTextWriter writer, Control container)
        {
            Dictionary<string, string> state = new Dictionary<string, string>();
            using (StringWriter sw = new StringWriter())
            {
                using (HtmlTextWriter hw = new HtmlTextWriter(sw))
                {
                    foreach (Control c in container.Controls)
                        c.RenderControl(hw);
                }
                foreach (Match m in hiddenField.Matches(sw.ToString()))
                    state[m.Groups[1].Value] = HttpUtility.HtmlDecode(m.Groups[2].Value);
            }
            Dictionary<string, object> reply = new Dictionary<string, object>();
            reply["value"] = jsonValue(s.Value);
            reply["error"] = s.Error;
            reply["controls"] = s.Updated;
            reply["state"] = state;
            reply["scripts"] = s.Scripts;
            JavaScriptSerializer json = new JavaScriptSerializer();
            json.MaxJsonLength = int.MaxValue;
            string text;
            try
            {
                text = json.Serialize(reply);
            }
            catch (Exception ex)
            {
                // the method's result could not be written as JSON
                reply["value"] = null;
                reply["error"] = ex.Message;
                text = json.Serialize(reply);
            }
            HttpContext.Current.Response.ContentType = "application/json";
            writer.Write(text);
        }
    }
}
