/*
 * Checks the JSON lines RobustLogger writes: the game-state fields it adds in play and their
 * defaults outside it, escaping that keeps each entry on one line, and rotation of a full log into
 * numbered backups. Each test finds its own entries by a fresh GUID in the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Verse;
using Xunit;

namespace AIBreakRecorder.Tests
{
    [Collection("game")]
    public class LogTests
    {
        [Fact]
        public void EntryCarriesTheGameStateWhilePlayingAndDefaultsOtherwise()
        {
            string id = Guid.NewGuid().ToString();
            RobustLogger.Log("state_test", "playing " + id, new Dictionary<string, string> { { "k", "v" } });
            // The state is switched back before the entries are read, so the menu entry passes
            // only if the logger takes the state when Log is called, not when the line is written.
            Current.ProgramState = ProgramState.Entry;
            RobustLogger.Log("state_test", "menu " + id);
            Current.ProgramState = ProgramState.Playing;

            var playing = Game.Entries("state_test", "playing " + id).Single();
            DateTime.Parse(playing.GetProperty("t").GetString());
            Assert.Equal(60000, playing.GetProperty("tick").GetInt32());
            Assert.Equal("Playing", playing.GetProperty("state").GetString());
            Assert.Equal("Normal", playing.GetProperty("speed").GetString());
            Assert.Equal(3, playing.GetProperty("pawns").GetInt32());
            Assert.Equal("v", playing.GetProperty("meta").GetProperty("k").GetString());

            var menu = Game.Entries("state_test", "menu " + id).Single();
            // Outside play the fields fall back to tick -1, state MainMenu rather than the enum
            // name Entry, speed None and 0 pawns.
            Assert.Equal(-1, menu.GetProperty("tick").GetInt32());
            Assert.Equal("MainMenu", menu.GetProperty("state").GetString());
            Assert.Equal("None", menu.GetProperty("speed").GetString());
            Assert.Equal(0, menu.GetProperty("pawns").GetInt32());
            Assert.False(menu.TryGetProperty("meta", out _));
        }

        [Fact]
        public void QuotesBackslashesAndLineBreaksStayInOneLineOfJson()
        {
            string message = Guid.NewGuid() + " \"quoted\" back\\slash new\nline tab\tcr\r";
            RobustLogger.Log("escape_test", message, new Dictionary<string, string> { { "a\"\nb", "c\\\r\nd" } });

            // Entries parses each line as JSON, so a raw line break in the message would split the
            // entry and fail to parse; finding it whole shows the escaping.
            var entry = Game.Entries("escape_test", message).Single();
            Assert.Equal(message, entry.GetProperty("m").GetString());
            Assert.Equal("c\\\r\nd", entry.GetProperty("meta").GetProperty("a\"\nb").GetString());
        }

        [Fact]
        public void AFullLogIsRotatedIntoThreeBackupsAndTheOldestDropped()
        {
            string kept = File.ReadAllText(Game.LogPath);
            // 10 * 1024 * 1024 = 10,485,760 bytes, and a log of exactly this size is rotated by
            // the next entry.
            File.WriteAllText(Game.LogPath, new string(' ', 10 * 1024 * 1024));
            for (int i = 1; i <= 3; i++) File.WriteAllText(Game.LogPath + "." + i, "backup " + i);

            string id = Guid.NewGuid().ToString();
            RobustLogger.Log("rotation_test", id);
            Assert.Single(Game.Entries("rotation_test", id));

            // After rotation the full log is backup 1, each old backup moves up one and the old
            // third is gone; the new log holds only the new entry.
            Assert.Equal(10 * 1024 * 1024, new FileInfo(Game.LogPath + ".1").Length);
            Assert.Equal("backup 1", File.ReadAllText(Game.LogPath + ".2"));
            Assert.Equal("backup 2", File.ReadAllText(Game.LogPath + ".3"));
            Assert.StartsWith("{", File.ReadAllText(Game.LogPath));

            // The other tests read the current log, so its earlier entries are put back.
            File.WriteAllText(Game.LogPath, kept + File.ReadAllText(Game.LogPath));
        }
    }
}
