/*
 * Loads and saves the add-in's XML settings, routes late-bound COM calls on test objects to a
 * controller, builds method descriptions that are compiled into a user-functions type, and
 * provides logging and small text helpers. SettingsManager reads an application file and a
 * per-user file, and each user section overrides the matching application section as a whole. Save
 * writes only the user side. The DispatchWrapper subclasses expose empty methods whose signatures
 * describe the callable names, and every call reaches InvokeMember, which runs the command through
 * the controller and records a pass or fail status there. UserFunctionsGenerator collects methods
 * one argument at a time, then logs and compiles the generated source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace WebControlLib
{
    /// <summary>
    /// Two-layer settings in which the per-user layer wins section by section over the application
    /// layer. For example, if the user file holds only a Log section, Log comes from it while Cloud
    /// and General come from the application file.
    /// </summary>
    public class SettingsManager
    {
        Settings appSettings;
        Settings userSettings;

        /// <summary>
        /// Both files are read at construction. A missing or unreadable file yields an empty
        /// Settings, so neither layer is null afterwards.
        /// </summary>
        public SettingsManager(string appSettingsPath)
        {
            this.appSettings = load(appSettingsPath);
            this.userSettings = load(getUserFilePath());
        }

        private string getUserDirPath()
        {
            // This is the current user's local application data folder, and the settings live in a
            // fixed subfolder below it.
            string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return localApplicationData + "/PelmeZa/UFT";
        }

        private string getUserFilePath()
        {
            return getUserDirPath() + "/Settings.xml";
        }

        /// <summary>
        /// Returns the deserialized settings, or a fresh Settings with every section null when the
        /// file is absent or fails to parse. A parse failure is shown in a message box instead of
        /// being thrown.
        /// </summary>
        private Settings load(string filePath)
        {
            Settings result = null;
            if (File.Exists(filePath))
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                    StreamReader reader = File.OpenText(filePath);
                    result = (Settings)serializer.Deserialize(reader);
                    reader.Close();
                }
                catch (Exception e)
                {
                    MessageBox.Show("Failed to load settings file " + filePath + ": " + e.Message);
                }
            }
            if (result == null)
            {
                result = new Settings();
            }
            return result;
        }

        /// <summary>
        /// Writes only the user layer, so application values reach the user file only for sections
        /// assigned through the setters. Returns false after showing a message box when the folder
        /// or file cannot be written.
        /// </summary>
        public bool Save()
        {
            string filePath = getUserFilePath();
            try
            {
                // The user folder may not exist on the first save, and creating it first keeps
                // CreateText from failing for that reason.
                Directory.CreateDirectory(getUserDirPath());
                XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                StreamWriter writer = File.CreateText(filePath);
                serializer.Serialize(writer, this.userSettings);
                writer.Flush();
                writer.Close();
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Failed to save settings file " + filePath + ": " + e.Message);
                return false;
            }
        }

        public Settings.CloudSettings Cloud
        {
            get
            {
                // A whole section is chosen rather than merged field by field, and if neither
                // layer has the section the result is null.
                return userSettings.Cloud != null ? userSettings.Cloud : appSettings.Cloud;
            }
            set
            {
                // Assigning stores the section in the user layer only, and it is persisted when
                // Save is called.
                userSettings.Cloud = value;
            }
        }

        public Settings.GeneralSettings General
        {
            get
            {
                return userSettings.General != null ? userSettings.General : appSettings.General;
            }
            set
            {
                userSettings.General = value;
            }
        }

        public Settings.LogSettings Log
        {
            get
            {
                return userSettings.Log != null ? userSettings.Log : appSettings.Log;
            }
            set
            {
                userSettings.Log = value;
            }
        }
    }

    /// <summary>
    /// Takes the late-bound calls on a test object and runs them as web app commands.
    /// The subclasses' methods only give the type information.
    /// </summary>
    [ComVisible(true)]
    public class DispatchWrapper : IReflect
    {
        /// <summary>
        /// Both fields are assigned outside the constructor and must be set before any late-bound
        /// call, since InvokeMember and GetStatus read them.
        /// </summary>
        internal Controller controller;
        internal TestObject testObject;

        public DispatchWrapper()
        {
        }

        /// <summary>
        /// The step's status for the host: 0 pass, 1 fail
        /// </summary>
        protected virtual uint GetStatus(object returnValue)
        {
            return controller.ReturnSuccess ? 0u : 1u;
        }

        /// <summary>
        /// Late-bound calls from the host land here whatever the member name. Flags, binder,
        /// target, modifiers and culture are ignored, and only the name, arguments and named
        /// parameters go to the controller. The status is computed after the command returns, from
        /// the controller's state and the result, and is left in LastStatus.
        /// </summary>
        object IReflect.InvokeMember(string name, BindingFlags invokeAttr, Binder binder, object target, object[] args, ParameterModifier[] modifiers, System.Globalization.CultureInfo culture, string[] namedParameters)
        {
            object value = controller.RunCommand(testObject, name, args, namedParameters, true);
            controller.LastStatus = GetStatus(value);
            return value;
        }

        MethodInfo IReflect.GetMethod(string name, BindingFlags bindingAttr, Binder binder, Type[] types, ParameterModifier[] modifiers)
        {
            // Type queries answer from the runtime subclass, so its public methods and their
            // parameters are what the host sees as the object's members.
            return GetType().GetMethod(name, bindingAttr, binder, types, modifiers);
        }

        MethodInfo IReflect.GetMethod(string name, BindingFlags bindingAttr)
        {
            return GetType().GetMethod(name, bindingAttr);
        }

        MethodInfo[] IReflect.GetMethods(BindingFlags bindingAttr)
        {
            return GetType().GetMethods(bindingAttr);
        }

        FieldInfo IReflect.GetField(string name, BindingFlags bindingAttr)
        {
            return GetType().GetField(name, bindingAttr);
        }

        FieldInfo[] IReflect.GetFields(BindingFlags bindingAttr)
        {
            return GetType().GetFields(bindingAttr);
        }

        PropertyInfo IReflect.GetProperty(string name, BindingFlags bindingAttr)
        {
            return GetType().GetProperty(name, bindingAttr);
        }

        PropertyInfo IReflect.GetProperty(string name, BindingFlags bindingAttr, Binder binder, Type returnType, Type[] types, ParameterModifier[] modifiers)
        {
            return GetType().GetProperty(name, bindingAttr, binder, returnType, types, modifiers);
        }

        PropertyInfo[] IReflect.GetProperties(BindingFlags bindingAttr)
        {
            return GetType().GetProperties(bindingAttr);
        }

        MemberInfo[] IReflect.GetMember(string name, BindingFlags bindingAttr)
        {
            return GetType().GetMember(name, bindingAttr);
        }

        MemberInfo[] IReflect.GetMembers(BindingFlags bindingAttr)
        {
            return GetType().GetMembers(bindingAttr);
        }

        Type IReflect.UnderlyingSystemType
        {
            get
            {
                return GetType();
            }
        }
    } //class DispatchWrapper

    /// <summary>
    /// Describes application commands for late binding; the bodies are empty because the calls are
    /// carried out by the controller.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Applications : DispatchWrapper
    {
        public Applications()
        {
        }

        public void Install(string file, [Optional] string instrument)
        {
        }

        public void Uninstall(string identifier)
        {
        }

        public void Start(string identifier)
        {
        }

        public void Close(string identifier)
        {
        }

        public void Clean(string identifier)
        {
        }

        public void Cleanup()
        {
        }

        public void StartActivity(string package, string activity)
        {
        }

        public void SyncActivity()
        {
        }

        public void OpenNotifications()
        {
        }

        public void RunInBackground()
        {
        }
    }

    /// <summary>
    /// Collects method descriptions in the order NewMethod and AddArgument are called, then
    /// compiles them into an assembly holding a type named by TypeName.
    /// </summary>
    class UserFunctionsGenerator
    {
        const string TypeName = "UserFunctions";

        List<ReplayMethodInfo> repList;
        ReplayMethodInfo currentMethod;
        /// <summary>
        /// Index of the next argument slot to fill in currentMethod.
        /// </summary>
        int iArg;
        internal Assembly assembly;

        internal Type Type
        {
            get
            {
                // Read only after Generate has set assembly; the type is found by this class's
                // namespace plus TypeName.
                return assembly.GetType(GetType().Namespace + "." + TypeName);
            }
        }

        public UserFunctionsGenerator()
        {
            repList = new List<ReplayMethodInfo>();
        }

        /// <summary>
        /// A method is stored once all of its declared arguments arrive, or at once when it has
        /// none. A method still missing arguments when NewMethod is called again is replaced and
        /// never stored.
        /// </summary>
        public void NewMethod(string methodName, int argsNumber)
        {
            currentMethod = new ReplayMethodInfo();
            currentMethod.MethodName = methodName;
            currentMethod.ArgNames = new string[argsNumber];
            currentMethod.ArgTypes = new Type[argsNumber];
            iArg = 0;
            if (argsNumber == 0)
            {
                AddCurrentMethod();
            }
        }

        /// <summary>
        /// Must be called exactly argsNumber times after NewMethod. Only "String", "Integer" and
        /// "Boolean" map to a type, and any other name leaves that slot's type null. For a method
        /// declared with 2 arguments, the second call makes iArg 2, which equals ArgsNumber, so the
        /// method is stored.
        /// </summary>
        public void AddArgument(string argName, string argTypeName)
        {
            currentMethod.ArgNames[iArg] = argName;
            Type argType = null;
            if (argTypeName == "String")
            {
                argType = typeof(string);
            }
            else if (argTypeName == "Integer")
            {
                argType = typeof(int);
            }
            else if (argTypeName == "Boolean")
            {
                argType = typeof(bool);
            }
            currentMethod.ArgTypes[iArg] = argType;
            iArg++;
            if (iArg == currentMethod.ArgsNumber)
            {
                AddCurrentMethod();
            }
        }

        void AddCurrentMethod()
        {
            repList.Add(currentMethod);
            // Null marks that no method is in progress.
            currentMethod = null;
        }

        /// <summary>
        /// Source is built from every stored method, logged in full and then compiled, and the new
        /// assembly replaces any earlier one.
        /// </summary>
        public void Generate(Logger logger)
        {
            string nameSpace = GetType().Namespace;
            ReplaySrcGen replaySrcGen = new ReplaySrcGen(repList, TypeName, GetType().Assembly, nameSpace, logger);
            String src = replaySrcGen.CreateSrc();
            logger.Log("Going to compile user functions:\n" + src);
            assembly = replaySrcGen.Compile();
        }
    } //class UserFunctionsGenerator

    public class Property
    {
        public string Name;
        public string Value;

        public Property(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }
    } //class Property

    /// <summary>
    /// Search description of a test object: a type, a name and property pairs kept in the order
    /// they were added, duplicates included.
    /// </summary>
    public class TestObjectFinder
    {
        public Controller Controller;
        public string Type;
        public string Name;
        public List<Property> Properties = new List<Property>();

        public TestObjectFinder(string type, string name, Controller controller)
        {
            this.Type = type;
            this.Name = name;
            Controller = controller;
        }

        public void AddProperty(string name, string value)
        {
            Properties.Add(new Property(name, value));
        }
    }

    /// <summary>
    /// The add-in log, a file in the temp folder
    /// </summary>
    public class Logger
    {
        public readonly string FilePath;
        private bool enabled;

        public Logger(string filePath, bool enabled)
        {
            FilePath = filePath;
            this.enabled = enabled;
        }

        /// <summary>
        /// Nothing is written while disabled. Otherwise each message becomes one line, prefixed
        /// with the local time to milliseconds and appended to the file, which is created if
        /// absent.
        /// </summary>
        public void Log(string message)
        {
            if (enabled)
            {
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
    } //class Logger

    public class Utils
    {
        /// <summary>
        /// Method arguments as text for the log
        /// </summary>
        /// <param name="names">argument names, or null</param>
        /// <param name="args">arguments, or null</param>
        public static string GetArgs(string[] names, object[] args)
        {
            if (args == null)
            {
                return "";
            }
            List<string> list = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                // Names are matched by position, and arguments beyond the names get no prefix. For
                // example, names {"a"} with args {1, "x"} gives "a=1, x".
                list.Add((names != null && i < names.Length ? names[i] + "=" : "") + args[i]);
            }
            return string.Join(", ", list);
        }
    } //class Utils

    class VersionInfo
    {
        public const string BuildVersion = "18.6.2.0422";
        public const string BuildTimestamp = "2";
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Checkpoints : DispatchWrapper
    {
        public Checkpoints()
        {
        }

        public bool ImageCheckpoint(string content)
        {
            return false;
        }

        public bool TextCheckpoint(string content)
        {
            return false;
        }

        /// <summary>
        /// Fails when the command itself failed; otherwise the checkpoint's boolean result decides,
        /// so the result must be a bool here.
        /// </summary>
        protected override uint GetStatus(object returnValue)
        {
            if (!controller.ReturnSuccess)
            {
                return 1u;
            }
            return (bool)returnValue ? 0u : 1u;
        }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class WebBrowser : DispatchWrapper
    {
        public WebBrowser()
        {
        }

        public void Open([Optional] string automation)
        {
        }

        public void Goto(string url, [Optional] string automation)
        {
        }
    }

    /// <summary>
    /// Serialized with XmlSerializer. A section left out of the file stays null, which lets
    /// SettingsManager fall back to the other layer.
    /// </summary>
    [Serializable]
    public class Settings
    {
        public class CloudSettings
        {
            /// <summary>
            /// Defaults are static fields, so XmlSerializer does not write them. The instance
            /// fields start at their type defaults.
            /// </summary>
            public static string PageDefaultValue = "quickTest.jsp";

            public string CloudName;
            public string Username;
            public string Password;
            public string SecurityToken;
            public string Page;
            public bool UseHttps;
        }

        public class LogSettings
        {
            public static bool EnabledDefaultValue = true;

            public bool Enabled;
        }

        public class GeneralSettings
        {
            public static bool KeepTempImageDefaultValue = false;
            public static int HttpRequestMaxRetriesDefaultValue = -1;

            public bool KeepTempImage;
            public int HttpRequestMaxRetries;
        }

        public CloudSettings Cloud;
        public GeneralSettings General;
        public LogSettings Log;
    }

    /// <summary>
    /// Text buffer for generated source, with a tab indentation level that callers raise and lower
    /// through the indent field.
    /// </summary>
    public class SrcBuilder
    {
        internal StringBuilder _sb;
        internal int indent = 0;

        internal SrcBuilder()
        {
            _sb = new StringBuilder();
        }

        public override string ToString()
        {
            return _sb.ToString();
        }

        internal void Append(string text)
        {
            _sb.Append(text);
        }

        /// <summary>
        /// Writes the current indentation alone, for a line that is then continued with Append.
        /// </summary>
        internal void DoIndent()
        {
            for (int i = 0; i < indent; i++)
            {
                _sb.Append('\t');
            }
        }

        /// <summary>
        /// For example, with indent 2, AppendLine("x") adds "\t\tx\n"; lines end with '\n' only.
        /// </summary>
        internal void AppendLine(string line)
        {
            for (int i = 0; i < indent; i++)
            {
                _sb.Append('\t');
            }
            _sb.Append(line);
            _sb.Append('\n');
        }
    } //class SrcBuilder

    public class ReplayMethodInfo
    {
        internal string MethodName;
        internal Type[] ArgTypes;
        internal string[] ArgNames;

        internal ReplayMethodInfo()
        {
        }

        /// <summary>
        /// Counted from ArgNames, so a method with no names array counts as having 0 arguments.
        /// </summary>
        internal int ArgsNumber
        {
            get {
                return ArgNames == null ? 0 : ArgNames.Length;
            }
        }
    } //class ReplayMethodInfo
}
