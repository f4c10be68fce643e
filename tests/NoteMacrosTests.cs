/*
 * Checks that NoteTasks turns checkbox lines into tasks, with a padded date macro read back as the
 * due date, and that Date.Read rejects a date that matches the pattern but does not exist.
 */
using Notizi.Models;
using Notizi.Services;
using Xunit;

public sealed class NoteMacrosTests
{
    [Fact]
    public void Extract_ReadsTasksAndPaddedDateMacro()
    {
        // The task text keeps the date as written, "10.12.2026", while Due carries its value.
        // Index counts tasks, not lines, so the second task has index 1.
        string date = NoteMacros.Pad(NoteMacros.Date.Write(new DateTime(2026, 12, 10)));
        var note = new Note { Plain = "Einkauf\r\n☐ Steuer abgeben" + date + "\r\n☑ Bericht.pdf schicken\r\nEnde" };

        var tasks = NoteTasks.Extract(note, NoteView.Active);

        Assert.Equal(2, tasks.Count);
        Assert.Equal((0, false, "Steuer abgeben 10.12.2026", (DateTime?)new DateTime(2026, 12, 10)),
            (tasks[0].Index, tasks[0].Done, tasks[0].Text, tasks[0].Due));
        Assert.Equal((1, true, "Bericht.pdf schicken", (DateTime?)null),
            (tasks[1].Index, tasks[1].Done, tasks[1].Text, tasks[1].Due));
    }

    [Fact]
    public void DateRead_ImpossibleDateIsNull()
    {
        // 31.02.2026 has the right shape for the pattern, so the match succeeds, but Read returns
        // null because February has no 31st day.
        var match = NoteMacros.Date.Pattern.Match("31.02.2026");
        Assert.True(match.Success);
        Assert.Null(NoteMacros.Date.Read(match));
    }
}
