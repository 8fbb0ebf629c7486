using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PelmeZaAUTInterop;
using PelmeZaWebApp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebControlLib.Tests
{
    /// <summary>
    /// The host's part in the tests: creates the controller with the stand-in page and runs steps
    /// </summary>
    public class Host : IAut
    {
        /// <summary>
        /// The tests rely on this content: the img logo.png, "pelmeni" in the text and exactly two
        /// li in the menu. It must stay well-formed XML for XmlDocument.
        /// </summary>
        public const string PAGE = "<html><body><img src='logo.png'/><h1>Fresh pelmeni</h1>"
            + "<ul id='menu'><li>Siberian <b>pelmeni</b></li><li>Vareniki</li></ul><p>Sold out</p></body></html>";
        /// <summary>
        /// Every host rewrites this shared folder and the tests write the user settings file, which
        /// is why the assembly disables test parallelization.
        /// </summary>
        public static readonly string PageDir = Path.Combine(Path.GetTempPath(), "WebControlLib.Tests");

        public Controller Controller;
        public QuickTestPage Page;
        public TestObject Device;
        public bool Recording = false;
        public List<object[]> Recorded = new List<object[]>(); // test object, method, args; or a line

        public Host(bool load = true)
        {
            Directory.CreateDirectory(PageDir);
            File.WriteAllText(Path.Combine(PageDir, "page.xhtml"), PAGE);
            Controller = new Controller(this);
            Page = new QuickTestPage(Controller, PageDir);
            // This is set before Load, which answers through this controller.
            Controller.WebApp = Page;
            if (load)
            {
                Assert.True(Page.Load());
            }
            // Every step hangs under this Device. Its name, Galaxy, shows up in screenshot URLs
            // and element connections.
            Device = Get(Controller.RootTestObject, "Device", "Galaxy");
        }

        /// <summary>
        /// The child of a test object, described as UFT describes it
        /// </summary>
        public TestObject Get(TestObject parent, string type, string name, params string[] properties)
        {
            parent.InitFindChild(type, name);
            // Properties come as name/value pairs, so an odd count throws
            // IndexOutOfRangeException.
            for (int i = 0; i < properties.Length; i += 2)
            {
                parent.FindChildProperty(properties[i], properties[i + 1], true);
            }
            return (TestObject)parent.FindChild();
        }

        /// <summary>
        /// A step, called late-bound on the test object's wrapper as COM calls it
        /// </summary>
        public object Run(TestObject testObject, string method, params object[] args)
        {
            IReflect wrapper = Controller.GetWrapper(testObject);
            return wrapper.InvokeMember(method, BindingFlags.InvokeMethod, null, wrapper, args, null, null, null);
        }

        public object Run(string type, string method, params object[] args)
        {
            // The type doubles as the object's name, which the log shows as
            // "Applications(Applications)".
            return Run(Get(Device, type, type), method, args);
        }

        public void CalledFromScript(object testObject, string method, object[] args)
        {
            Recorded.Add(new object[] { testObject, method, args });
        }

        public void RecordLine(string line)
        {
            Recorded.Add(new object[] { line });
        }

        public bool IsRecording()
        {
            return Recording;
        }
    }

    /// <summary>
    /// Keeps the user's settings file as it was before the test
    /// </summary>
    public class UserSettingsKept : System.IDisposable
    {
        private static readonly string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "/PelmeZa/UFT/Settings.xml";
        /// <summary>
        /// Read when the object is constructed, that is, before the test writes the file.
        /// </summary>
        private readonly byte[] saved = File.Exists(path) ? File.ReadAllBytes(path) : null;

        public void Dispose()
        {
            if (saved != null)
            {
                File.WriteAllBytes(path, saved);
            }
            else
            {
                // The user had no file before the test, so the one the test wrote is removed.
                // File.Delete does not throw when the file is missing.
                File.Delete(path);
            }
        }
    }
}
