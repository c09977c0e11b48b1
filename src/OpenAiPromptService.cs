/*
 * Prompts for an OpenAI-compatible chat endpoint (base URL, key and model from settings): plain
 * chat, writing polish and the back-translation check. Each call gives null when the endpoint
 * fails or answers in another form.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CornerTranslator
{
    public static class OpenAiPromptService
    {
        /// <summary>
        /// Posts {model, messages} to the base URL, with trailing slashes trimmed and
        /// /chat/completions appended, and returns the first choice's message text, trimmed. A
        /// non-success status gives null. Network, parse and shape errors are not caught here but
        /// thrown, and AskJsonAsync turns them into null.
        /// </summary>
        public static async Task<string?> ChatAsync(HttpClient http, string baseUrl, string apiKey, string model, JsonArray messages, CancellationToken ct)
        {
            var body = new JsonObject { ["model"] = model, ["messages"] = messages };
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/chat/completions")
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            // A blank key sends no Authorization header, so endpoints that need none still work.
            if (!string.IsNullOrWhiteSpace(apiKey)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            return json?["choices"]?[0]?["message"]?["content"]?.GetValue<string>()?.Trim();
        }

        /// <summary>
        /// Builds the two-message conversation: the system instruction first, then the user text.
        /// </summary>
        public static JsonArray Messages(string system, string user) => new JsonArray
        {
            new JsonObject { ["role"] = "system", ["content"] = system },
            new JsonObject { ["role"] = "user", ["content"] = user }
        };

        /// <summary>
        /// Wraps ChatAsync for the prompts that expect a JSON answer. The filter turns HTTP, JSON
        /// and shape errors and timeouts into null. A TaskCanceledException from the caller's own
        /// token is not caught, so cancellation still reaches the caller.
        /// </summary>
        private static async Task<JsonNode?> AskJsonAsync(HttpClient http, string baseUrl, string apiKey, string model, string system, string user, CancellationToken ct)
        {
            try
            {
                string? reply = await ChatAsync(http, baseUrl, apiKey, model, Messages(system, user), ct).ConfigureAwait(false);
                if (reply == null) return null;
                // Slices from the first { to the last } to drop prose or code fences around the
                // object. For example, a reply of ```json {"back":"hi"} ``` parses as
                // {"back":"hi"}. A reply without a brace pair gives null.
                int start = reply.IndexOf('{'), end = reply.LastIndexOf('}');
                return start >= 0 && end > start ? JsonNode.Parse(reply.Substring(start, end - start + 1)) : null;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is JsonException || ex is InvalidOperationException || ex is TaskCanceledException && !ct.IsCancellationRequested) { return null; }
        }

        /// <summary>Corrects the translated text in the given style (Casual, Formal or Academic).</summary>
        public static async Task<(string Original, bool Available, string Corrected)?> PolishWritingAsync(HttpClient http, string baseUrl, string apiKey, string model, string source, string text, string style, CancellationToken ct)
        {
            var json = await AskJsonAsync(http, baseUrl, apiKey, model,
                "Polish the user's text in a " + style + " style, keeping its meaning. Answer only with JSON {\"corrected\": string, \"changed\": bool}.",
                "Source: " + source + "\nText: " + text, ct).ConfigureAwait(false);
            try
            {
                string? corrected = json?["corrected"]?.GetValue<string>();
                if (corrected == null) return null;
                // Uses the model's changed flag when it is present; otherwise it compares strings.
                // For example, text "teh cat" corrected to "the cat" with no flag gives Available
                // true. A changed value that is not a bool throws and is caught as null.
                return (text, json?["changed"]?.GetValue<bool>() ?? corrected != text, corrected);
            }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>Translates the output back into the source language and reports whether the meaning drifted.</summary>
        public static async Task<(string Clean, bool HasIssues)?> TranslateBackAsync(HttpClient http, string baseUrl, string apiKey, string model, string output, string targetLang, string sourceLang, CancellationToken ct)
        {
            // Only the output goes to the model, so the check works from the translated text
            // alone, without the original source.
            var json = await AskJsonAsync(http, baseUrl, apiKey, model,
                "Translate the user's " + targetLang + " text back into " + sourceLang + ". Answer only with JSON {\"back\": string, \"issues\": bool}, issues meaning the text reads wrongly or unnaturally.",
                output, ct).ConfigureAwait(false);
            try
            {
                string? back = json?["back"]?.GetValue<string>();
                if (back == null) return null;
                // A missing issues key counts as no issues. The back text is trimmed again because
                // it comes from the parsed JSON, not from the already trimmed reply.
                return (back.Trim(), json?["issues"]?.GetValue<bool>() ?? false);
            }
            catch (InvalidOperationException) { return null; }
        }
    }
}
