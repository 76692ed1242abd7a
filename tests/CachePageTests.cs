/*
 * These tests check where the State.aspx page keeps its view state and what happens to it across
 * postbacks. The state lives on the server under the GUID held in the __VIEWSTATEGUID hidden
 * field, while the form's own __VIEWSTATE stays empty. A posted value that does not parse as a
 * GUID starts fresh state under a new GUID. A page under /data keeps its state in the form. Each
 * test drives its own Browser against the shared Site.
 */
using Xunit;

namespace Backend.Tests;

[Collection("site")]
public class CachePageTests(Site site)
{
    [Fact]
    public void ViewStateIsKeptInTheCacheBehindAGuid()
    {
        var browser = new Browser(site);
        string page = browser.Get("/State.aspx");
        string guid = Browser.Field(page, "__VIEWSTATEGUID");
        Assert.True(Guid.TryParse(guid, out _));
        // An empty __VIEWSTATE shows that the state itself is not sent in the form, only its GUID.
        Assert.Equal("", Browser.Field(page, "__VIEWSTATE"));

        page = browser.PostBack("/State.aspx", page, ("state$add", "Add"));
        page = browser.PostBack("/State.aspx", page, ("state$add", "Add"));
        Assert.Equal("2", Browser.Text(page, "state_count"));
        // The GUID stays the same across postbacks, so the count of 2 must come from state found
        // under that one GUID.
        Assert.Equal(guid, Browser.Field(page, "__VIEWSTATEGUID"));
    }

    [Fact]
    public void APostedValueThatIsNoGuidGetsAFreshGuidAndState()
    {
        var browser = new Browser(site);
        string page = browser.PostBack("/State.aspx", browser.Get("/State.aspx"), ("state$add", "Add"));

        // The given field replaces the hidden GUID that the page carried. The count drops from 1
        // to 1 rather than rising to 2, so the old state was not found, started at 0 and then Add
        // ran once.
        page = browser.PostBack("/State.aspx", page, ("__VIEWSTATEGUID", "not-a-guid"), ("state$add", "Add"));
        Assert.Equal("1", Browser.Text(page, "state_count"));
        Assert.True(Guid.TryParse(Browser.Field(page, "__VIEWSTATEGUID"), out _));

        // the fresh state is kept under the fresh GUID that the page carries
        page = browser.PostBack("/State.aspx", page, ("state$add", "Add"));
        Assert.Equal("2", Browser.Text(page, "state_count"));
    }

    [Fact]
    public void APageUnderARemovedPathKeepsItsStateInTheForm()
    {
        string page = new Browser(site).Get("/data/Notes.aspx");
        // The state is written into the form here, and no GUID field is emitted at all.
        Assert.NotEqual("", Browser.Field(page, "__VIEWSTATE"));
        Assert.DoesNotContain("__VIEWSTATEGUID", page);
    }
}
