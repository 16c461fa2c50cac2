/*
 * Stand-ins for the other add-ons that the recorder patches or reads: three AI add-ons' prompt
 * builders and the menu add-on's settings. Only the members the recorder and the host call; each
 * builder builds its string from its arguments.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace RimTalk.Util
{
    public static class RimTalkUtil
    {
        /// <summary>
        /// A chat request in JSON holding the prompt as the user's message.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string BuildRequestJson(string prompt)
        {
            return JsonSerializer.Serialize(new
            {
                model = "local-model",
                messages = new[] { new { role = "user", content = prompt } }
            });
        }
    }
}

namespace RimChat.AI
{
    public static class AIPromptBuilder
    {
        /// <summary>
        /// The context and the message as one prompt text; empty when both are empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string BuildPrompt(string context, string message)
        {
            if (string.IsNullOrEmpty(context)) return message ?? "";
            if (string.IsNullOrEmpty(message)) return context;
            return context + "\n" + message;
        }
    }
}

namespace RimMind.Core.Internal
{
    public static class RequestFabricator
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string BuildRequest(string prompt)
        {
            return JsonSerializer.Serialize(new { prompt, temperature = 0.7 });
        }
    }
}

namespace UtilityFrameworkMenu
{
    public class MenuSettings
    {
        public bool breakRecorderAI = true;
    }

    public class MenuMod
    {
        public static MenuSettings settings = new MenuSettings();
    }
}
