/*
 * Drives the three AI builders and the recorder's own write path inside Game's shared start-up,
 * then reads the log back through Game.Entries to check that builder results are logged with the
 * game state and that the menu's recorder setting is honoured call by call.
 */
using System;
using Verse;
using UtilityFrameworkMenu;
using Xunit;

namespace AIBreakRecorder.Tests
{
    [Collection("game")]
    public class BridgeTests
    {
        [Fact]
        public void EachBuilderResultIsLoggedWithTheGameStateAndAnEmptyOneIsNot()
        {
            string id = Guid.NewGuid().ToString();
            // All three builders get the same id, so each result contains it: RimChat's joined
            // text, RimTalk's JSON with "messages" and RimMind's JSON with "temperature".
            Example.Program.BuildPrompts(id);
            RimChat.AI.AIPromptBuilder.BuildPrompt("", "");
            string after = Guid.NewGuid().ToString();
            RimChat.AI.AIPromptBuilder.BuildPrompt(after, "");

            var entries = Game.Entries("ai_bridge_stream", id, 3);
            Assert.Equal(3, entries.Count);
            Assert.Contains(entries, e => e.GetProperty("m").GetString() == "A colony of 3 in play.\n" + id);
            Assert.Contains(entries, e => e.GetProperty("m").GetString().Contains("\"messages\""));
            Assert.Contains(entries, e => e.GetProperty("m").GetString().Contains("\"temperature\""));
            // 60000 ticks and Playing are what Program.Start set.
            Assert.All(entries, e => Assert.Equal(60000, e.GetProperty("tick").GetInt32()));
            Assert.All(entries, e => Assert.Equal("Playing", e.GetProperty("state").GetString()));

            // Entries are written in order, so the empty result would stand before this one.
            Assert.Single(Game.Entries("ai_bridge_stream", after));
            // With count 0, Entries returns after one read, and the empty text matches every entry
            // of this type.
            Assert.DoesNotContain(Game.Entries("ai_bridge_stream", "", 0), e => e.GetProperty("m").GetString() == "");
        }

        [Fact]
        public void TheMenuSettingIsReadOnEveryCall()
        {
            string off = Guid.NewGuid().ToString(), on = Guid.NewGuid().ToString(), unset = Guid.NewGuid().ToString();
            string request = Guid.NewGuid().ToString();
            // The test both changes this object's flag and replaces it with null, so the object
            // itself is kept.
            var kept = MenuMod.settings;
            try
            {
                MenuMod.settings.breakRecorderAI = false;
                RecorderCore.WriteToLog("setting_test", off);
                // An AI request, whose entry is written when it completes.
                Example.Program.Send(NetworkTests.Server.BaseUrl + "/v1/chat/completions?id=" + request, "POST", null);
                MenuMod.settings.breakRecorderAI = true;
                RecorderCore.WriteToLog("setting_test", on);
                // Without a settings object, recording stays on.
                MenuMod.settings = null;
                RecorderCore.WriteToLog("setting_test", unset);

                Assert.Single(Game.Entries("setting_test", on));
                Assert.Single(Game.Entries("setting_test", unset));
                // Count 0 reads only once; the on and unset entries written after it were already
                // awaited above.
                Assert.Empty(Game.Entries("setting_test", off, 0));
                Assert.Empty(Game.Entries("ai_universal_network_stream", request, 0));
            }
            finally
            {
                // Line-up for the next tests: the object is put back and its flag set on again,
                // since it was changed in place.
                MenuMod.settings = kept;
                kept.breakRecorderAI = true;
            }
        }
    }
}
