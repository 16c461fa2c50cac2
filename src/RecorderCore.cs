/*
 * Starts recording at game startup and attaches Harmony postfixes that capture AI traffic. The
 * static constructor locates this add-on's folder and calls Initialize, which starts the logger in
 * that folder's Logs directory and installs the patches. Postfixes on named prompt-building
 * methods of other add-ons log the strings they return through WriteToLog, which checks a settings
 * flag read by reflection. A postfix on UnityWebRequest.SendWebRequest keeps only requests that
 * look AI-related and hides key-like query values. When the request completes, it logs the
 * request, response, latency and size estimates through WriteToLog as well.
 */
using System;
using System.Linq;
using HarmonyLib;
using Verse;
using Verse.AI;
using RimWorld;
using UnityEngine;
using UnityEngine.Networking;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.Generic;

namespace AIBreakRecorder
{
    [StaticConstructorOnStartup]
    public static class RecorderCore
    {
        private static string _logPath;
        /// <summary>
        /// Guards against a second Initialize, which would start another writer thread and patch
        /// every target again.
        /// </summary>
        private static bool _initialized = false;

        static RecorderCore()
        {
            if (!_initialized)
            {
                var meta = ModLister.GetActiveModWithIdentifier("sentinel.ai.break.recorder");
                // If the add-on is not found among active mods, nothing is initialized or patched.
                if (meta != null) Initialize(meta.RootDir.ToString());
            }
        }

        public static void Initialize(string rootDir)
        {
            if (_initialized) return;
            _initialized = true;
            // _initialized is set before this try, so a failure here is not retried by later
            // calls.
            try
            {
                _logPath = Path.Combine(rootDir, "Logs", "ai_break.jsonl");
                RobustLogger.Initialize(_logPath);
                // This startup entry goes to RobustLogger directly and skips the settings check in
                // WriteToLog.
                if (Prefs.DevMode)
                {
                    RobustLogger.Log("foundation", "AI Sentry Active");
                }

                Harmony harmony = new Harmony("sentinel.ai.break.recorder");
                AnalysisModule_AIBridge.Patch(harmony);
                
                Log.Message("[AI Break] Sentinel Cognitive Watcher — ONLINE.");
            }
            catch (Exception ex)
            {
                Log.Error("[AI Break] Recorder failure: " + ex.Message);
            }
        }

        public static void WriteToLog(string type, string message, Dictionary<string, string> metadata = null)
        {
            // The setting is read on every call, so toggling it takes effect immediately. If the
            // settings type or field cannot be found, the default of true keeps recording on.
            if (!GetMenuSetting("breakRecorderAI", true)) return;
            RobustLogger.Log(type, message, metadata);
        }

        /// <summary>
        /// Reads a static settings field of another add-on's type by name. A missing type or field,
        /// a null settings object or a failing cast all return defaultValue.
        /// </summary>
        private static bool GetMenuSetting(string fieldName, bool defaultValue)
        {
            try
            {
                var menuModType = AccessTools.TypeByName("UtilityFrameworkMenu.MenuMod");
                if (menuModType != null)
                {
                    var settingsField = AccessTools.Field(menuModType, "settings");
                    if (settingsField != null)
                    {
                        var settings = settingsField.GetValue(null);
                        if (settings != null)
                        {
                            var field = AccessTools.Field(settings.GetType(), fieldName);
                            if (field != null)
                            {
                                return (bool)field.GetValue(settings);
                            }
                        }
                    }
                }
            }
            catch { }
            return defaultValue;
        }
    }

    public static class AnalysisModule_AIBridge
    {
        /// <summary>
        /// Group 1 keeps the parameter name and its separator, and only the value is replaced. For
        /// example, ?x=1&amp;api_key=abc#top becomes ?x=1&amp;api_key=REDACTED#top. Matching
        /// ignores case.
        /// </summary>
        private static readonly Regex SecretQueryParam = new Regex(
            "([?&](?:key|api_key|apikey|access_token|token)=)[^&#]*",
            RegexOptions.IgnoreCase);

        public static void Patch(Harmony harmony)
        {
            // Each entry is a full type name and a method name separated by a colon; a type that
            // is not loaded is skipped without a warning.
            string[] targets = new string[]
            {
                "RimTalk.Util.RimTalkUtil:BuildRequestJson",
                "RimChat.AI.AIPromptBuilder:BuildPrompt",
                "RimMind.Core.Internal.RequestFabricator:BuildRequest"
            };

            foreach (string target in targets)
            {
                try
                {
                    var parts = target.Split(':');
                    var type = AccessTools.TypeByName(parts[0]);
                    if (type == null) continue;

                    // Every declared overload with that name is patched, and each one reports its
                    // own success or failure.
                    var methods = AccessTools.GetDeclaredMethods(type).Where(m => m.Name == parts[1]).ToList();
                    foreach (var m in methods)
                    {
                        try
                        {
                            // Postfixes are found by name, so renaming them requires changing
                            // these strings.
                            var postfix = typeof(AnalysisModule_AIBridge).GetMethod("Postfix_RecordBridge", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                            harmony.Patch(m, postfix: new HarmonyMethod(postfix));
                            Log.Message("[AI Break] Bridge Sensor: Attached to " + target);
                        }
                        catch (Exception pEx)
                        {
                            Log.Warning("[AI Break] Bridge Sensor could not patch " + target + ": " + pEx.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("[AI Break] Bridge Sensor skip " + target + ": " + ex.Message);
                }
            }

            try
            {
                // This patch applies to every UnityWebRequest the game sends, so its postfix
                // filters before doing any work.
                var sendMethod = AccessTools.Method(typeof(UnityWebRequest), "SendWebRequest");
                if (sendMethod != null)
                {
                    var universalPostfix = typeof(AnalysisModule_AIBridge).GetMethod("Postfix_UnityWebRequest", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    if (universalPostfix != null)
                    {
                        harmony.Patch(sendMethod, postfix: new HarmonyMethod(universalPostfix));
                        Log.Message("[AI Break] Universal AI Bridge Sensor: Attached to UnityWebRequest.SendWebRequest");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[AI Break] Universal Bridge failed to patch UnityWebRequest: " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony passes the patched method's return value as __result; empty results are not
        /// logged.
        /// </summary>
        private static void Postfix_RecordBridge(string __result)
        {
            if (string.IsNullOrEmpty(__result)) return;
            RecorderCore.WriteToLog("ai_bridge_stream", __result);
        }

        private static void Postfix_UnityWebRequest(UnityWebRequest __instance, UnityWebRequestAsyncOperation __result)
        {
            if (__instance == null || __result == null) return;
            try
            {
                string url = __instance.url;
                if (string.IsNullOrEmpty(url)) return;
                
                string requestBody = "";
                // The upload data is read at send time and decoded as UTF-8; a decoding failure
                // leaves the body empty.
                if (__instance.uploadHandler != null && __instance.uploadHandler.data != null)
                {
                    try
                    {
                        requestBody = Encoding.UTF8.GetString(__instance.uploadHandler.data);
                    }
                    catch { }
                }

                if (!IsAIRequest(url, requestBody)) return;

                // Only this redacted form is logged, in both the message and the metadata.
                string safeUrl = SecretQueryParam.Replace(url, "$1REDACTED");

                // Latency runs from when SendWebRequest has returned until the completed callback
                // runs.
                System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // The response exists only after completion, so the entry is built in this
                // callback. Any failure in it is swallowed and the request goes unlogged.
                __result.completed += (op) =>
                {
                    try
                    {
                        stopwatch.Stop();
                        long latency = stopwatch.ElapsedMilliseconds;
                        
                        string responseText = "";
                        if (__instance.downloadHandler != null)
                        {
                            responseText = __instance.downloadHandler.text;
                        }

                        int reqBytes = !string.IsNullOrEmpty(requestBody) ? Encoding.UTF8.GetByteCount(requestBody) : 0;
                        int resBytes = !string.IsNullOrEmpty(responseText) ? Encoding.UTF8.GetByteCount(responseText) : 0;
                        
                        // Token estimates divide the UTF-8 byte counts by four using integer
                        // division. For example, 1001 request bytes give 250.
                        var metadata = new Dictionary<string, string> {
                            { "url", safeUrl },
                            { "method", __instance.method },
                            { "request", requestBody },
                            { "response", responseText },
                            { "latency_ms", latency.ToString() },
                            { "request_bytes", reqBytes.ToString() },
                            { "response_bytes", resBytes.ToString() },
                            { "est_req_tokens", (reqBytes / 4).ToString() },
                            { "est_res_tokens", (resBytes / 4).ToString() }
                        };
                        
                        RecorderCore.WriteToLog("ai_universal_network_stream", "Universal AI Stream: " + safeUrl, metadata);
                    }
                    catch { }
                };
            }
            catch { }
        }

        private static bool IsAIRequest(string url, string body)
        {
            if (string.IsNullOrEmpty(url)) return false;
            if (url.Contains("11434") || url.Contains("ollama") || url.Contains("openai") || 
                url.Contains("anthropic") || url.Contains("gemini") || url.Contains("groq") || 
                url.Contains("deepseek") || url.Contains("lm-studio") || url.Contains("localai") || 
                url.Contains("/v1/chat") || url.Contains("/api/chat") || url.Contains("/api/generate") ||
                url.Contains("/v1/completions"))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(body))
            {
                if (body.Contains("\"model\"") || body.Contains("\"messages\"") || 
                    body.Contains("\"prompt\"") || body.Contains("\"system\"") || 
                    body.Contains("\"temperature\""))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
