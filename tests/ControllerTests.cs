/*
 * Checks the controller's own behaviour: the web app window, refusing commands until the page
 * declares itself ready, the version check, the user settings file, typed return values and the
 * log. Most tests use Host(false), which creates the controller and page without calling
 * Page.Load, so the test decides when the page starts. The settings and log tests run inside
 * UserSettingsKept, so the user's settings file is put back afterwards.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WebControlLib.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void StartOpensWebAppWindowAndRunsCommandsOnlyOnceReady()
        {
            Host host = new Host(false);
            // Creating the controller has opened a form whose single WebBrowser exposes a
            // ScriptFunctions to the page; the test takes the most recently opened form.
            System.Windows.Forms.WebBrowser browser = Application.OpenForms.Cast<Form>().Last().Controls.OfType<System.Windows.Forms.WebBrowser>().Single();
            Assert.IsType<ScriptFunctions>(browser.ObjectForScripting);
            Assert.Equal("https://localhost/quickTest.jsp", host.Controller.GetHomePageUrl());

            // Page.Load has not run, so ReadyToRun was never called and the command fails without
            // reaching the page.
            host.Run("Applications", "Install", "calc.apk");
            Assert.Equal(1u, host.Controller.LastStatus);
            Assert.Equal("The web app is not ready to run commands", host.Controller.LastErrorMessage);

            // Load checks versions, declares the user functions and then calls ReadyToRun, after
            // which the same command succeeds.
            Assert.True(host.Page.Load());
            Assert.True(host.Controller.ReadyToRun);
            host.Run("Applications", "Install", "calc.apk");
            Assert.Equal(0u, host.Controller.LastStatus);
        }

        [Fact]
        public void VersionsAreCompatibleOnlyWhenEachSideIsNewEnough()
        {
            ScriptFunctions external = new ScriptFunctions(new Host(false).Controller);
            // These cases pin both bounds: web app version 41 is accepted and 40 is rejected, and
            // a required add-in version of 58 is met while 59 is not. QuickTestPage passes 45 and
            // 50, which lie inside these bounds.
            Assert.True(external.CheckVersionCompatibility(41, 58));
            Assert.False(external.CheckVersionCompatibility(40, 58));
            Assert.False(external.CheckVersionCompatibility(41, 59));
        }

        [Fact]
        public void UserSettingsOverrideAppSettingsPerSectionAndAreSaved()
        {
            using (new UserSettingsKept())
            {
                string appSettings = Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(Controller).Assembly.CodeBase).LocalPath), "Settings.xml");
                SettingsManager settings = new SettingsManager(appSettings);
                // The whole Cloud section is replaced by a new CloudSettings, so the fields not
                // set here are those of that new object.
                settings.Cloud = new Settings.CloudSettings { CloudName = "cloud.test", Page = "p.jsp" };
                Assert.True(settings.Save());

                // A new manager reads the saved user file over the application file. CloudName
                // comes from the saved section, and UseHttps is expected false because it was left
                // unset. General was not saved, so it keeps -1 retries from the application
                // settings.
                SettingsManager reloaded = new SettingsManager(appSettings);
                Assert.Equal("cloud.test", reloaded.Cloud.CloudName);
                Assert.False(reloaded.Cloud.UseHttps);
                Assert.Equal(-1, reloaded.General.HttpRequestMaxRetries);
            }
        }

        [Fact]
        public void SetReturnValueConvertsByType()
        {
            Controller controller = new Host(false).Controller;
            ScriptFunctions external = new ScriptFunctions(controller);
            // The type names are those that QuickTestPage's TypeName produces. Integer and Boolean
            // are parsed into int and bool, an empty type gives null whatever the text, and any
            // other name keeps the string.
            external.SetReturnValue("5", "Integer");
            Assert.Equal(5, controller.ReturnValue);
            external.SetReturnValue("true", "Boolean");
            Assert.Equal(true, controller.ReturnValue);
            external.SetReturnValue("x", "");
            Assert.Null(controller.ReturnValue);
            external.SetReturnValue("7", "Other");
            Assert.Equal("7", controller.ReturnValue);
        }

        [Fact]
        public void LogIsWrittenOnlyWhenEnabled()
        {
            using (new UserSettingsKept())
            {
                foreach (bool enabled in new[] { true, false })
                {
                    // Only the Log section is set and saved; the Host created next is expected to
                    // follow it when it writes its log.
                    SettingsManager settings = new SettingsManager("none");
                    settings.Log = new Settings.LogSettings { Enabled = enabled };
                    settings.Save();
                    Host host = new Host(false);
                    string log = host.Controller.Logger.FilePath;
                    // Only text appended after this point counts, so lines logged in the first
                    // pass, with logging on, cannot satisfy the second pass.
                    long before = File.Exists(log) ? new FileInfo(log).Length : 0;
                    host.Page.Load();
                    host.Run("Applications", "Start", "maps");
                    string added = File.Exists(log) ? File.ReadAllText(log).Substring((int)before) : "";
                    // The three lines come from Load's message with VERSION 45, from the command
                    // as it was run, and from the error message that runCommand set for the
                    // uninstalled maps.
                    Assert.Equal(enabled, added.Contains("Web app 45 loaded"));
                    Assert.Equal(enabled, added.Contains("RunCommand Applications(Applications).Start (maps)"));
                    Assert.Equal(enabled, added.Contains("Error: Start failed: maps is not installed"));
                }
            }
        }
    }
}
