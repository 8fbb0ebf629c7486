/*
 * Connects a test host (IAut) with a web app shown in a WinForms WebBrowser. Controller opens the
 * window, ScriptFunctions is the object the page's script calls back into, and TestObject and
 * WebElementTestObject form the tree of objects that commands address. A replay command starts in
 * Controller.RunCommand, which may first locate a web element through a nested Find command. The
 * command then goes as a JSON string to the page's runCommand function, and the page reports
 * results through ScriptFunctions setters and AsyncCallEnded while RunCommand pumps window
 * messages. Recording runs the other way: the page describes objects and properties through
 * ScriptFunctions, which finds or creates matching children and hands the method to the host.
 * ReplaySrcGen builds and compiles C# source for a COM-visible class from a list of method
 * descriptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Reflection;
using PelmeZaAUTInterop;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

namespace WebControlLib
{
    /// <summary>
    /// Builds C# source text for a COM-visible interface named ITemp and for a class that
    /// implements it and derives from DispatchWrapper, then compiles that text in memory. CreateSrc
    /// must run before Compile, since Compile takes whatever the builder holds at that time.
    /// </summary>
    public class ReplaySrcGen
    {
        private List<ReplayMethodInfo> _ReplayMethods;
        /// <summary>
        /// Accumulates the generated text; every CreateSrc call appends to this same builder, and
        /// Compile reads it back.
        /// </summary>
        private SrcBuilder _src;
        private string _TargetType_Full_Name;
        private string _TargetType_Name;
        private string _namespace = null;
        private string AssemblyName = "PMDynamicClass.dll";
        /// <summary>
        /// Assembly whose file is added as a compile reference, so the generated source can use the
        /// types it contains.
        /// </summary>
        private Assembly _refAsm;
        private Logger _logger;
        public ReplaySrcGen(List<ReplayMethodInfo> ReplayMethods, string TargetTypeName, Assembly ref_asm, string __namespace, Logger logger)
        {
            _ReplayMethods = ReplayMethods;
            _src = new SrcBuilder();
            _TargetType_Full_Name = TargetTypeName;
            // LastIndexOf returns -1 when there is no dot, so Substring(0) keeps the whole name;
            // for "A.B.Widget" pos is 3 and the short name is "Widget".
            int pos = TargetTypeName.LastIndexOf('.');
            _TargetType_Name = TargetTypeName.Substring(pos + 1);
            _refAsm = ref_asm;
            _namespace = __namespace;
            _logger = logger;
        }


        private void AddMethodSignature(ReplayMethodInfo info, bool addPublic)
        {
            _src.DoIndent();

            if (addPublic)
                _src.Append("public ");
            _src.Append("void ");
            _src.Append("@" + info.MethodName); // @ lets a C# keyword be a name
            _src.Append("(");
            int num_args = info.ArgTypes.Length;

            for (int i = 0; i < num_args; i++)
            {
                _src.Append(info.ArgTypes[i].ToString());
                _src.Append(" ");
                // Argument names get the same @ prefix as the method name, so an argument named
                // after a C# keyword still compiles.
                _src.Append("@" + info.ArgNames[i]);
                if(i < (num_args-1))
                    _src.Append(",");
            }
            _src.Append(")");
        }
        /// <summary>
        /// Emits the using lines, an optional namespace, the ITemp interface with one member per
        /// replay method, and then the class with one public method per replay method, and returns
        /// the whole builder text. The two indent increments are undone by the two decrements
        /// before the namespace's closing brace, so the indentation stays balanced.
        /// </summary>
        public string CreateSrc()
        {

            _src.AppendLine("using System;");
            _src.AppendLine("using System.Runtime.InteropServices;");
            
            // A null or empty namespace puts both types in the global namespace; the matching
            // closing brace at the end uses the same test.
            if (_namespace != null && _namespace.Length > 0)
            {
                _src.AppendLine("namespace " + _namespace);
                _src.AppendLine("{");
            }

            _src.indent++;

            // Each interface member is a method header followed by a semicolon.
            _src.AppendLine("[ComVisible(true)]");
            _src.AppendLine("public interface ITemp");
            _src.AppendLine("{");

            foreach (ReplayMethodInfo Info in _ReplayMethods)
            {
               
                AddMethodSignature(Info, false);
                 _src.Append(";");
            }
            _src.AppendLine("}");

            _src.AppendLine("[ComVisible(true)]");
            // ClassInterfaceType.None means COM gets no generated class interface, so callers
            // reach the methods through the implemented interfaces, such as ITemp.
            _src.AppendLine("[ClassInterface(ClassInterfaceType.None)]");
            // The class name is the short name from the constructor, and the base class is written
            // by its full name, so the source does not depend on a using line.
            _src.AppendLine("public class " + _TargetType_Name + ": " + typeof(DispatchWrapper).FullName + ", ITemp" );
            _src.AppendLine("{");

            _src.indent++;
           
            foreach (ReplayMethodInfo Info in _ReplayMethods)
            {
                // Each class method gets the public header and an empty body of braces around a
                // blank line.
                AddMethodSignature(Info, true);
                _src.Append("\n");
                _src.AppendLine("{");
                _src.indent++;
                _src.Append("\n");
                _src.indent--;
                _src.AppendLine("}");
            }

            
            _src.indent--;
            _src.AppendLine("}");
            _src.indent--;
            if (_namespace != null && _namespace.Length > 0)
                _src.AppendLine("}");
            
            return _src.ToString();
        }

        /// <summary>
        /// Compiles the builder's current text with the C# CodeDom provider into an in-memory
        /// assembly and returns it. Errors are written to the console and the log, with the count
        /// and the first error's text, but they are not thrown.
        /// </summary>
        public Assembly Compile()
        {            
            string Src = _src.ToString();
            
            /*Create compilation params - use the same AssemblyName*/
            CompilerParameters CP = new CompilerParameters();
            CP.OutputAssembly = AssemblyName;
            CP.GenerateInMemory = true;

            /*Add reference path of the Assembly that contains the Class*/
            var path_coll = CP.ReferencedAssemblies;

            Uri ref_uri;
            // A CodeBase starting with http is a web location rather than a file, so the loaded
            // file's Location is used instead; either way, LocalPath yields the file path that
            // goes into ReferencedAssemblies.
            if (_refAsm.CodeBase.IndexOf("http") == 0)
                ref_uri = new Uri(_refAsm.Location);
            else
                ref_uri = new Uri(_refAsm.CodeBase);

            path_coll.Add(ref_uri.LocalPath);

            /*Compile to Assembly*/
            string current_dir = Directory.GetCurrentDirectory();
            // The working directory is switched to the temp folder only around the compile call
            // and is restored afterwards.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Microsoft.CSharp.CSharpCodeProvider csp = new Microsoft.CSharp.CSharpCodeProvider();
            CompilerResults CR = csp.CompileAssemblyFromSource(CP, Src);
            
            /*Check errors*/

            CompilerErrorCollection Errors = CR.Errors;
            if (Errors.Count > 0)
            {
                String error_message = "There were "+Errors.Count + " error while compiling class " + _TargetType_Full_Name;
                Console.WriteLine(error_message);
                _logger.Log(error_message);
               _logger.Log("First error: " + Errors[0].ToString());
            }
            Directory.SetCurrentDirectory(current_dir);
            return(CR.CompiledAssembly);

        }

    }

    ///////////////////////////////////////////////////////////////////////////
    // Controller
    ///////////////////////////////////////////////////////////////////////////
    [ComVisible(true)]
    public class Controller
    {
        /// <summary>
        /// The settings file is read from the add-in assembly's folder, and the log file is written
        /// to the temp folder.
        /// </summary>
        private const string SETTINGS_FILE_NAME = "Settings.xml";
        private const string LOG_FILE_NAME = "PelmeZaUFTAddin.log";
        /// <summary>
        /// Type of the tree's top object; that object has no Parent, so it is never sent as part of
        /// a command's object list.
        /// </summary>
        private const string ROOT_OBJECT_TYPE = "Root";
        /// <summary>
        /// A command with this method name reports a missing object as a successful false result
        /// instead of an error.
        /// </summary>
        private const string EXIST_METHOD = "Exist";
        /// <summary>
        /// Name of the page's script function that receives each command as a JSON string.
        /// </summary>
        private const string RUN_COMMAND_FUNCTION = "runCommand";

        public SettingsManager SettingsManager;
        public Logger Logger;
        /// <summary>
        /// The host side: recorded methods and lines go to it, and it reports whether recording is
        /// on.
        /// </summary>
        public IAut IAut;
        /// <summary>
        /// Top of the test object tree; each recorded object description starts from here.
        /// </summary>
        public TestObject RootTestObject;
        /// <summary>
        /// Test object of the command in progress; ScriptFunctions writes the stale-element state
        /// and web element info into it while the page answers.
        /// </summary>
        public TestObject CurrentTestObject;
        /// <summary>
        /// Set by ScriptFunctions.GenerateUserFunctions; GetWrapper needs it before it can build a
        /// UserFunctions wrapper.
        /// </summary>
        public Type userFunctionsType;
        public object WebApp; // the web app page's script window; commands go to its runCommand function
        /// <summary>
        /// Set to true just before a command is handed to the page, and set to false by
        /// ScriptFunctions.AsyncCallEnded; runCommand waits on it.
        /// </summary>
        public bool IsAsyncCallRunning = false;
        /// <summary>
        /// Set by ScriptFunctions.ReadyToRun; until then every command fails with an error message.
        /// </summary>
        public bool ReadyToRun = false;
        /// <summary>
        /// True while the prepared command is Exist; find reads it to accept a bare timeout
        /// argument, and runCommand reads it to turn a missing object into false.
        /// </summary>
        public bool IsExistsMethod = false;

        // The outcome of the last command
        public object ReturnValue;
        /// <summary>
        /// These result fields are reset by ClearLastResult at the start of each command and filled
        /// by ScriptFunctions callbacks from the page.
        /// </summary>
        public bool ReturnSuccess;
        public uint LastStatus;
        public string LastErrorMessage;
        public string LastImageUrl;
        public System.Drawing.Rectangle LastImageRect;
        public string LastFunctionPath;
        public string LastReportDetails;
        /// <summary>
        /// Four timings reported by the page for the last command, all set to zero at the start of
        /// each command.
        /// </summary>
        public long ElapsedTimer, SystemTimer, DeviceTimer, UxTimer;

        /// <summary>
        /// Hosts the web app; its ObjectForScripting is the ScriptFunctions instance, so page
        /// script can call that object's public methods.
        /// </summary>
        private System.Windows.Forms.WebBrowser browser;

        /// <summary>
        /// Controller constructor: loads the settings, opens the log and the web app window
        /// </summary>
        /// <param name="aut">the UFT host</param>
        public Controller(IAut aut)
        {
            IAut = aut;
            // The settings file is looked up next to this add-in's assembly, whose CodeBase is a
            // URI, hence the conversion to a local path.
            string assemblyDir = Path.GetDirectoryName(new Uri(typeof(Controller).Assembly.CodeBase).LocalPath);
            SettingsManager = new SettingsManager(Path.Combine(assemblyDir, SETTINGS_FILE_NAME));
            // When the settings have no Log section, the default from LogSettings decides whether
            // logging is on.
            bool logEnabled = SettingsManager.Log != null ? SettingsManager.Log.Enabled : Settings.LogSettings.EnabledDefaultValue;
            Logger = new Logger(Path.Combine(Path.GetTempPath(), LOG_FILE_NAME), logEnabled);
            Log("Add-in " + VersionInfo.BuildVersion + " started");
            RootTestObject = new TestObject(ROOT_OBJECT_TYPE, "", this);

            browser = new System.Windows.Forms.WebBrowser();
            browser.Dock = DockStyle.Fill;
            // Page script reaches ScriptFunctions through window.external, which is how every
            // callback in ScriptFunctions arrives.
            browser.ObjectForScripting = new ScriptFunctions(this);
            // Each completed navigation replaces WebApp with the new page's script window, so
            // commands go to the page that loaded last.
            browser.DocumentCompleted += delegate { WebApp = browser.Document.Window.DomWindow; };
            Form form = new Form();
            form.Text = "PelmeZa";
            form.Controls.Add(browser);
            form.Show();
            browser.Navigate(GetHomePageUrl());
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        public string GetHomePageUrl()
        {
            Settings.CloudSettings cloud = SettingsManager.Cloud;
            string page = string.IsNullOrEmpty(cloud.Page) ? Settings.CloudSettings.PageDefaultValue : cloud.Page;
            return (cloud.UseHttps ? "https://" : "http://") + cloud.CloudName + "/" + page;
        }

        /// <summary>
        /// Falls back to the GeneralSettings default when the settings have no General section.
        /// </summary>
        public int HttpRequestMaxRetries
        {
            get
            {
                return SettingsManager.General != null ? SettingsManager.General.HttpRequestMaxRetries : Settings.GeneralSettings.HttpRequestMaxRetriesDefaultValue;
            }
        }

        /// <summary>
        /// Logs the web app's script errors instead of showing them
        /// </summary>
        public void SetHtmlErrorHandler()
        {
            // Nothing is attached before a document exists; once attached, script errors go to the
            // log, and setting Handled to true stops the browser's own error handling.
            if (browser.Document != null)
            {
                browser.Document.Window.Error += delegate(object sender, HtmlElementErrorEventArgs e)
                {
                    Log("Web app script error: " + e.Description + " at " + e.Url + ":" + e.LineNumber);
                    e.Handled = true;
                };
            }
        }

        public void SetSuccess(bool success)
        {
            ReturnSuccess = success;
        }

        public void SetErrorMessage(string message)
        {
            LastErrorMessage = message;
            Log("Error: " + message);
        }

        public void SetLastImageRect(int top, int bottom, int left, int right)
        {
            // Parameters arrive as top, bottom, left, right and are reordered for FromLTRB: top
            // 10, bottom 50, left 20, right 80 gives X 20, Y 10, width 60, height 40.
            LastImageRect = System.Drawing.Rectangle.FromLTRB(left, top, right, bottom);
        }

        public void SetTimers(long elapsed, long system, long device, long ux)
        {
            ElapsedTimer = elapsed;
            SystemTimer = system;
            DeviceTimer = device;
            UxTimer = ux;
        }

        /// <summary>
        /// Returns the wrapper that takes the late-bound calls on a test object
        /// </summary>
        /// <param name="testObject">test object</param>
        /// <returns>the wrapper of the test object's type</returns>
        public DispatchWrapper GetWrapper(TestObject testObject)
        {
            DispatchWrapper wrapper;
            // Four type names get their own wrapper class; any other name, WebElement included,
            // gets a plain DispatchWrapper.
            switch (testObject.GetObjectType())
            {
                case "Applications":
                    wrapper = new Applications();
                    break;
                case "Checkpoints":
                    wrapper = new Checkpoints();
                    break;
                case "WebBrowser":
                    wrapper = new WebBrowser();
                    break;
                case "UserFunctions":
                    // Creates an instance of the type compiled from the page's user function list;
                    // userFunctionsType must be set first and must derive from DispatchWrapper for
                    // the cast to succeed.
                    wrapper = (DispatchWrapper)Activator.CreateInstance(userFunctionsType);
                    break;
                default:
                    wrapper = new DispatchWrapper();
                    break;
            }
            // Every wrapper is tied to this controller and to the test object, whatever its class.
            wrapper.controller = this;
            wrapper.testObject = testObject;
            return wrapper;
        }

        /// <summary>
        /// Runs a command on a test object in the web app and waits for its end
        /// </summary>
        /// <param name="testObject">test object</param>
        /// <param name="method">method name</param>
        /// <param name="args">method arguments</param>
        /// <param name="argNames">argument names, or null</param>
        /// <param name="prepare">find the test object before the command</param>
        /// <returns>the command's return value</returns>
        public object RunCommand(TestObject testObject, string method, object[] args, string[] argNames, bool prepare)
        {
            // Logs the call with its arguments and then runs it; the retry below happens at most
            // once.
            Log("RunCommand " + testObject.GetObjectType() + "(" + testObject.Name + ")." + method + " (" + Utils.GetArgs(argNames, args) + ")");
            object result = runCommand(testObject, method, args, argNames, prepare);
            // A stale element reported by the page (result code staleElement) on a prepared
            // command triggers one more run, with the cache bypassed up the parent chain; commands
            // with prepare false are never retried.
            if (prepare && testObject.isStaleElement())
            {
                Log("Stale element, running again without cache");
                testObject.setForceNoCache();
                result = runCommand(testObject, method, args, argNames, prepare);
            }
            return result;
        }

        /// <summary>
        /// Makes one attempt: it optionally locates the object, serializes the command, hands it to
        /// the page and blocks until the page signals the end. It returns whatever
        /// ScriptFunctions.SetReturnValue stored, or null after an early error.
        /// </summary>
        private object runCommand(TestObject testObject, string method, object[] args, string[] argNames, bool prepare)
        {
            ClearLastResult();
            // WebApp exists after the first page load, and ReadyToRun is set after the page calls
            // ReadyToRun; without both, the command stops here with ReturnSuccess false.
            if (WebApp == null || !ReadyToRun)
            {
                SetErrorMessage("The web app is not ready to run commands");
                return null;
            }
            IEnumerator<Property> properties = null;
            if (prepare)
            {
                // Set before prepareForCommand, because locating a web element runs its own Find
                // command, and find reads this flag when handling arguments.
                IsExistsMethod = (method == EXIST_METHOD);
                // For a web element this may run nested Find commands through RunCommand, each of
                // which overwrites the result fields; the base TestObject returns null here.
                properties = testObject.prepareForCommand(args);
                if (!testObject.ValidateFound())
                {
                    // Clears what the nested Find left behind before reporting the missing object.
                    // For Exist the outcome is a successful false; for any other method
                    // ReturnValue stays null and an error message is set.
                    ClearLastResult();
                    if (IsExistsMethod)
                    {
                        ReturnValue = false;
                        ReturnSuccess = true;
                    }
                    else
                    {
                        SetErrorMessage("Object not found: " + testObject.GetObjectType() + "(" + testObject.Name + ")");
                    }
                    return ReturnValue;
                }
                // The object was found, so the nested Find's return value, error and timers are
                // wiped and cannot leak into this command's result.
                ClearLastResult();
            }

            // The JSON object carries objects, method, args and argNames; objects lists the object
            // path from the top down, with this object's prepared properties when there are any.
            Dictionary<string, object> command = new Dictionary<string, object>();
            command["objects"] = testObject.GetObjectsForRun(properties);
            command["method"] = method;
            command["args"] = args;
            command["argNames"] = argNames;
            string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(command);

            CurrentTestObject = testObject;
            // The flag is raised before the call because the page may call AsyncCallEnded at any
            // point after it receives the command.
            IsAsyncCallRunning = true;
            // Makes a late-bound call to the page's runCommand script function on its window
            // object, with the JSON string as the only argument.
            WebApp.GetType().InvokeMember(RUN_COMMAND_FUNCTION, BindingFlags.InvokeMethod, null, WebApp, new object[] { json });
            // Application.DoEvents keeps pumping messages, so the page's script and its callbacks
            // into ScriptFunctions can run on this same thread; the loop ends only when
            // AsyncCallEnded clears the flag.
            while (IsAsyncCallRunning)
            {
                Application.DoEvents();
            }
            return ReturnValue;
        }

        /// <summary>
        /// Resets every per-command result field, including the timers through SetTimers.
        /// </summary>
        private void ClearLastResult()
        {
            ReturnValue = null;
            ReturnSuccess = false;
            LastErrorMessage = null;
            LastImageUrl = null;
            LastImageRect = System.Drawing.Rectangle.Empty;
            LastFunctionPath = null;
            LastReportDetails = null;
            SetTimers(0, 0, 0, 0);
        }
    }

    ///////////////////////////////////////////////////////////////////////////
    // ScriptFunctions
    ///////////////////////////////////////////////////////////////////////////
    [ComVisible(true)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name="FullTrust")] 
    public class ScriptFunctions
    {
        private const int COMPATIBILITY_VERSION = 58;    // Indicates the Eclipse Add-In compatibility (in order to be able to run latest configuration files + latest add-in version)
        private const int REQUIRED_WEB_APP_VERSION = 41;  // Indicates the minimum WebApp version that this Add-in version can work with.

        private Controller controller;
        /// <summary>
        /// Created by InitUserFunctions; AddUserFunction, AddUserFunctionArgument and
        /// GenerateUserFunctions all need it.
        /// </summary>
        private UserFunctionsGenerator userFunctionsGenerator;
        // This property is initialized by the script functions, from command parameter callbacks and the script engine passed the values to the method start invocation.
        private object[] mArgs = null; // This is set to null everytime a command returns
        /// <summary>
        /// Object that the current recording description has reached; RecordObject moves it one
        /// level down, and Record returns it to the root.
        /// </summary>
        private TestObject recordedTestObject;

        /// <summary>
        /// ScriptFunctions constructor
        /// </summary>
        /// <param name="c">the controller</param>
        public ScriptFunctions(Controller c)
        {
            controller = c;
            recordedTestObject = controller.RootTestObject;
        }


        /// <summary>
        /// Call this before setting each argument
        /// </summary>
        /// <param name="argsNum">number of method arguments</param>
        public void InitArguments(int argsNum)
        {
            // A count of zero or less leaves mArgs null, and Record then passes null to the host
            // as the argument list.
            if (argsNum > 0)
            {
                mArgs = new object[argsNum];
            }
            else
            {
                mArgs = null;
            }
        }

        /// <summary>
        /// Set method argument
        /// </summary>
        /// <param name="arg">argument string representation</param>
        /// <param name="type">argument type: "Integer", "String", "Boolean", otherwise will be interpreted as a string</param>
        /// <param name="argNum">argument number</param>
        public void SetArgument(string arg, string type, int argNum)
        {
            object o;
            // Integer and Boolean go through Convert, so text that is not a number, or not true or
            // false in any letter case, throws FormatException; every other type name keeps the
            // text. argNum must be below the count given to InitArguments.
            switch (type)
            {
                case "Integer":
                    o = Convert.ToInt32(arg);
                    break;
                case "Boolean":
                    o = Convert.ToBoolean(arg);
                    break;
                case "String":
                default:
                    o = arg;
                    break;
            }
            mArgs.SetValue(o, argNum);
        }
        

        /// <summary>
        /// Record the object initialization
        /// </summary>
        /// <param name="type">object type</param>
        /// <param name="name">object name</param>
        public void RecordObjectInit(string type, string name)
        {
            Log("Recording object " + type + "(" + name + ")");
            // Starts a child description under the current recorded object; it is followed by
            // RecordObjectProperty calls and then RecordObject.
            recordedTestObject.InitFindChild(type, name);
        }


        /// <summary>
        /// Received an object property to the currently recorded object
        /// </summary>
        /// <param name="name">property name</param>
        /// <param name="value">property value</param>
        public void RecordObjectProperty(string name, string value)
        {
            Log("Recording object property " + name + " = " + value);
            recordedTestObject.FindChildProperty(name, value, true); // default value of property match = true
        }


        /// <summary>
        /// Recorded an object finalized event
        /// </summary>
        public void RecordObject()
        {
            Log("Recording object finalized");
            // FindChild returns an existing child with the same type, name and match properties,
            // or a new one, and that object becomes the parent for the next description, so nested
            // objects are recorded outer first.
            recordedTestObject = (TestObject)recordedTestObject.FindChild();
        }


        /// <summary>
        /// Invoked with each method to record
        /// </summary>
        /// <param name="method">method identifier</param>
        public void Record(String method)
        {
            Log("Recording method " + method + " (" + Utils.GetArgs(null, mArgs) + ")");
            // The host gets the object reached by the descriptions and the arguments set since the
            // last InitArguments; afterwards the next recording starts from the root with no
            // arguments.
            controller.IAut.CalledFromScript(recordedTestObject, method, mArgs);
            recordedTestObject = controller.RootTestObject;
            mArgs = null;
        }

        /// <summary>
        /// Record an arbitrary line of code
        /// </summary>
        /// <param name="line">code line</param>
        public void RecordLine(String line)
        {
            Log("Recording line " + line);
            controller.IAut.RecordLine(line);
        }

        /// <summary>
        /// Set the command result code (should be "success" if success)
        /// </summary>
        /// <param name="code">"success" if success; "fail" otherwise</param>
        public void SetResultCode(string code)
        {
            // Any code other than success marks failure; staleElement also marks the current
            // object as stale, which RunCommand uses to retry once. CurrentTestObject must be set,
            // which runCommand does before calling the page.
            bool success = (code == "success");
            controller.SetSuccess(success);
            bool stale = (code == "staleElement");
            controller.CurrentTestObject.setStaleElement(stale);
        }


        /// <summary>
        /// Set method's return value
        /// </summary>
        /// <param name="value">return value string representation</param>
        /// <param name="type">return value type: "Integer", "String", "Boolean", otherwise will be interpreted as a string</param>
        public void SetReturnValue(string value, string type)
        {
            // An empty type name yields null; Boolean and Integer use Convert and throw
            // FormatException on text they cannot parse; any other type keeps the string.
            switch (type)
            {
                case "Boolean":
                    controller.ReturnValue = Convert.ToBoolean(value);
                    break;
                case "Integer":
                    controller.ReturnValue = Convert.ToInt32(value);
                    break;
                case "":
                    controller.ReturnValue = null;
                    break;
                case "String":
                default:
                    controller.ReturnValue = value;
                    break;
            }
        }

        public void SetErrorMessage(string message)
        {
            controller.SetErrorMessage(message);
        }

        /// <summary>
        /// Store the last image url
        /// </summary>
        /// <param name="imageUrl">image url</param>
        public void SetImage(string imageUrl)
        {
            controller.LastImageUrl = imageUrl;
        }
        
        /// <summary>
        /// Initializes generation of user functions source code
        /// </summary>
        public void InitUserFunctions()
        {
            // Each call starts a new generator and drops the functions added before it.
            userFunctionsGenerator = new UserFunctionsGenerator();
        }
        
        public void SetImageRect(int top, int bottom, int left, int right)
        {
            controller.SetLastImageRect(top, bottom, left, right);
        }

        public void AddUserFunction(string name, int argsNumber)
        {
            userFunctionsGenerator.NewMethod(name, argsNumber);
        }
        public void AddUserFunctionArgument(string name, string type)
        {
            userFunctionsGenerator.AddArgument(name, type);
        }
        
        /// <summary>
        /// Generates Java code for user functions
        /// </summary>
        public void GenerateUserFunctions()
        {
            userFunctionsGenerator.Generate(controller.Logger);
            // After Generate, the generator's Type becomes the type GetWrapper instantiates for
            // UserFunctions objects.
            controller.userFunctionsType = userFunctionsGenerator.Type;
        }

        /// <summary>
        /// Call when an asynchronous call (e.g., IsExist) is completed
        /// </summary>
        public void AsyncCallEnded()
        {
            // Ends the wait loop in Controller.runCommand; the page must call this for every
            // command, or runCommand keeps looping.
            controller.IsAsyncCallRunning = false;
        }

        /// <summary>
        /// Check that the web app and the add-in are a compatible version combination
        /// </summary>
        /// <param name="webAppVersion">web app version</param>
        /// <param name="requiredAddinVersion">required add-in version</param>
        /// <returns>true if compatible</returns>
        public bool CheckVersionCompatibility(int webAppVersion, int requiredAddinVersion)
        {
            Log("CheckVersionCompatibility: webAppVersion=" + webAppVersion + ", requiredAddinVersion=" + requiredAddinVersion);
            Log("Addin version: " + COMPATIBILITY_VERSION + ", required webApp version: " + REQUIRED_WEB_APP_VERSION);
            // The document exists by the time page script calls this method, so the script error
            // handler can be attached here.
            controller.SetHtmlErrorHandler();
            // Both sides must accept: with webAppVersion 45 and requiredAddinVersion 50, 45 >= 41
            // and 58 >= 50 give true; a requiredAddinVersion of 60 gives false.
            return (webAppVersion >= REQUIRED_WEB_APP_VERSION && COMPATIBILITY_VERSION >= requiredAddinVersion);
        }
        
        /// <summary>
        /// Sets last function path variable
        /// </summary>
        /// <param name="functionPath">function path</param>
        public void SetFunctionPath(String functionPath)
        {
            controller.LastFunctionPath = functionPath;            
        }

        /// <summary>
        /// checks if during a recording session
        /// </summary>
        public bool IsRecording()
        {
            return controller.IAut.IsRecording();
        }

        /// <summary>
        /// Executed when the platform actions can start
        /// </summary>
        public void ReadyToRun() 
        {
            // Opens the gate checked at the start of Controller.runCommand.
            controller.ReadyToRun = true;
        }

        /// <summary>
        /// Execution timers
        /// </summary>
        /// <param name="elapsed">elapsed</param>
        /// <param name="system">system</param>
        /// <param name="device">device</param>
        /// <param name="ux">ux</param>
        public void SetTimers(long elapsed, long system, long device, long ux)
        {
            controller.SetTimers(elapsed, system, device, ux);
        }

        /// <summary>
        /// Returns home page url
        /// </summary>
        /// <returns>home page url</returns>
        public string GetHomePageUrl()
        {
            return controller.GetHomePageUrl();
        }

        /// <summary>
        /// Logs messages to add-in main log
        /// </summary>
        /// <param name="message">message</param>
        public void Log(string message)
        {
            controller.Logger.Log(message);
        }

        /// <summary>
        /// Sets last report details
        /// </summary>
        /// <param name="details">report details</param>
        public void SetReportDetails(string details)
        {
            controller.LastReportDetails = details;
        }

        /// <summary>
        /// Sets web element info (connection id and tab)
        /// </summary>
        /// <param name="connection">connection id</param>
        /// <param name="tab">tab</param>
        public void SetWebElementInfo(string connection, string tab)
        {
            // CurrentTestObject must be a WebElementTestObject, or the cast throws
            // InvalidCastException; its scope list is replaced with an empty one, so the AddScope
            // calls that follow rebuild it.
            WebElementTestObject elem = (WebElementTestObject)controller.CurrentTestObject;
            elem.connection = connection;
            elem.tab = tab;
            elem.scopes = new LinkedList<string>();
        }

        /// <summary>
        /// Adds Web Element scope
        /// </summary>
        /// <param name="scope">scope</param>
        /// <param name="index">scope index</param>
        public void AddScope(string scope, int index)
        {
            WebElementTestObject elem = (WebElementTestObject)controller.CurrentTestObject;
            // Appends in call order; the scopes are later copied into scope properties in that
            // same order.
            elem.scopes.AddLast(scope);
        }

        public int GetHttpRequestMaxRetries()
        {
            return controller.HttpRequestMaxRetries;
        }

    }

    ///////////////////////////////////////////////////////////////////////////
    // TestObject
    ///////////////////////////////////////////////////////////////////////////
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class TestObject
    {
        /// <summary>
        /// This type name makes CreateChild build a WebElementTestObject, and getParentForRun skips
        /// over objects of this type.
        /// </summary>
        public const string M_WEB_ELEMENT_OBJECT_TYPE = "WebElement";

        public Controller Controller;
        public TestObject Parent = null;
        public string Name;
        public List<Property> Properties = new List<Property>();
        public List<TestObject> Children = new List<TestObject>();
        /// <summary>
        /// Holds the type, name and properties of the child being described; set by InitFindChild
        /// and read by FindChild, CreateChild and findChildren.
        /// </summary>
        public TestObjectFinder childFinder = null;
        private string type;
        private List<Property> childMatchProperties = new List<Property>(); // the finder's properties that find an existing child

        public TestObject(string type, string name, Controller controller)
        {
            this.type = type;
            Name = name;
            Controller = controller;
        }

        public string GetObjectType()
        {
            return type;
        }

        /// <summary>
        /// Starts the description of a child
        /// </summary>
        /// <param name="type">child type</param>
        /// <param name="name">child name</param>
        public void InitFindChild(string type, string name)
        {
            // Replaces any earlier unfinished description, including its match properties.
            childFinder = new TestObjectFinder(type, name, Controller);
            childMatchProperties = new List<Property>();
        }

        /// <summary>
        /// Adds a property to the description of a child
        /// </summary>
        /// <param name="name">property name</param>
        /// <param name="value">property value</param>
        /// <param name="match">the property takes part in finding an existing child</param>
        public void FindChildProperty(string name, string value, bool match)
        {
            // Every property goes into the new child's properties; only those with match set also
            // decide whether an existing child is reused.
            childFinder.AddProperty(name, value);
            if (match)
            {
                childMatchProperties.Add(new Property(name, value));
            }
        }

        /// <summary>
        /// Returns the existing child that matches the description, else a new one
        /// </summary>
        public object FindChild()
        {
            // A child matches when its type and name are equal and each match property has an
            // entry with the same name and value among the child's properties. Extra child
            // properties do not matter, and with no match properties, type and name alone decide.
            // The first match in insertion order wins.
            foreach (TestObject child in Children)
            {
                if (child.type == childFinder.Type && child.Name == childFinder.Name
                    && childMatchProperties.TrueForAll(p => child.Properties.Exists(c => c.Name == p.Name && c.Value == p.Value)))
                {
                    return child;
                }
            }
            return CreateChild();
        }

        public TestObject CreateChild()
        {
            TestObject child;
            if (childFinder.Type == M_WEB_ELEMENT_OBJECT_TYPE)
            {
                child = new WebElementTestObject(childFinder.Type, childFinder.Name, Controller);
            }
            else
            {
                child = new TestObject(childFinder.Type, childFinder.Name, Controller);
            }
            child.Parent = this;
            // The child gets a copy of the finder's list, so later additions to the finder do not
            // reach it.
            child.Properties = new List<Property>(childFinder.Properties);
            Children.Add(child);
            return child;
        }

        public void ClearChildren()
        {
            Children.Clear();
        }

        protected void RemoveProperty(List<Property> properties, string name)
        {
            properties.RemoveAll(p => p.Name == name);
        }

        /// <summary>
        /// The objects of a command, from the top of the tree down to this test object
        /// </summary>
        /// <param name="preparedProperties">this test object's prepared properties, or null</param>
        internal List<Dictionary<string, object>> GetObjectsForRun(IEnumerator<Property> preparedProperties)
        {
            List<Dictionary<string, object>> objects = new List<Dictionary<string, object>>();
            // Walks up through getParentForRun and stops at an object with no Parent, so the root
            // is never included; Insert(0) puts the topmost object first. For Root > Browser >
            // WebElement A > WebElement B, B's walk skips A and yields [Browser, B].
            for (TestObject testObject = this; testObject != null && testObject.Parent != null; testObject = testObject.getParentForRun())
            {
                // Only this object may use the prepared properties; ancestors supply their own
                // command properties, which for a web element depend on its findRootCommand state.
                IEnumerator<Property> properties = (testObject == this && preparedProperties != null) ? preparedProperties : testObject.getPropertiesForCommand();
                List<Property> list = new List<Property>();
                while (properties.MoveNext())
                {
                    list.Add(properties.Current);
                }
                Dictionary<string, object> obj = new Dictionary<string, object>();
                obj["type"] = testObject.type;
                obj["name"] = testObject.Name;
                obj["properties"] = list;
                objects.Insert(0, obj);
            }
            return objects;
        }

        public virtual IEnumerator<Property> prepareForCommand(object[] vars)
        {
            // A null result is passed on by runCommand, and a child web element takes it to mean
            // that its parent contributes no root.
            return null; // nothing to prepare
        }

        protected virtual IEnumerator<Property> getPropertiesForCommand()
        {
            return Properties.GetEnumerator();
        }

        public virtual void findChildren()
        {
        }

        public virtual TestObject getParentForRun()
        {
            return Parent;
        }

        /// <summary>
        /// The base class has no locating step, so it always counts as found, never uses a cache
        /// and is never stale; its setStaleElement and setForceNoCache do nothing, which also ends
        /// setForceNoCache's walk up a chain of web elements.
        /// </summary>
        public virtual bool ValidateFound()
        {
            return true;
        }

        public virtual bool isCachedUsed()
        {
            return false;
        }

        public virtual bool isStaleElement()
        {
            return false;
        }

        public virtual void setStaleElement(bool isStale)
        {
        }

        public virtual void setForceNoCache()
        {
        }
    }

    ///////////////////////////////////////////////////////////////////////////
    // WebElementTestObject
    ///////////////////////////////////////////////////////////////////////////
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class WebElementTestObject : TestObject // can be used to represent also a popup within a web page
    {
        private const string DEFAULT_CHILDREN_IDENTIFIER = ".//*";
        private const string DEFAULT_CHILDREN_BY = "xpath";
        /// <summary>
        /// Command sent through RunCommand to ask the page to locate elements; its answer is a JSON
        /// list of objects with value and by entries.
        /// </summary>
        private const string FIND_COMMAND = "Find";
        private const string IDENTIFIER_PROPERTY = "identifier";
        private const string BY_PROPERTY = "by";
        private const string SCOPE_PROPERTY = "scope";
        private const string CONNECTION_PROPERTY = "connection";
        private const string TAB_PROPERTY = "tab";
        private const string ROOT_PROPERTY = "root";
        private const string ROOT_BY_PROPERTY = "root_by";
        /// <summary>
        /// These two values are always the first two arguments of every Find command.
        /// </summary>
        private const string USE_CACHE_PARAM_AND_VALUE = "usecache=use";
        private const string FORMAT_DETAILED_PARAM_AND_VALUE = "format=json";
        /// <summary>
        /// Prefixes that mark command arguments as timeouts; find passes such arguments on to Find.
        /// </summary>
        private const string TIMEOUT_PARAM = "timeout=";
        private const string PAGE_TIMEOUT_PARAM = "pageTimeout=";

        /// <summary>
        /// identifier and by hold the locator the page returned for this element; a by of cacheId
        /// marks it as cached.
        /// </summary>
        public string identifier = null;
        public string by = null;
        /// <summary>
        /// Locator of the enclosing element, taken from the parent's prepared properties or, after
        /// a root Find, from this element's own result.
        /// </summary>
        public string rootIdentifier = null;
        public string rootBy = null;
        /// <summary>
        /// Locator of the child being located; while it is set, it overrides identifier and by in
        /// the generated properties.
        /// </summary>
        public string childIdentifier = null;
        public String childBy = null;
        /// <summary>
        /// Snapshot of Properties taken at the first prepareForCommand and restored when a forced
        /// run drops the cached locator.
        /// </summary>
        private List<Property> origProperties = null;
        public string connection = null;
        public string tab = null;
        public LinkedList<string> scopes = new LinkedList<string>();
        /// <summary>
        /// True sends the recorded Properties in this element's Find command; false sends generated
        /// properties with root, scope, connection and tab.
        /// </summary>
        private bool findRootCommand = true;
        /// <summary>
        /// Set when a Find returns nothing or the parent supplies no root; ValidateFound reports
        /// the element as not found while it is set.
        /// </summary>
        private bool foundNoChildren = false;
        /// <summary>
        /// True when the last prepare reused the cached locator without a Find; a child checks it
        /// to decide whether to retry.
        /// </summary>
        private bool cachedUsed = false;
        public bool staleElement = false;
        /// <summary>
        /// One-shot request to skip the cache on the next prepareForCommand, which clears it.
        /// </summary>
        private bool forceNoCache = false;
        
        
        public WebElementTestObject(string type, string name, Controller controller) : base(type, name, controller)
        {

        }

        /// <summary>
        /// Returns the properties that a command on this element should send, running Find when
        /// needed. A cached locator is reused unless a forced run was requested. Otherwise the
        /// parent is prepared first, so its root, tab, connection and scopes carry over, and then
        /// this element is located.
        /// </summary>
        public override IEnumerator<Property> prepareForCommand(object[] vars)
        {
            Controller.Log("invoke prepareForCommand. identifier: " + identifier + " by: " + by);
            if (origProperties == null)
            {
                origProperties = new List<Property>(Properties);
            }
            if (!forceNoCache && isCached())
            {
                Controller.Log("testObject is cached. won't invoke prepareForCommand");
                cachedUsed = true;
                return generatePropertiesForCommand();
            }
            
            // A forced run on a cached element drops the cached locator and goes back to the
            // recorded properties.
            if (forceNoCache && isCached())
            {
                // remove cacheId properties
                identifier = null;
                by = null;
                this.Properties = new List<Property>(origProperties);
            }
            forceNoCache = false;

            // Clears the results of earlier locating, so a failed Find cannot leave old locators
            // in place.
            cachedUsed = false;
            foundNoChildren = false;
            rootIdentifier = null;
            rootBy = null;
            childIdentifier = null;
            childBy = null;
            findRootCommand = true;

            // Recurses up the parent chain: a parent web element prepares itself first, while
            // other parent types return null and leave findRootCommand true.
            IEnumerator<Property> parentProps = Parent.prepareForCommand(vars);
            if (parentProps != null)
            {
                parentProps.Reset();
                while (parentProps.MoveNext())
                {
                    if (parentProps.Current.Name == ROOT_PROPERTY)
                    {
                        rootIdentifier = parentProps.Current.Value;
                    }
                    else if (parentProps.Current.Name == ROOT_BY_PROPERTY)
                    {
                        rootBy = parentProps.Current.Value.ToString();
                    }
                    else if(parentProps.Current.Name == TAB_PROPERTY)
                    {
                        tab = parentProps.Current.Value;
                    }
                    else if (parentProps.Current.Name == CONNECTION_PROPERTY)
                    {
                        connection = parentProps.Current.Value;
                    }
                    else if (parentProps.Current.Name == SCOPE_PROPERTY)
                    {
                        // Scopes accumulate here; this method never clears them, and only
                        // SetWebElementInfo replaces the list.
                        scopes.AddLast(parentProps.Current.Value);
                    }
                }
                findRootCommand = false;
                // A parent that returned properties but no root property was itself not found, so
                // this element is reported as not found without running a Find.
                if (rootIdentifier == null) // no root found in parent
                {
                    Controller.Log("Parent is null");
                    foundNoChildren = true;
                    return null;
                }
            }

            // If Find fails, the page reported a stale element and the parent's locator came from
            // its cache, the whole chain is forced to skip caches and this method runs once more.
            // The retry cannot repeat, because setForceNoCache clears staleElement and the forced
            // parent no longer counts as cache-used.
            if (!find(vars, true) && staleElement && Parent.isCachedUsed())
            {
                Controller.Log("failed due to parent caching. Will retry to find the element");
                setForceNoCache();
                return prepareForCommand(vars);
            }
            return generatePropertiesForCommand();
        }

        /// <summary>
        /// Locates this element again without the cache, then replaces Children with one web
        /// element child per match of the child locator. The locator is the first property of the
        /// current child description, with its name used as by and its value as identifier; with no
        /// properties, every descendant is matched by XPath. InitFindChild must have been called
        /// first, since childFinder is read here.
        /// </summary>
        public override void findChildren()
        {
            object[] vars = new object[] { };
            setForceNoCache();
            prepareForCommand(vars);
           
            if (foundNoChildren)
            {
                Controller.Log("cannot invoke findChildren. Parent is null");
                return;
            }
            // false makes the following Find send the generated properties, whose identifier and
            // by are the child locator set next.
            findRootCommand = false;

            if (childFinder.Properties.Count > 0)
            {
                IEnumerator<Property> childProps = childFinder.Properties.GetEnumerator();
                childProps.Reset();
                childProps.MoveNext();
                Property childProperty = childProps.Current;

                childBy = childProperty.Name;
                childIdentifier = childProperty.Value;
            }
            else
            {
                childIdentifier = DEFAULT_CHILDREN_IDENTIFIER;
                childBy = DEFAULT_CHILDREN_BY;
            }
            // Old children are dropped before find adds the new ones.
            ClearChildren();
            find(vars, false);
        }
        
        /// <summary>
        /// Builds the Find arguments, sends Find for this element and reads the JSON answer. With
        /// findRoot true, the first entry becomes this element's own locator and root; otherwise,
        /// each entry becomes a new child.
        /// </summary>
        private bool find(object[] vars, bool findRoot)
        {
            int argsNum = 2;
            object timeout = null;   
            object pageTimeout = null;

            // Only timeout= and pageTimeout= arguments are kept. For Exist, a first argument
            // without '=' is a plain timeout used for both: ["5"] gives timeout=5 and
            // pageTimeout=5, with four slots in all. For ["timeout=10", "x"] on another method,
            // the array has three slots.
            foreach (object arg in vars)
            {
                if (Controller.IsExistsMethod)
                {                   
                    if(argsNum == 2 && !arg.ToString().Contains("="))//function support exists with third parameter as a timeout 
                    {
                        timeout = TIMEOUT_PARAM + arg.ToString();
                        pageTimeout = PAGE_TIMEOUT_PARAM + arg.ToString();
                        argsNum += 2;
                        break;
                    }

                }
                if (arg.ToString().StartsWith(TIMEOUT_PARAM))
                {
                    timeout = arg;
                    argsNum ++;
                }
                else if (arg.ToString().StartsWith(PAGE_TIMEOUT_PARAM))
                {
                    pageTimeout = arg;
                    argsNum++;                   
                }
            }

            // The slot count matches what the loop found: the 2 fixed entries plus one for each
            // timeout kind present.
            object[] findArgs = new object[argsNum];
            findArgs[0] = USE_CACHE_PARAM_AND_VALUE;
            findArgs[1] = FORMAT_DETAILED_PARAM_AND_VALUE;
            int argNum = 2;
            if (timeout != null)
            {
                    findArgs[argNum] = timeout;
                    argNum++;                
            }
            if (pageTimeout != null)
            {
                findArgs[argNum] = pageTimeout;
            }
            
            // Sent with prepare false, so this element is not located again, and with this element
            // as the command's object; the page's answer arrives as the return value string.
            string response = (string)Controller.RunCommand(this, FIND_COMMAND, findArgs, null, false);
            // A null or empty answer means nothing matched.
            if (string.IsNullOrEmpty(response))
            {
                Controller.Log("No child was found");
                foundNoChildren = true;
                return false;
            }

            System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Each entry is a JSON object; value and by, when present, replace the current child
            // locator, and a missing key leaves childIdentifier or childBy as it was at that
            // moment.
            List<Object> ret = ser.Deserialize<List<Object>>(response);
            foreach (var element in ret)
            {
                Dictionary<string, Object> props = (Dictionary<string, Object>)element;
                if(props.ContainsKey("value"))
                {
                    childIdentifier = props["value"].ToString();
                }
                if(props.ContainsKey(BY_PROPERTY))
                {
                    childBy = props[BY_PROPERTY].ToString();
                }
                // After a root Find, the child fields still hold the found locator;
                // generatePropertiesForCommand prefers them over identifier and by, which hold the
                // same values here.
                if (findRoot)
                {
                    identifier = childIdentifier;
                    rootIdentifier = childIdentifier;
                    by = childBy;
                    rootBy = childBy;
                    break;
                }
                else
                {
                    // Each entry becomes a child, and the child locator is then cleared so the
                    // next entry starts empty.
                    InitAndCreateChild();
                    childIdentifier = null;
                    childBy = null;
                }
            }
            return true;          
        }

        /// <summary>
        /// Describes a web element child named by the found identifier, carrying this element's
        /// scopes, connection and tab plus identifier and by properties, and always adds a new
        /// child without checking for an existing match.
        /// </summary>
        private void InitAndCreateChild()
        {
            InitFindChild(M_WEB_ELEMENT_OBJECT_TYPE, childIdentifier);
            if (scopes != null)
            {
                foreach (String scope in scopes)
                {
                    childFinder.AddProperty(SCOPE_PROPERTY, scope);
                }
            }
            if (connection != null)
            {
                childFinder.AddProperty(CONNECTION_PROPERTY, connection);
            }
            if (tab != null)
            {
                childFinder.AddProperty(TAB_PROPERTY, tab);
            }
            childFinder.AddProperty(IDENTIFIER_PROPERTY, childIdentifier);
            childFinder.AddProperty(BY_PROPERTY, childBy);

            CreateChild();
        }

        /// <summary>
        /// Climbs past web element ancestors and returns the first ancestor of another type, or
        /// null. Each step calls that ancestor's own getParentForRun, so a run of nested web
        /// elements is skipped in one walk.
        /// </summary>
        public override TestObject getParentForRun()
        {
            TestObject parent = Parent;
            while (parent != null)
            {
                String parentTypeStr = parent.GetObjectType();
                if (M_WEB_ELEMENT_OBJECT_TYPE.Equals(parentTypeStr))
                {
                    parent = parent.getParentForRun();
                }
                else
                {
                    return parent;
                }
            }
            return null;
        }

        public override bool ValidateFound()
        {
            return !foundNoChildren;
        }

        /// <summary>
        /// The page marks a cached locator by returning by = cacheId; only that value counts.
        /// </summary>
        private bool isCached()
        {
            return "cacheId".Equals(by);
        }

        public override bool isCachedUsed()
        {
            return cachedUsed;
        }

        public override bool isStaleElement()
        {
            return staleElement;
        }

        public override void setStaleElement(bool isStale)
        {
            staleElement = isStale;
        }
        /// <summary>
        /// Marks this element and, through Parent, every web element above it up to the first
        /// object of another type, whose base method does nothing; each marked element's stale flag
        /// is cleared. Parent must not be null.
        /// </summary>
        public override void setForceNoCache()
        {
            forceNoCache = true;
            staleElement = false;
            Parent.setForceNoCache();
        }

        protected override IEnumerator<Property> getPropertiesForCommand()
        {
            // During a root Find this sends the recorded properties; once the element is located,
            // or when the parent gives a root, it sends generated ones.
            if (findRootCommand)
            {
                return base.getPropertiesForCommand();
            }
            else
                return generatePropertiesForCommand();
        }

        /// <summary>
        /// Starts from Properties and replaces scope, connection and tab with the current fields.
        /// It then sets identifier and by, preferring the child locator over this element's own.
        /// root and root_by are appended when known. Example: Properties holding identifier #a,
        /// with childIdentifier null and identifier x, gives one identifier entry, x.
        /// </summary>
        private IEnumerator<Property> generatePropertiesForCommand()
        {
            Controller.Log("invoke generatePropertiesForCommand. identifier: " + identifier + " by: " + by);
            List<Property> properties = new List<Property>();
            properties.AddRange(Properties);
            addCommonProperties(properties);
            if (childIdentifier != null)
            {
                RemoveProperty(properties, IDENTIFIER_PROPERTY);
                AddProperty(properties, IDENTIFIER_PROPERTY, childIdentifier);
            }
            else if (identifier != null)
            {
                RemoveProperty(properties, IDENTIFIER_PROPERTY);
                AddProperty(properties, IDENTIFIER_PROPERTY, identifier);
            }
            if (childBy != null)
            {
                RemoveProperty(properties, BY_PROPERTY);
                AddProperty(properties, BY_PROPERTY, childBy);
            }
            else if (by != null)
            {
                RemoveProperty(properties, BY_PROPERTY);
                AddProperty(properties, BY_PROPERTY, by);
            }



            if (rootIdentifier != null)
            {
                AddProperty(properties, ROOT_PROPERTY, rootIdentifier);
            }
            if (rootBy != null)
            {
                AddProperty(properties, ROOT_BY_PROPERTY, rootBy);
            }
            return properties.GetEnumerator();
        }

        private void addCommonProperties(List<Property> properties)
        {
            // Removing first means the fields replace any copied values; scopes come out in list
            // order.
            RemoveProperty(properties, SCOPE_PROPERTY);
            RemoveProperty(properties, CONNECTION_PROPERTY);
            RemoveProperty(properties, TAB_PROPERTY);
            if (scopes != null)
            {
                foreach (String scope in scopes)
                {
                    AddProperty(properties, SCOPE_PROPERTY, scope);
                }
            }
            if (connection != null)
            {
                AddProperty(properties, CONNECTION_PROPERTY, connection);
            }
            if (tab != null)
            {
                AddProperty(properties, TAB_PROPERTY, tab);
            }
        }

        private void AddProperty(List<Property> properties, string name, string value)
        {
            properties.Add(new Property(name, value));
        }
    }
}
