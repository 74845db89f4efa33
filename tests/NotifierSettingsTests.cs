/*
 * Checks that NotifierSettings writes through to Properties.Settings.Default: a null LastCommentID
 * is stored as -1 and read back as null, and saved values, with Email trimmed, read back after the
 * stored settings are reloaded.
 */
using Xunit;

namespace drateDex.Helpdesk.Notifier.Tests
{
    public class NotifierSettingsTests
    {
        [Fact]
        public void StoredValuesSurviveReloadAndNoCommentReadsBackAsNull()
        {
            var settings = new NotifierSettings();

            // First run of MainWindow.TryShowNewTickets: no comment seen yet
            settings.LastCommentID = null;
            Assert.Equal(-1, Properties.Settings.Default.LastCommentID);
            Assert.Null(settings.LastCommentID);

            long lastCommentID = System.DateTime.UtcNow.Ticks; // differs from what an earlier run saved
            settings.LastCommentID = lastCommentID;
            settings.Email = "  someone@example.com ";
            settings.Save();
            // Reload replaces in-memory values with the stored ones, so the asserts below pass
            // only if Save persisted them.
            Properties.Settings.Default.Reload();

            Assert.Equal(lastCommentID, settings.LastCommentID);
            Assert.Equal("someone@example.com", settings.Email);
        }
    }
}
