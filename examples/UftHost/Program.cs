// Plays UFT's part, and no more: implements the host interop IAut, creates the add-in's
// Controller, attaches the stand-in web app page and loads it, then runs a script of UFT-style
// lines: each object through the test-object tree (InitFindChild, FindChildProperty, FindChild),
// each call through the wrapper's IReflect.InvokeMember, as UFT does through COM. With --record,
// each line is handed to the page as a user action instead, and the steps that UFT records
// are printed as script lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using PelmeZaAUTInterop;
using PelmeZaWebApp;
using WebControlLib;

namespace UftHost
{
    class Program : IAut
    {
        // Type("name", "property:=value", ...).
        private static readonly Regex objectPattern = new Regex(@"^(\w+)\(((?:""(?:[^""]|"""")*""|[^""()])*)\)\.");
        // "text" with "" for a quote, an integer, True or False
        private static readonly Regex literalPattern = new Regex(@"""((?:[^""]|"""")*)""|(-?\d+)|True|False");

        private bool recording;

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: UftHost.exe [--record] [--functions FILE] SCRIPT");
                return 2;
            }
            // The script is the last argument, so any options must come before it; taking its full
            // path lets GetDirectoryName return a real directory even for a bare file name such as
            // run.txt.
            string script = Path.GetFullPath(args[args.Length - 1]);
            Program host = new Program();
            // The --record flag may appear anywhere before the script and is set before the
            // Controller is built, so IsRecording answers correctly from the start.
            host.recording = Array.IndexOf(args, "--record") >= 0;
            // The Controller and the page refer to each other: the page receives the controller,
            // then becomes controller.WebApp, and both links exist before Load runs.
            Controller controller = new Controller(host);
            QuickTestPage page = new QuickTestPage(controller, Path.GetDirectoryName(script));
            controller.WebApp = page;
            // The file name must directly follow the flag: in "--functions f.txt run.txt", option
            // is 0 and args[1] is f.txt.
            int option = Array.IndexOf(args, "--functions");
            if (option >= 0)
            {
                page.FunctionsFile = Path.GetFullPath(args[option + 1]);
            }
            if (!page.Load())
            {
                Console.WriteLine("The web app did not start");
                return 1;
            }
            foreach (string text in File.ReadAllLines(script))
            {
                string line = text.Trim();
                // In record mode, a comment line is passed to the page without its leading quote;
                // then, in both modes, comment and blank lines are skipped.
                if (line.StartsWith("'") && host.recording)
                {
                    page.userComment(line.Substring(1).Trim());
                }
                if (line.Length == 0 || line.StartsWith("'"))
                {
                    continue;
                }
                List<Dictionary<string, object>> objects = new List<Dictionary<string, object>>();
                // Each match removes one leading Type(...). prefix, so the loop peels off the
                // object chain from left to right: Browser("b").Page("p").Click yields two objects
                // and leaves Click. Because the pattern has a quoted-string alternative, names may
                // contain parentheses and "" quotes.
                for (Match match = objectPattern.Match(line); match.Success; match = objectPattern.Match(line))
                {
                    // The first literal is the object's name, and the remaining literals are
                    // "property:=value" descriptions.
                    object[] description = Literals(match.Groups[2].Value);
                    objects.Add(new Dictionary<string, object> { { "type", match.Groups[1].Value }, { "name", description[0] }, { "properties", Properties(description.Skip(1)).ToList() } });
                    line = line.Substring(match.Length);
                }
                // What remains is the method name and its arguments: Set "abc", 3 gives method Set
                // and args ["abc", 3].
                string method = Regex.Match(line, @"^\w+").Value;
                object[] callArgs = Literals(line.Substring(method.Length));
                if (host.recording)
                {
                    // The step is serialized as JSON with the keys objects, method and args, and a
                    // non-null result is printed as a script comment line.
                    string error = page.userAction(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "objects", objects }, { "method", method }, { "args", callArgs } }));
                    Console.Write(error != null ? "' not recorded: " + error + Environment.NewLine : "");
                    continue;
                }
                Console.WriteLine(text.Trim());
                // Resolution starts at the root. For each object, InitFindChild sets the type and
                // name, FindChildProperty adds each property, and the child that FindChild returns
                // becomes the parent for the next object.
                TestObject testObject = controller.RootTestObject;
                foreach (Dictionary<string, object> obj in objects)
                {
                    testObject.InitFindChild((string)obj["type"], (string)obj["name"]);
                    foreach (Property property in (List<Property>)obj["properties"])
                    {
                        testObject.FindChildProperty(property.Name, property.Value, true);
                    }
                    testObject = (TestObject)testObject.FindChild();
                }
                // ChildObjects is handled here rather than invoked: its arguments describe web
                // elements under the resolved object, and GetText is run on each child found.
                if (method == "ChildObjects")
                {
                    testObject.InitFindChild(TestObject.M_WEB_ELEMENT_OBJECT_TYPE, "");
                    foreach (Property property in Properties(callArgs))
                    {
                        testObject.FindChildProperty(property.Name, property.Value, true);
                    }
                    testObject.findChildren();
                    Console.WriteLine("  children: " + testObject.Children.Count);
                    testObject.Children.ForEach(child => Run(controller, child, "GetText", new object[0]));
                    continue;
                }
                Run(controller, testObject, method, callArgs);
            }
            return 0;
        }

        private static object[] Literals(string text)
        {
            // Each match becomes a string with doubled quotes collapsed, an int or a bool, and
            // text between literals, such as commas, is ignored: "a""b", -5, True gives a"b, -5
            // and true.
            return literalPattern.Matches(text).Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value.Replace("\"\"", "\"")
                : m.Groups[2].Success ? (object)int.Parse(m.Value) : bool.Parse(m.Value)).ToArray();
        }

        // "property:=value"
        private static IEnumerable<Property> Properties(IEnumerable<object> descriptions)
        {
            // The split is at the first ":=" only, so "href:=a:=b" gives the name href and the
            // value a:=b.
            return descriptions.Select(d => ((string)d).Split(new[] { ":=" }, 2, StringSplitOptions.None)).Select(p => new Property(p[0], p[1]));
        }

        private static string Quote(object value)
        {
            // The reverse of Literals: strings are quoted with their quotes doubled, and other
            // values use ToString, so a bool prints as True or False, which the literal pattern
            // reads back.
            return value is string ? "\"" + ((string)value).Replace("\"", "\"\"") + "\"" : value.ToString();
        }

        private static void Run(Controller controller, TestObject testObject, string method, object[] args)
        {
            IReflect wrapper = controller.GetWrapper(testObject);
            // The call goes through IReflect late binding, by name, with the parsed arguments.
            object value = wrapper.InvokeMember(method, BindingFlags.InvokeMethod, null, wrapper, args, null, null, null);
            // The Last* values and timers are read right after the call; a LastStatus of 0 prints
            // Pass, and any other value prints Fail.
            Console.WriteLine("  value: " + (value == null ? "(none)" : Quote(value)) + "  status: " + (controller.LastStatus == 0 ? "Pass" : "Fail"));
            if (controller.LastErrorMessage != null)
            {
                Console.WriteLine("  error: " + controller.LastErrorMessage);
            }
            if (controller.LastReportDetails != null)
            {
                Console.WriteLine("  details: " + controller.LastReportDetails);
            }
            if (controller.LastImageUrl != null)
            {
                // The image rectangle is appended only when it is not empty.
                Console.WriteLine("  image: " + controller.LastImageUrl + (controller.LastImageRect.IsEmpty ? "" : " " + controller.LastImageRect));
            }
            if (controller.LastFunctionPath != null)
            {
                Console.WriteLine("  function path: " + controller.LastFunctionPath);
            }
            Console.WriteLine("  timers (ms): elapsed " + controller.ElapsedTimer + ", system " + controller.SystemTimer + ", device " + controller.DeviceTimer + ", ux " + controller.UxTimer);
        }

        // a recorded step as a script line: the test object's chain, the method, the arguments
        public void CalledFromScript(object testObject, string method, object[] args)
        {
            string line = method;
            // The loop walks up from the recorded object and prepends each level, stopping at the
            // object with no parent, so the root is never printed and the line has the shape that
            // objectPattern parses.
            for (TestObject t = (TestObject)testObject; t.Parent != null; t = t.Parent)
            {
                line = t.GetObjectType() + "(" + string.Join(", ", new[] { t.Name }.Concat(t.Properties.Select(p => p.Name + ":=" + p.Value)).Select(Quote)) + ")." + line;
            }
            // When args is null, no argument list is printed.
            Console.WriteLine(line + (args == null ? "" : " " + string.Join(", ", args.Select(Quote))));
        }

        public void RecordLine(string line)
        {
            Console.WriteLine(line);
        }

        public bool IsRecording()
        {
            return recording;
        }
    }
}
