/*
 * These tests cover three behaviours of the example site. State.aspx keeps a session value for
 * each copy of the page, and its background thread keeps running across postbacks until it
 * finishes. Notes.aspx holds its writes until unload and commits or rolls them back per
 * transaction. Each test uses a fresh Browser, so each has its own session.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Backend.Tests;

[Collection("site")]
public class UserControlTests(Site site)
{
    [Fact]
    public void StateSessionKeepsAValuePerCopyOfThePage()
    {
        var browser = new Browser(site);
        string first = browser.Get("/State.aspx"), second = browser.Get("/State.aspx");
        Assert.Equal("0", Browser.Text(first, "state_sessionCount"));
        // Two GETs in the same session still receive different GUIDs, so each copy of the page has
        // its own state.
        Assert.NotEqual(Browser.Field(first, "__VIEWSTATEGUID"), Browser.Field(second, "__VIEWSTATEGUID"));

        first = browser.PostBack("/State.aspx", first, ("state$add", "Add"));
        first = browser.PostBack("/State.aspx", first, ("state$add", "Add"));
        second = browser.PostBack("/State.aspx", second, ("state$add", "Add"));
        // Two Adds on the first copy and one on the second give 2 and 1, so the value is kept per
        // copy, not per session.
        Assert.Equal("2", Browser.Text(first, "state_sessionCount"));
        Assert.Equal("1", Browser.Text(second, "state_sessionCount"));
    }

    [Fact]
    public void APageThreadRunsUntilItsWorkIsDone()
    {
        var browser = new Browser(site);
        // Right after Start, the thread is reported alive and has no result yet.
        string page = browser.PostBack("/State.aspx", browser.Get("/State.aspx"), ("state$start", "Start"));
        Assert.Equal("True", Browser.Text(page, "state_alive"));
        Assert.Equal("", Browser.Text(page, "state_result"));

        // Re-posts the page with no extra fields every 500 ms, for up to 15 seconds, until the
        // thread is no longer reported alive.
        for (var deadline = DateTime.Now.AddSeconds(15); Browser.Text(page, "state_alive") == "True"; Thread.Sleep(500))
        {
            Assert.True(DateTime.Now < deadline, "the thread did not end");
            page = browser.PostBack("/State.aspx", page);
        }
        Assert.Equal("False", Browser.Text(page, "state_alive"));
        Assert.Equal("5050", Browser.Text(page, "state_result"));
    }

    /// <summary>
    /// Collects the text of each note item in page order.
    /// </summary>
    static string[] Notes(string page) =>
        Regex.Matches(page, "<li class=\"note\">([^<]*)</li>").Select(match => match.Groups[1].Value).ToArray();

    [Fact]
    public void HeldWritesRunInTransactionsAtUnload()
    {
        var browser = new Browser(site);
        // Clearing first makes the list start empty. The log is not emptied, so its line count is
        // read afterwards as the baseline.
        browser.PostBack("/data/Notes.aspx", browser.Get("/data/Notes.aspx"), ("clear", "Clear"));
        string page = browser.Get("/data/Notes.aspx");
        int log = int.Parse(Browser.Text(page, "list_logLines"));
        Assert.Empty(Notes(page));

        // Both adds post back the same page's hidden fields. Each add appends one note and one log
        // line, giving the baseline plus 2.
        browser.PostBack("/data/Notes.aspx", page, ("note", "alpha"), ("add", "Add"));
        browser.PostBack("/data/Notes.aspx", page, ("note", "beta"), ("add", "Add"));
        page = browser.Get("/data/Notes.aspx");
        Assert.Equal(["alpha", "beta"], Notes(page));
        Assert.Equal($"{log + 2}", Browser.Text(page, "list_logLines"));

        // a null note, which the table refuses: the log line is rolled back with it
        browser.PostBack("/data/Notes.aspx", page, ("note", ""), ("add", "Add"));
        // After the refused add, neither a note nor a log line was added.
        page = browser.Get("/data/Notes.aspx");
        Assert.Equal(["alpha", "beta"], Notes(page));
        Assert.Equal($"{log + 2}", Browser.Text(page, "list_logLines"));

        browser.PostBack("/data/Notes.aspx", page, ("clear", "Clear"));
        page = browser.Get("/data/Notes.aspx");
        Assert.Empty(Notes(page));
        // Clear appends one log line of its own, giving the baseline plus 3.
        Assert.Equal($"{log + 3}", Browser.Text(page, "list_logLines"));
    }

    [Fact]
    public void HeldWritesGiveBackTheirConnections()
    {
        // each Clear writes through two data sources: 60 of them take more than a pool's 100 connections
        var browser = new Browser(site);
        string page = browser.Get("/data/Notes.aspx");
        int log = int.Parse(Browser.Text(page, "list_logLines"));
        for (int clear = 0; clear < 60; clear++)
            browser.PostBack("/data/Notes.aspx", page, ("clear", "Clear"));
        // A log that has grown by exactly 60 shows that every Clear committed.
        Assert.Equal($"{log + 60}", Browser.Text(browser.Get("/data/Notes.aspx"), "list_logLines"));
    }
}
