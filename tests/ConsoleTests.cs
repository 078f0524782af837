// The debug console's jobs: its keys, the log counters and the command status.
using UnityEngine;
using Xunit;

public class ConsoleTests
{
    [Fact]
    public void UpArrow_ShowsTheHiddenConsoleAndHidesItAgain()
    {
        using var r = new Rig();
        var console = r.Build().link.debugconsole;
        Assert.False(console.activeSelf);
        // Act only marks the key; Frame delivers it to Update and clears it, so each up toggles
        // the console once.
        r.S.Act("up");
        r.S.Frame();
        Assert.True(console.activeSelf);
        r.S.Act("up");
        r.S.Frame();
        Assert.False(console.activeSelf);
    }

    [Fact]
    public void DownArrow_ClearsTheLogsAndBothCounters()
    {
        using var r = new Rig();
        r.Start();
        // Z is not a slot, so the refusal leaves at least one count above zero.
        r.Ask("UCIM=Z0000000001");
        Assert.NotEqual(("0", "0"), (r.S.logCount.text, r.S.errorCount.text));
        r.S.Act("down");
        r.S.Frame();
        Assert.Equal(("0", "0"), (r.S.logCount.text, r.S.errorCount.text));
    }

    [Fact]
    public void LogTypeCounter_CountsItsOwnTypeAndDropsWhatTheConsoleDropsPast100()
    {
        using var r = new Rig();
        r.Build().Act("down");
        r.Until(() => r.S.errorCount.text != "0"); // clears the logs, then the link fails
        Assert.Equal(("0", "1"), (r.S.logCount.text, r.S.errorCount.text));
        r.Server.Start();
        r.Link();
        r.Ask("UCIM=Q0000000001");
        // The link and the refused upload add two logs and one error on top of the link failure,
        // so four logs are kept in all.
        Assert.Equal(("2", "2"), (r.S.logCount.text, r.S.errorCount.text));
        for (var i = 0; i < 97; i++) Debug.Log(i);
        // Ninety-seven more logs make 101 kept, past the limit of 100, so the oldest, the link
        // failure's error, is dropped: logs 2 + 97 = 99, errors 2 - 1 = 1.
        Assert.Equal(("99", "1"), (r.S.logCount.text, r.S.errorCount.text));
    }

    [Fact]
    public void CommandStatus_ShowsFailedInRedForAnUnknownCommandAndSuccessInGreenForClear()
    {
        using var r = new Rig();
        var status = r.Build().status;
        r.S.Act("hello");
        // An unknown command is received but never executed, and the status shows that as failed.
        Assert.Equal(("Failed: hello", new Color(1, 0, 0)), (status.text, status.color));
        Debug.Log("one");
        r.S.Act("clear");
        Assert.Equal(("Success: clear", new Color(0, 1, 0)), (status.text, status.color));
        // clear empties the logger, and the counter follows by dropping the log just made.
        Assert.Equal("0", r.S.logCount.text);
    }
}
