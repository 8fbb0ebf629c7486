using System.Linq;
using Xunit;

namespace WebControlLib.Tests
{
    public class CommandTests
    {
        [Fact]
        public void ApplicationsRunOnTheDeviceAndAnswerTheirOutcome()
        {
            Host host = new Host();
            Controller controller = host.Controller;
            foreach (object[] step in new[] {
                new object[] { "Install", "calc.apk", "instrument" }, new object[] { "Install", "notes.apk" },
                new object[] { "Start", "calc" }, new object[] { "StartActivity", "notes", ".Edit" }, new object[] { "SyncActivity" },
                new object[] { "RunInBackground" }, new object[] { "OpenNotifications" }, new object[] { "Close", "calc" },
                new object[] { "Clean", "notes" }, new object[] { "Uninstall", "calc" }, new object[] { "Cleanup" } })
            {
                // The page answers no value here, so SetReturnValue gets an empty type name and
                // the step returns null. The image URL is the home page folder plus
                // /screenshots/Galaxy/ and the step number.
                Assert.Null(host.Run("Applications", (string)step[0], step.Skip(1).ToArray()));
                Assert.Equal(0u, controller.LastStatus);
                Assert.NotNull(controller.LastReportDetails);
                Assert.StartsWith("https://localhost/screenshots/Galaxy/", controller.LastImageUrl);
            }
            // Traced: after Close calc and Uninstall calc, only notes is still installed, so
            // Cleanup reports 1 app. It clears the running set before the "; running: " suffix is
            // appended, so the suffix lists nothing.
            Assert.Equal("Removed 1 apps: notes; running: ", controller.LastReportDetails);
        }

        [Fact]
        public void FailingCommandFailsTheStepWithItsMessage()
        {
            Host host = new Host();
            host.Run("Applications", "Install", "calc.apk");
            // maps was never installed, so the page's Require throws and runCommand reports fail,
            // with the method name put before the message.
            host.Run("Applications", "Start", "maps");
            Assert.Equal(1u, host.Controller.LastStatus);
            Assert.Equal("Start failed: maps is not installed", host.Controller.LastErrorMessage);
            // A successful step after a failed one must reset both the status and the error
            // message that the failure left.
            host.Run("Applications", "Start", "calc");
            Assert.Equal(0u, host.Controller.LastStatus);
            Assert.Null(host.Controller.LastErrorMessage);
        }

        [Fact]
        public void BrowserGotoLoadsThePageThatLaterStepsWorkOn()
        {
            Host host = new Host();
            host.Run("WebBrowser", "Open");
            // Open loads an empty html body, so the text check is false here. It is true once Goto
            // has loaded the page Host wrote, whose normalized text contains pelmeni.
            Assert.Equal(false, host.Run("Checkpoints", "TextCheckpoint", "pelmeni"));
            host.Run("WebBrowser", "Goto", "page.xhtml");
            Assert.Equal("Browser at page.xhtml", host.Controller.LastReportDetails);
            Assert.Equal(true, host.Run("Checkpoints", "TextCheckpoint", "pelmeni"));
        }

        [Fact]
        public void CheckpointPassesOnlyWhenTheCommandSucceedsAndAnswersTrue()
        {
            Host host = new Host();
            // No WebBrowser step has run yet on this new host, so the page has no document and the
            // checkpoint fails before it checks anything.
            host.Run("Checkpoints", "TextCheckpoint", "pelmeni");
            Assert.Equal(1u, host.Controller.LastStatus);
            Assert.Equal("TextCheckpoint failed: no page is open", host.Controller.LastErrorMessage);
            host.Run("WebBrowser", "Goto", "page.xhtml");
            Assert.Equal(true, host.Run("Checkpoints", "ImageCheckpoint", "logo.png"));
            Assert.Equal(0u, host.Controller.LastStatus);
            // The page answers success with the value false here; the expected status of 1 shows
            // that the controller fails a checkpoint whose answer is false.
            Assert.Equal(false, host.Run("Checkpoints", "TextCheckpoint", "Khinkali"));
            Assert.Equal(1u, host.Controller.LastStatus);
        }
    }
}
