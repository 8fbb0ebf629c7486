/*
 * Drives the page's user-action and comment callbacks through a Host and checks what reaches the
 * recorder. When Recording is off, nothing is recorded. When it is on, comments are recorded,
 * along with a test object chain linked through Parent up to the root and the typed argument
 * arrays. The recording tests navigate with Goto before they use the page callbacks.
 */
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace WebControlLib.Tests
{
    public class RecordingTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own Host and an
        /// empty Recorded list.
        /// </summary>
        private Host host = new Host();

        /// <summary>
        /// Each object array holds type, name, then name/value pairs. For menu, length 6 gives
        /// Range(1, 2), so indexes 2-3 and 4-5 become by=xpath and identifier=//ul. A two-element
        /// array such as device gives no properties.
        /// </summary>
        private string Act(string method, object[] args, params string[][] objects)
        {
            return host.Page.userAction(new JavaScriptSerializer().Serialize(new
            {
                objects = objects.Select(o => new { type = o[0], name = o[1], properties = Enumerable.Range(1, o.Length / 2 - 1).Select(i => new Property(o[2 * i], o[2 * i + 1])) }),
                method,
                args
            }));
        }

        private static readonly string[] device = { "Device", "Galaxy" };
        private static readonly string[] menu = { "WebElement", "menu", "by", "xpath", "identifier", "//ul" };
        private static readonly string[] dish = { "WebElement", "dish", "by", "xpath", "identifier", "li[2]" };

        [Fact]
        public void UserActionArrivesInUftWithItsTestObjectChainAndTypedArguments()
        {
            host.Recording = true;
            host.Run("WebBrowser", "Goto", "page.xhtml");
            host.Page.userComment("dishes");
            // The tests expect a null reply from userAction for each accepted action.
            Assert.Null(Act("GetText", new object[0], device, menu, dish));
            Assert.Null(Act("SetVolume", new object[] { 3, true }, device, new[] { "UserFunctions", "UserFunctions" }));
            Assert.Null(Act("Install", new object[] { "calc.apk" }, device, new[] { "Applications", "Applications" }));

            // Recorded entries are indexed per call: [0] is the comment or test object, [1] the
            // method, [2] the argument array. The comment takes the first slot, prefixed with "'
            // ".
            Assert.Equal("' dishes", host.Recorded[0][0]);
            TestObject recorded = (TestObject)host.Recorded[1][0];
            Assert.Equal("GetText", host.Recorded[1][1]);
            // The recorded object is the last one sent (dish). Walking Parent goes back out
            // through menu to the device, the reverse of the order sent.
            Assert.Equal(new[] { "dish WebElement by=xpath identifier=li[2]", "menu WebElement by=xpath identifier=//ul", "Galaxy Device" },
                new[] { recorded, recorded.Parent, recorded.Parent.Parent }.Select(t => string.Join(" ", new[] { t.Name, t.GetObjectType() }.Concat(t.Properties.Select(p => p.Name + "=" + p.Value)))));
            Assert.Same(host.Controller.RootTestObject, recorded.Parent.Parent.Parent);
            Assert.Equal(new object[] { 3, true }, host.Recorded[2][2]);
            Assert.Equal(new object[] { "calc.apk" }, host.Recorded[3][2]);
        }

        [Fact]
        public void NothingIsRecordedWhenUftIsNotRecording()
        {
            // Without Recording set, the action and comment are still accepted but leave Recorded
            // empty, and a later Run still reports status 0.
            Assert.Null(Act("Install", new object[] { "calc.apk" }, device, new[] { "Applications", "Applications" }));
            host.Page.userComment("dishes");
            Assert.Empty(host.Recorded);
            host.Run("Applications", "Start", "calc");
            Assert.Equal(0u, host.Controller.LastStatus);
        }

        [Fact]
        public void TheSameObjectTwiceIsOneTestObject()
        {
            host.Recording = true;
            host.Run("WebBrowser", "Goto", "page.xhtml");
            Act("GetText", new object[0], device, menu);
            Act("Exist", new object[0], device, menu);
            // Sending the same chain twice yields the identical test object instance.
            Assert.Same(host.Recorded[0][0], host.Recorded[1][0]);
        }
    }
}
