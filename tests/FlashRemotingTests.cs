/*
 * These tests drive FlashRemoting through Remoting.ashx, whose reply is parsed as name=value lines
 * into a dictionary. Each test first asks NewRemoteID for an id, then creates the Counter control
 * under it with CreateControl, then sends named events against that id. The tests check that state
 * kept under the remote id carries over between separate requests. They also check that an event
 * name prefixed with child$ reaches only the child control.
 */
using Xunit;

namespace Backend.Tests;

[Collection("site")]
public class FlashRemotingTests(Site site)
{
    // Calls FlashRemoting through example/Remoting.ashx, which stands in for the FluorineFx gateway.
    Dictionary<string, string> Call(params (string, string)[] fields) =>
        new Browser(site).PostBack("/Remoting.ashx", "", fields)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .ToDictionary(line => line.Split('=', 2)[0], line => line.Split('=', 2)[1]);

    string CreateCounter()
    {
        // With an empty page, PostBack finds no hidden fields, so only the given fields are sent.
        // The raw body is the id itself and is not parsed into lines.
        string remoteId = new Browser(site).PostBack("/Remoting.ashx", "", ("method", "NewRemoteID"));
        var created = Call(("method", "CreateControl"), ("remoteId", remoteId), ("controlPath", "~/flash/Counter.ascx"));
        Assert.Equal("0", created["count"]);
        Assert.Equal($"{site.Root}/flash/Counter.ascx", created["url"]);
        // The child's value starts as "new", and count starts at 0 on creation.
        Assert.Equal("new", created["child$value"]);
        return remoteId;
    }

    [Fact]
    public void ListenersChangeTheStateKeptUnderTheRemoteId()
    {
        string remoteId = CreateCounter();
        Assert.Equal("5", Call(("method", "SendEvent"), ("remoteId", remoteId), ("name", "add"), ("step", "5"))["count"]);
        // Steps of 5 then 2 give 7, so the second call adds to the 5 kept under the remote id
        // rather than starting from zero.
        Assert.Equal("7", Call(("method", "SendEvent"), ("remoteId", remoteId), ("name", "add"), ("step", "2"))["count"]);
    }

    [Fact]
    public void AChildHearsItsOwnEventsAndAnUnheardEventChangesNothing()
    {
        string remoteId = CreateCounter();
        var renamed = Call(("method", "SendEvent"), ("remoteId", remoteId), ("name", "child$rename"), ("child$text", "hi"));
        Assert.Equal("hi", renamed["child$value"]);
        // Renaming the child leaves count at 0: child$rename reaches only the child's listener.
        Assert.Equal("0", renamed["count"]);

        // The event "nothing" carries both step and child$text, yet neither the count nor the
        // child's value changes, because no listener hears it.
        var unheard = Call(("method", "SendEvent"), ("remoteId", remoteId), ("name", "nothing"), ("step", "5"), ("child$text", "ho"));
        Assert.Equal("hi", unheard["child$value"]);
        Assert.Equal("0", unheard["count"]);

        // grow adds a control beside the child while the children are walked; its listener still runs once
        Assert.Equal("hi+", Call(("method", "SendEvent"), ("remoteId", remoteId), ("name", "child$grow"))["child$value"]);
    }
}
