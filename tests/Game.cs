using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace AIBreakRecorder.Tests
{
    /// <summary>
    /// The add-on's state is static and set once a process, so every test class shares this one
    /// start-up, in a mod folder of its own, and the tests run one at a time.
    /// </summary>
    [CollectionDefinition("game")]
    public class Game : ICollectionFixture<Game>
    {
        public static readonly string ModDir = Path.Combine(Path.GetTempPath(), "ai-break-" + Guid.NewGuid().ToString("N"));
        public static readonly string LogPath = Path.Combine(ModDir, "Logs", "ai_break.jsonl");

        public Game()
        {
            Directory.CreateDirectory(Path.Combine(ModDir, "About"));
            File.WriteAllText(Path.Combine(ModDir, "About", "About.xml"),
                "<ModMetaData><packageId>sentinel.ai.break.recorder</packageId></ModMetaData>");
            Example.Program.Start(ModDir, true);
        }

        /// <summary>
        /// Waits up to five seconds for count entries of that type whose message contains text,
        /// parsing every whole line of the log as JSON on the way.
        /// </summary>
        public static List<JsonElement> Entries(string type, string text, int count = 1)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                string all;
                using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    all = new StreamReader(stream).ReadToEnd();
                }
                var found = all.Split('\n').SkipLast(1)
                    .Select(line => JsonDocument.Parse(line).RootElement)
                    .Where(e => e.GetProperty("s").GetString() == type && e.GetProperty("m").GetString().Contains(text))
                    .ToList();
                if (found.Count >= count || watch.ElapsedMilliseconds > 5000) return found;
                Thread.Sleep(20);
            }
        }
    }
}
