// Plays UFT's part, and no more: implements the host interop IAut, creates the add-in's
// Controller, attaches the stand-in web app page and loads it, then runs a script of UFT-style
// lines: each object through the test-object tree (InitFindChild, FindChildProperty, FindChild),
// each call through the wrapper's IReflect.InvokeMember, as UFT does through COM.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PelmeZaAUTInterop;
using PelmeZaWebApp;
using WebControlLib;

namespace UftHost
{
    class Program : IAut
    {
        private class TestObjectDescription
        {
            public string Type;
            public string Name;
            public List<Property> Properties = new List<Property>();
        }

        private bool recording;

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: UftHost.exe SCRIPT");
                return 2;
            }
            string script = Path.GetFullPath(args[args.Length - 1]);
            Controller controller = new Controller(new Program());
            QuickTestPage page = new QuickTestPage(controller, Path.GetDirectoryName(script));
            controller.WebApp = page;
            if (!page.Load())
            {
                Console.WriteLine("The web app did not start");
                return 1;
            }
            foreach (string text in File.ReadAllLines(script))
            {
                string line = text.Trim();
                if (line.Length == 0 || line.StartsWith("'"))
                {
                    continue;
                }
                Console.WriteLine(line);
                int pos = 0;
                List<TestObjectDescription> objects = ParseObjects(line, ref pos);
                string method = ReadName(line, ref pos);
                object[] callArgs = ParseArgs(line, ref pos);
                TestObject testObject = controller.RootTestObject;
                foreach (TestObjectDescription description in objects)
                {
                    testObject.InitFindChild(description.Type, description.Name);
                    description.Properties.ForEach(p => testObject.FindChildProperty(p.Name, p.Value, true));
                    testObject = (TestObject)testObject.FindChild();
                }
                Run(controller, testObject, method, callArgs);
            }
            return 0;
        }

        private static void Run(Controller controller, TestObject testObject, string method, object[] args)
        {
            IReflect wrapper = controller.GetWrapper(testObject);
            object value = wrapper.InvokeMember(method, BindingFlags.InvokeMethod, null, wrapper, args, null, null, null);
            Console.WriteLine("  value: " + Format(value) + "  status: " + (controller.LastStatus == 0 ? "Pass" : "Fail"));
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
                Console.WriteLine("  image: " + controller.LastImageUrl + (controller.LastImageRect.IsEmpty ? "" : " " + controller.LastImageRect));
            }
            Console.WriteLine("  timers (ms): elapsed " + controller.ElapsedTimer + ", system " + controller.SystemTimer + ", device " + controller.DeviceTimer + ", ux " + controller.UxTimer);
        }

        // Type("name", "property:=value", ...).Type(...)...
        private static List<TestObjectDescription> ParseObjects(string line, ref int pos)
        {
            List<TestObjectDescription> objects = new List<TestObjectDescription>();
            while (true)
            {
                int start = pos;
                string name = ReadName(line, ref pos);
                if (pos >= line.Length || line[pos] != '(')
                {
                    pos = start;
                    return objects;
                }
                pos++;
                TestObjectDescription description = new TestObjectDescription();
                description.Type = name;
                description.Name = (string)ReadLiteral(line, ref pos);
                while (Skip(line, ref pos) == ',')
                {
                    pos++;
                    string[] property = ((string)ReadLiteral(line, ref pos)).Split(new[] { ":=" }, 2, StringSplitOptions.None);
                    description.Properties.Add(new Property(property[0], property[1]));
                }
                pos += 2; // ").";
                objects.Add(description);
            }
        }

        // arg, arg, ... or (arg, arg, ...)
        private static object[] ParseArgs(string line, ref int pos)
        {
            List<object> args = new List<object>();
            string rest = line.Substring(pos).Trim();
            if (rest.StartsWith("(") && rest.EndsWith(")"))
            {
                rest = rest.Substring(1, rest.Length - 2);
            }
            pos = 0;
            while (Skip(rest, ref pos) != '\0')
            {
                args.Add(ReadLiteral(rest, ref pos));
                if (Skip(rest, ref pos) == ',')
                {
                    pos++;
                }
            }
            return args.ToArray();
        }

        private static char Skip(string text, ref int pos)
        {
            while (pos < text.Length && text[pos] == ' ')
            {
                pos++;
            }
            return pos < text.Length ? text[pos] : '\0';
        }

        private static string ReadName(string line, ref int pos)
        {
            Skip(line, ref pos);
            int start = pos;
            while (pos < line.Length && (char.IsLetterOrDigit(line[pos]) || line[pos] == '_'))
            {
                pos++;
            }
            return line.Substring(start, pos - start);
        }

        // "string" (with "" for a quote), an integer, True or False
        private static object ReadLiteral(string text, ref int pos)
        {
            if (Skip(text, ref pos) == '"')
            {
                string value = "";
                for (pos++; pos < text.Length && !(text[pos] == '"' && (pos + 1 == text.Length || text[pos + 1] != '"')); pos++)
                {
                    pos += text[pos] == '"' ? 1 : 0;
                    value += text[pos];
                }
                pos++;
                return value;
            }
            string word = ReadName(text, ref pos);
            int number;
            if (int.TryParse(word, out number))
            {
                return number;
            }
            return bool.Parse(word);
        }

        private static string Format(object value)
        {
            if (value is string)
            {
                return "\"" + ((string)value).Replace("\"", "\"\"") + "\"";
            }
            return value == null ? "(none)" : value.ToString();
        }

        public void CalledFromScript(object testObject, string method, object[] args)
        {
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
