/*
 * Sends requests through the stub UnityWebRequest to a local ModelServer and checks the entries
 * the recorder's SendWebRequest patch writes: which requests count as AI-related, how an entry
 * describes one, and how query keys are redacted. The server is static, started once and reused by
 * BridgeTests.
 */
using System;
using System.Text;
using Xunit;
using static AIBreakRecorder.Example.Program;

namespace AIBreakRecorder.Tests
{
    [Collection("game")]
    public class NetworkTests
    {
        internal static readonly ModelServer.Server Server = new ModelServer.Server();

        [Fact]
        public void AnAIRequestIsLoggedRedactedWithItsAnswerSizesAndLatency()
        {
            string id = Guid.NewGuid().ToString();
            // Not ASCII, so its UTF-8 bytes outnumber its characters.
            string body = "{\"messages\":[{\"role\":\"user\",\"content\":\"Où est le café? " + id + "\"}]}";
            string url = Server.BaseUrl + "/v1/chat/completions?session=" + id + "&api_key=sk-secret";
            // Send waits for the request to complete, but the entry is written in the background,
            // so Entries polls for it.
            string answer = Send(url, "POST", body);

            var entry = Assert.Single(Game.Entries("ai_universal_network_stream", id));
            string safeUrl = Server.BaseUrl + "/v1/chat/completions?session=" + id + "&api_key=REDACTED";
            Assert.Equal("Universal AI Stream: " + safeUrl, entry.GetProperty("m").GetString());
            var meta = entry.GetProperty("meta");
            Assert.Equal(safeUrl, meta.GetProperty("url").GetString());
            Assert.Equal("POST", meta.GetProperty("method").GetString());
            Assert.Equal(body, meta.GetProperty("request").GetString());
            // System.Text.Json escapes ù and é in the server's answer, so the answer is ASCII and
            // its byte count equals its length.
            Assert.Contains("echo: O\\u00F9 est le caf\\u00E9? " + id, answer);
            Assert.Equal(answer, meta.GetProperty("response").GetString());
            int reqBytes = Encoding.UTF8.GetByteCount(body), resBytes = Encoding.UTF8.GetByteCount(answer);
            Assert.Equal(reqBytes.ToString(), meta.GetProperty("request_bytes").GetString());
            Assert.Equal(resBytes.ToString(), meta.GetProperty("response_bytes").GetString());
            // Token estimates are byte counts divided by 4 with integer division, so 103 bytes
            // gives 25; every meta value is a string.
            Assert.Equal((reqBytes / 4).ToString(), meta.GetProperty("est_req_tokens").GetString());
            Assert.Equal((resBytes / 4).ToString(), meta.GetProperty("est_res_tokens").GetString());
            Assert.True(long.Parse(meta.GetProperty("latency_ms").GetString()) >= 0);
            Assert.Equal("Playing", entry.GetProperty("state").GetString());
        }

        [Fact]
        public void AURLKeywordOrABodyKeyMakesARequestAIRelated()
        {
            string byUrl = Guid.NewGuid().ToString(), byBody = Guid.NewGuid().ToString(), neither = Guid.NewGuid().ToString();
            // A /status path with a note key has no AI marker; /api/generate counts by its path
            // alone, and a system key counts even on /status.
            Send(Server.BaseUrl + "/status?id=" + neither, "POST", "{\"note\":\"hello\"}");
            Send(Server.BaseUrl + "/api/generate?id=" + byUrl, "GET", null);
            Send(Server.BaseUrl + "/status?id=" + byBody, "POST", "{\"system\":\"hello\"}");

            Assert.Single(Game.Entries("ai_universal_network_stream", byUrl));
            // Entries are written in order, so the request with neither would stand before this one.
            Assert.Single(Game.Entries("ai_universal_network_stream", byBody));
            Assert.Empty(Game.Entries("ai_universal_network_stream", neither, 0));
        }

        [Fact]
        public void RedactionCoversEachKeyNameInAnyCaseAndKeepsTheRest()
        {
            string id = Guid.NewGuid().ToString();
            // monkey ends in key yet is kept, so names are matched whole and in any case; the id
            // and the #top fragment stay as sent.
            Send(Server.BaseUrl + "/v1/chat/completions?KEY=a&id=" + id + "&Api_Key=b&apikey=c&monkey=d&access_token=e&TOKEN=f#top", "POST", null);

            var entry = Assert.Single(Game.Entries("ai_universal_network_stream", id));
            Assert.Equal(Server.BaseUrl + "/v1/chat/completions?KEY=REDACTED&id=" + id
                + "&Api_Key=REDACTED&apikey=REDACTED&monkey=d&access_token=REDACTED&TOKEN=REDACTED#top",
                entry.GetProperty("meta").GetProperty("url").GetString());
        }
    }
}
