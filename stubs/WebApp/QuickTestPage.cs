// Stand-in for the PelmeZa cloud web app page (quickTest.jsp): a server that commands cloud
// devices, shown in a browser engine that these machines lack. This class plays the page's
// script. Its runCommand(json) carries the command out on its own devices and on local XHTML
// pages, and answers through window.external (a ScriptFunctions on the same controller), as
// the page does, ending with AsyncCallEnded.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml;
using WebControlLib;

namespace PelmeZaWebApp
{
    public class QuickTestPage
    {
        public const int VERSION = 45;                 // this web app's version
        public const int REQUIRED_ADDIN_VERSION = 50;  // the oldest add-in it works with

        private class Device
        {
            public HashSet<string> Installed = new HashSet<string>();
            public HashSet<string> Running = new HashSet<string>();
            public string Foreground;
            public string Activity;
        }

        private class Result
        {
            public string Code = "success";
            public object Value;
            public string Details;
        }

        private class StaleElementException : Exception
        {
        }

        /// <summary>
        /// The file of the user functions the page declares at load
        /// </summary>
        public string FunctionsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserFunctions.txt");

        private readonly ScriptFunctions external;
        private readonly string pageDir;
        private readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        private readonly Dictionary<string, XmlNode> cache = new Dictionary<string, XmlNode>(); // found elements by cacheId
        private int lastCacheId;
        private Dictionary<string, string[]> functions; // name, path, arguments
        private XmlDocument page;
        private string pageUrl;
        private string homePageUrl;
        private int step;

        /// <param name="controller">the add-in whose window.external the page calls</param>
        /// <param name="pageDir">folder of relative page paths</param>
        public QuickTestPage(Controller controller, string pageDir)
        {
            external = new ScriptFunctions(controller);
            this.pageDir = pageDir;
        }

        /// <summary>
        /// The page's start; false when the add-in's version does not fit
        /// </summary>
        public bool Load()
        {
            if (!external.CheckVersionCompatibility(VERSION, REQUIRED_ADDIN_VERSION))
            {
                external.Log("Web app " + VERSION + " does not work with this add-in");
                return false;
            }
            homePageUrl = external.GetHomePageUrl();
            external.Log("Web app " + VERSION + " loaded from " + homePageUrl + ", HTTP retries: " + external.GetHttpRequestMaxRetries());
            functions = File.ReadAllLines(FunctionsFile).Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToDictionary(function => function[0]);
            external.InitUserFunctions();
            foreach (string[] function in functions.Values)
            {
                external.AddUserFunction(function[0], function.Length - 2);
                foreach (string argument in function.Skip(2))
                {
                    external.AddUserFunctionArgument(argument.Split(':')[0], argument.Split(':')[1]);
                }
            }
            external.GenerateUserFunctions();
            external.ReadyToRun();
            return true;
        }

        /// <summary>
        /// Runs a command of the add-in and answers through window.external
        /// </summary>
        public void runCommand(string json)
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            Dictionary<string, object> command = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
            List<Dictionary<string, object>> objects = ((object[])command["objects"]).Cast<Dictionary<string, object>>().ToList();
            string method = (string)command["method"];
            object[] args = (object[])command["args"] ?? new object[0];
            step++;
            Stopwatch device = Stopwatch.StartNew();
            Result result = new Result();
            try
            {
                result = Execute(objects, method, args);
            }
            catch (StaleElementException)
            {
                result.Code = "staleElement";
            }
            catch (Exception e)
            {
                result.Code = "fail";
                external.SetErrorMessage(method + " failed: " + (e is IndexOutOfRangeException ? "wrong number of arguments" : e.Message));
            }
            device.Stop();
            external.SetResultCode(result.Code);
            external.SetReturnValue(Convert.ToString(result.Value), TypeName(result.Value));
            external.SetReportDetails(result.Details);
            external.SetImage(homePageUrl.Substring(0, homePageUrl.LastIndexOf('/')) + "/screenshots/" + objects[0]["name"] + "/" + step + ".png");
            external.SetTimers(elapsed.ElapsedMilliseconds, elapsed.ElapsedMilliseconds - device.ElapsedMilliseconds, device.ElapsedMilliseconds, device.ElapsedMilliseconds);
            external.AsyncCallEnded();
        }

        /// <summary>
        /// A user action in the page (its objects from the top down, the method, the args): carried
        /// out like a command and, while UFT records, reported as a step
        /// </summary>
        /// <returns>why the action could not be done, or null</returns>
        public string userAction(string json)
        {
            Dictionary<string, object> action = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
            List<Dictionary<string, object>> objects = ((object[])action["objects"]).Cast<Dictionary<string, object>>().ToList();
            object[] args = (object[])action["args"];
            try
            {
                Execute(objects, (string)action["method"], args);
            }
            catch (Exception e)
            {
                return e.Message;
            }
            if (external.IsRecording())
            {
                foreach (Dictionary<string, object> obj in objects)
                {
                    external.RecordObjectInit((string)obj["type"], (string)obj["name"]);
                    foreach (Dictionary<string, object> property in (object[])obj["properties"])
                    {
                        external.RecordObjectProperty((string)property["Name"], (string)property["Value"]);
                    }
                    external.RecordObject();
                }
                external.InitArguments(args.Length);
                for (int i = 0; i < args.Length; i++)
                {
                    external.SetArgument(Convert.ToString(args[i]), TypeName(args[i]), i);
                }
                external.Record((string)action["method"]);
            }
            return null;
        }

        /// <summary>
        /// A comment that the user adds while UFT records
        /// </summary>
        public void userComment(string text)
        {
            if (external.IsRecording())
            {
                external.RecordLine("' " + text);
            }
        }

        private static string TypeName(object value)
        {
            return value is bool ? "Boolean" : value is int ? "Integer" : value is string ? "String" : "";
        }

        private Result Execute(List<Dictionary<string, object>> objects, string method, object[] args)
        {
            string type = (string)objects[objects.Count - 1]["type"];
            switch (type)
            {
                case "Applications":
                    return RunApplications(GetDevice(objects), method, args);
                case "WebBrowser":
                    return RunBrowser(method, args);
                case "Checkpoints":
                    return RunCheckpoint(method, args);
                case "WebElement":
                    return RunElement(objects, method);
                case "UserFunctions":
                    return RunUserFunction(method, args);
                default:
                    throw new InvalidOperationException("no " + type + " objects here");
            }
        }

        private Device GetDevice(List<Dictionary<string, object>> objects)
        {
            if ((string)objects[0]["type"] != "Device")
            {
                throw new InvalidOperationException("no device named");
            }
            string name = (string)objects[0]["name"];
            if (!devices.ContainsKey(name))
            {
                devices[name] = new Device();
            }
            return devices[name];
        }

        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        private Result RunApplications(Device device, string method, object[] args)
        {
            Result result = new Result();
            string app = args.Length > 0 ? Path.GetFileNameWithoutExtension((string)args[0]) : null;
            switch (method)
            {
                case "Install":
                    device.Installed.Add(app);
                    result.Details = "Installed " + args[0] + " as " + app + (args.Length > 1 ? " (instrument: " + args[1] + ")" : "");
                    break;
                case "Uninstall":
                    Require(device.Installed.Remove(app), app + " is not installed");
                    device.Running.Remove(app);
                    result.Details = "Uninstalled " + app;
                    break;
                case "Start":
                case "StartActivity":
                    Require(device.Installed.Contains(app), app + " is not installed");
                    device.Running.Add(app);
                    device.Foreground = app;
                    device.Activity = method == "Start" ? app + "/.Main" : app + "/" + args[1];
                    result.Details = "Started " + device.Activity;
                    break;
                case "Close":
                    Require(device.Running.Remove(app), app + " is not running");
                    device.Foreground = device.Foreground == app ? null : device.Foreground;
                    result.Details = "Closed " + app;
                    break;
                case "Clean":
                    Require(device.Installed.Contains(app), app + " is not installed");
                    result.Details = "Cleaned the data of " + app;
                    break;
                case "Cleanup":
                    result.Details = "Removed " + device.Installed.Count + " apps: " + string.Join(", ", device.Installed);
                    device.Installed.Clear();
                    device.Running.Clear();
                    device.Foreground = null;
                    break;
                case "SyncActivity":
                    Require(device.Foreground != null, "no app in the foreground");
                    result.Details = "In activity " + device.Activity;
                    break;
                case "OpenNotifications":
                    result.Details = "Opened the notifications";
                    break;
                case "RunInBackground":
                    Require(device.Foreground != null, "no app in the foreground");
                    result.Details = "Sent " + device.Foreground + " to the background";
                    device.Foreground = null;
                    break;
                default:
                    throw new InvalidOperationException("no method " + method);
            }
            result.Details += "; running: " + string.Join(", ", device.Running);
            return result;
        }

        private Result RunBrowser(string method, object[] args)
        {
            Result result = new Result();
            page = new XmlDocument();
            cache.Clear(); // the elements found so far are stale
            switch (method)
            {
                case "Open":
                    page.LoadXml("<html><body/></html>");
                    pageUrl = "about:blank";
                    break;
                case "Goto":
                    string path = Path.Combine(pageDir, (string)args[0]);
                    Require(File.Exists(path), "no page " + args[0]);
                    XmlTextReader reader = new XmlTextReader(path);
                    reader.Namespaces = false; // XPath on XHTML without a namespace manager
                    reader.DtdProcessing = DtdProcessing.Ignore;
                    page.Load(reader);
                    reader.Close();
                    pageUrl = (string)args[0];
                    break;
                default:
                    throw new InvalidOperationException("no method " + method);
            }
            result.Details = "Browser at " + pageUrl;
            return result;
        }

        private Result RunCheckpoint(string method, object[] args)
        {
            Require(page != null, "no page is open");
            string content = (string)args[0];
            Result result = new Result();
            switch (method)
            {
                case "TextCheckpoint":
                    result.Value = Normalize(page.DocumentElement.InnerText).Contains(content);
                    break;
                case "ImageCheckpoint":
                    result.Value = page.SelectNodes("//img").Cast<XmlElement>().Any(img => img.GetAttribute("src").Contains(content) || img.GetAttribute("alt").Contains(content));
                    break;
                default:
                    throw new InvalidOperationException("no method " + method);
            }
            result.Details = method + " '" + content + "' on " + pageUrl + ": " + ((bool)result.Value ? "found" : "not found");
            return result;
        }

        // Each element of the chain is found relative to the one before, or to its root
        private Result RunElement(List<Dictionary<string, object>> objects, string method)
        {
            Require(page != null, "no page is open");
            List<XmlNode> nodes = new List<XmlNode> { page };
            Dictionary<string, string> description = null;
            foreach (Dictionary<string, object> obj in objects.Where(o => (string)o["type"] == "WebElement"))
            {
                Require(nodes.Count > 0, "an element above is missing");
                description = ((object[])obj["properties"]).Cast<Dictionary<string, object>>().GroupBy(p => (string)p["Name"]).ToDictionary(g => g.Key, g => (string)g.Last()["Value"]);
                XmlNode context = description.ContainsKey("root") ? Select(description["root"], description["root_by"], page)[0] : nodes[0];
                nodes = Select(description["identifier"], description["by"], context);
            }
            Result result = new Result();
            switch (method)
            {
                case "Find":
                    result.Value = nodes.Count == 0 ? "" : new JavaScriptSerializer().Serialize(nodes.Select(node =>
                    {
                        cache["e" + ++lastCacheId] = node;
                        return new Dictionary<string, string> { { "value", "e" + lastCacheId }, { "by", "cacheId" } };
                    }));
                    if (nodes.Count > 0)
                    {
                        external.SetWebElementInfo(objects[0]["name"] + "/browser", pageUrl);
                        external.AddScope("document", 0);
                    }
                    break;
                case "Exist":
                    result.Value = nodes.Count > 0;
                    break;
                case "GetText":
                    Require(nodes.Count > 0, "no element " + description["identifier"]);
                    result.Value = Normalize(nodes[0].InnerText);
                    break;
                default:
                    throw new InvalidOperationException("no method " + method);
            }
            if (nodes.Count > 0)
            {
                int top = 20 * nodes[0].SelectNodes("preceding::*").Count;
                external.SetImageRect(top, top + 20, 0, 320);
            }
            result.Details = method + " " + description["by"] + "=" + description["identifier"] + " on " + pageUrl + ": " + nodes.Count + " found";
            return result;
        }

        private List<XmlNode> Select(string identifier, string by, XmlNode context)
        {
            if (by == "cacheId")
            {
                if (!cache.ContainsKey(identifier))
                {
                    throw new StaleElementException();
                }
                return new List<XmlNode> { cache[identifier] };
            }
            Require(by == "xpath", "no locator " + by);
            return context.SelectNodes(identifier).Cast<XmlNode>().ToList();
        }

        private Result RunUserFunction(string method, object[] args)
        {
            Require(functions.ContainsKey(method), "no user function " + method);
            string[] function = functions[method];
            Require(args.Length == function.Length - 2, method + " takes " + (function.Length - 2) + " arguments");
            external.SetFunctionPath(function[1]);
            Result result = new Result();
            result.Details = method + "(" + string.Join(", ", function.Skip(2).Select((argument, i) => argument.Split(':')[0] + "=" + new JavaScriptSerializer().Serialize(args[i]))) + ")";
            return result;
        }

        private static string Normalize(string text)
        {
            return string.Join(" ", text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
