/*
 * Does the game's part for the add-on in the folder it runs in: marks that folder an active mod,
 * loads the add-on's assembly, creates its Mod classes and runs its [StaticConstructorOnStartup]
 * class constructors as the game does at start-up, then starts playing. Each argument that is not a
 * flag is a prompt, handed to the AI add-ons' builders as in play; the chat request built for it is
 * sent by UnityWebRequest to a model server stand-in, followed by one request that is not AI-related.
 * At the end it prints the lines this run added to Logs/ai_break.jsonl.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine.Networking;
using Verse;

namespace AIBreakRecorder.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = Directory.GetCurrentDirectory();
            string logPath = Path.Combine(root, "Logs", "ai_break.jsonl");
            long start = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;
            Start(root, args.Contains("--dev"));
            // As the menu add-on does when its recorder setting is turned off.
            if (args.Contains("--recorder-off")) UtilityFrameworkMenu.MenuMod.settings.breakRecorderAI = false;
            using (var server = new ModelServer.Server())
            {
                foreach (string prompt in args.Where(a => !a.StartsWith("--")))
                {
                    Send(server.BaseUrl + "/v1/chat/completions?api_key=sk-local-example", "POST", BuildPrompts(prompt));
                }
                Send(server.BaseUrl + "/status", "GET", null);
            }

            // The writer thread appends in the background: wait until the file stops growing.
            long size = -1;
            while (true)
            {
                Thread.Sleep(100);
                long now = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;
                if (now == size) break;
                size = now;
            }
            if (size == 0) return;
            using (var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // A log rotated at start-up is new, so all of it is this run's.
                stream.Seek(start <= size ? start : 0, SeekOrigin.Begin);
                Console.Write(new StreamReader(stream).ReadToEnd());
            }
        }

        /// <summary>
        /// Start-up as the game does it for the mod in root, then a game in play.
        /// </summary>
        public static void Start(string root, bool devMode)
        {
            ModLister.MarkActive(root);
            Prefs.DevMode = devMode;
            Assembly addOn = Assembly.Load("AIBreakRecorder");
            foreach (Type type in addOn.GetTypes().Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
            {
                Activator.CreateInstance(type, new ModContentPack());
            }
            foreach (Type type in addOn.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }

            Current.ProgramState = ProgramState.Playing;
            Find.TickManager = new TickManager { TicksGame = 60000, CurTimeSpeed = TimeSpeed.Normal };
            Find.CurrentMap = new Map();
            Find.CurrentMap.mapPawns.AllPawnsCount = 3;
        }

        /// <summary>
        /// What the three AI add-ons build for a prompt; returns the chat request in JSON.
        /// </summary>
        public static string BuildPrompts(string prompt)
        {
            RimChat.AI.AIPromptBuilder.BuildPrompt("A colony of " + Find.CurrentMap.mapPawns.AllPawnsCount + " in play.", prompt);
            RimMind.Core.Internal.RequestFabricator.BuildRequest(prompt);
            return RimTalk.Util.RimTalkUtil.BuildRequestJson(prompt);
        }

        /// <summary>
        /// Sends a request as an add-on does in play and waits for it to complete; returns the answer.
        /// </summary>
        public static string Send(string url, string method, string body)
        {
            var upload = body == null ? null : new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            var request = new UnityWebRequest(url, method, new DownloadHandlerBuffer(), upload);
            using (var done = new ManualResetEventSlim())
            {
                request.SendWebRequest().completed += _ => done.Set();
                done.Wait();
            }
            return request.downloadHandler.text;
        }
    }
}
