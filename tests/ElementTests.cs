/*
 * Finds elements of page.xhtml by XPath through WebElement test objects under the Galaxy device,
 * and reads them with GetText and Exist. xUnit creates a new instance for each test, so each test
 * gets its own Host, with page.xhtml loaded again by the constructor. Menu describes the ul with
 * id menu, and nested objects give relative XPaths that are resolved under it.
 */
using System.Linq;
using Xunit;

namespace WebControlLib.Tests
{
    public class ElementTests
    {
        private Host host = new Host();

        private TestObject Menu()
        {
            return host.Get(host.Device, "WebElement", "menu", "by", "xpath", "identifier", "//ul[@id='menu']");
        }

        public ElementTests()
        {
            host.Run("WebBrowser", "Goto", "page.xhtml");
        }

        [Fact]
        public void NestedElementIsFoundUnderItsParentAndItsCacheIdReused()
        {
            WebElementTestObject dish = (WebElementTestObject)host.Get(Menu(), "WebElement", "dish", "by", "xpath", "identifier", "li[1]");
            // InnerText of the first li joins the text on both sides of the b tag, giving
            // "Siberian pelmeni".
            Assert.Equal("Siberian pelmeni", host.Run(dish, "GetText"));
            // Finding the element makes the page report the first object's name plus /browser, the
            // page URL and one document scope, and the test object keeps these.
            Assert.Equal("Galaxy/browser", dish.connection);
            Assert.Equal("page.xhtml", dish.tab);
            Assert.Equal(new[] { "document" }, dish.scopes);
            string details = host.Controller.LastReportDetails;
            // The details name the locator and identifier used, so they match only if Exist
            // reaches the element the same way GetText did.
            Assert.Equal(true, host.Run(dish, "Exist", 5));
            Assert.Equal(details.Replace("GetText", "Exist"), host.Controller.LastReportDetails);
        }

        [Fact]
        public void ChildObjectsBecomeTestObjectsForLaterCommands()
        {
            TestObject menu = Menu();
            menu.InitFindChild("WebElement", "");
            // ./li is relative, so findChildren gives the two li items under the menu, in document
            // order.
            menu.FindChildProperty("xpath", "./li", true);
            menu.findChildren();
            Assert.Equal(new object[] { "Siberian pelmeni", "Vareniki" }, menu.Children.Select(child => host.Run(child, "GetText")));
        }

        [Fact]
        public void MissingElementDoesNotExistAndFailsOtherCommands()
        {
            TestObject button = host.Get(host.Device, "WebElement", "order", "by", "xpath", "identifier", "//button");
            // A missing element answers Exist with false and success; only commands that need the
            // element fail, with a message that names its type and name.
            Assert.Equal(false, host.Run(button, "Exist"));
            Assert.Equal(0u, host.Controller.LastStatus);
            host.Run(button, "GetText");
            Assert.Equal(1u, host.Controller.LastStatus);
            Assert.Equal("Object not found: WebElement(order)", host.Controller.LastErrorMessage);
        }

        [Fact]
        public void StaleElementAfterGotoIsFoundAgain()
        {
            TestObject menu = Menu();
            TestObject dish = host.Get(menu, "WebElement", "dish", "by", "xpath", "identifier", "li[2]");
            Assert.Equal("Vareniki", host.Run(dish, "GetText"));
            // Goto clears the page's cache of found elements, so the cached id that dish held is
            // now unknown and the page answers staleElement. The test expects GetText to still
            // return Vareniki, found again from its description.
            host.Run("WebBrowser", "Goto", "page.xhtml");
            Assert.Equal("Vareniki", host.Run(dish, "GetText"));
            host.Run("WebBrowser", "Goto", "page.xhtml");
            // The li items in PAGE have no whitespace between them, so the ul's normalized text is
            // the two names run together.
            Assert.Equal("Siberian pelmeniVareniki", host.Run(menu, "GetText"));
            Assert.Equal(0u, host.Controller.LastStatus);
        }
    }
}
