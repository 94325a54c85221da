using System.Linq;
using System.Windows.Forms;
using MOBILEEngineerStart;
using MOBILEEngineerStart.Logging;
using Xunit;

namespace Tests.LicenceStarter
{
    /// <summary>
    /// Logger is process-wide, so every test that uses it is in this one class. Mono's GDI+ crashes
    /// when two threads lay out forms at once, so every class that builds a form is in one collection.
    /// </summary>
    [Collection("Forms")]
    public class LogTests
    {
        private const string Stamp = @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d ";

        [Fact]
        public void EntryTextIsTimeTypeAndFormattedMessage()
        {
            Assert.Matches(Stamp + @"ERROR : File x\.dll not found\.$", new LogEntry(LogEntryType.Error, "File {0} not found.", "x.dll").Text);
            Assert.Matches(Stamp + "INFO  : a$", new LogEntry(LogEntryType.Info, "a").Text);
        }

        [Fact]
        public void EntryWithoutArgumentsKeepsBracesAsText()
        {
            Assert.EndsWith(" : Stack trace: {at Main}", new LogEntry(LogEntryType.Info, "Stack trace: {at Main}").Text);
        }

        [Fact]
        public void LoggerHasErrorOnlyOnceAnErrorIsLoggedAndJoinsEntriesByLine()
        {
            Logger.Entries.Clear();
            Logger.Info("checking {0}", "x.dll");
            Assert.False(Logger.HasError);

            Logger.Error("failed");
            Assert.True(Logger.HasError);
            Assert.Equal(Logger.Entries[0].Text + System.Environment.NewLine + Logger.Entries[1].Text, Logger.Text);
        }

        [Fact]
        public void MainFormListsEveryEntryLoggedBeforeIt()
        {
            Logger.Entries.Clear();
            Logger.Info("checking {0}", "x.dll");
            Logger.Error("File {0} not found.", "x.dll");

            using (var form = new MainForm())
            {
                var list = (ListBox)form.Controls.Find("LbDetails", true).Single();
                Assert.Equal(Logger.Entries.Select(e => e.Text), list.Items.Cast<object>().Select(i => i.ToString()));
            }
        }
    }
}
