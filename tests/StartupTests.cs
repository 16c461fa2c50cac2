/*
 * Checks what Game's start-up left behind: one foundation entry in the mod folder's log and
 * exactly one SendWebRequest postfix, owned by the package id from About.xml; a second Initialize
 * with another folder creates nothing.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine.Networking;
using Xunit;

namespace AIBreakRecorder.Tests
{
    [Collection("game")]
    public class StartupTests
    {
        [Fact]
        public void StartUpLogsTheFoundationInTheModFolderAndAttachesThePatches()
        {
            Assert.Single(Game.Entries("foundation", "AI Sentry Active"));
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(UnityWebRequest), "SendWebRequest"));
            Assert.Equal("sentinel.ai.break.recorder", patches.Postfixes.Single().owner);

            // A second Initialize neither starts another log nor patches again.
            string other = Path.Combine(Game.ModDir, "other");
            RecorderCore.Initialize(other);
            Assert.False(Directory.Exists(other));
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(UnityWebRequest), "SendWebRequest")).Postfixes);
        }
    }
}
