/*
 * Calls the Gemini REST API to list models and to request an annotation plan. FetchAvailableModels
 * goes through AnnotationAiNetwork. GenerateAnnotationPlanJson sends one prompt from
 * AutoDimensionGeometry.BuildDimensionPrompt to a model's generateContent endpoint and parses the
 * reply with AutoDimensionGeometry.ParseGeminiResponse. Both accept an explicit key or fall back
 * to GeminiCredentials, and both block the calling thread until a reply or the timeout.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Annotation
{
    /// <summary>
    /// Gemini REST client for the Revit AI annotation tool (auto-dimension
    /// planner).
    /// Uses v1beta `generateContent` on generativelanguage.googleapis.com.
    /// </summary>
    public static class GeminiClient
    {
        private const string BaseModelsUrl =
            "https://generativelanguage.googleapis.com/v1beta/models";

        /// <summary>
        /// Unlike GenerateAnnotationPlanJson, this method throws when there is no key, and errors
        /// from Models propagate to the caller.
        /// </summary>
        public static List<string> FetchAvailableModels(string? apiKey = null, int timeoutMs = 10000)
        {
            string key = apiKey ?? GeminiCredentials.GetApiKey()
                ?? throw new InvalidOperationException("A Gemini API key is required.");
            using var cts = new System.Threading.CancellationTokenSource(timeoutMs);
            return AnnotationAiNetwork.Models(key, cts.Token).GetAwaiter().GetResult();
        }

        public static (Dictionary<string, object?>? json, string? error) GenerateAnnotationPlanJson(
            string mode,
            Dictionary<string, object?> contextPayload,
            string modelName = "gemini-2.5-flash",
            double offsetMm = 600.0,
            string? apiKey = null,
            int timeoutMs = 25_000)
        {
            // An explicit apiKey, even an empty one, is used as given; only null falls back to the
            // stored key. A blank result ends with an error tuple.
            string? key = apiKey ?? GeminiCredentials.GetApiKey();
            if (string.IsNullOrWhiteSpace(key))
                return (null, "A Gemini API key is required.");

            // A listed name such as "models/gemini-2.5-flash" is reduced to "gemini-2.5-flash".
            // The pattern then admits only gemini- IDs made of letters, digits, dots, underscores
            // and hyphens before the ID goes into the URL path.
            string model = modelName.StartsWith("models/", StringComparison.Ordinal)
                ? modelName.Substring("models/".Length)
                : modelName;
            if (!Regex.IsMatch(model, "^gemini-[A-Za-z0-9._-]+$"))
                return (null, "Invalid Gemini model ID.");

            try
            {
                // One content with one text part carries the prompt, and the low temperature and
                // JSON MIME type ask the model for steady, JSON-only output.
                var payload = new Dictionary<string, object?>
                {
                    ["contents"] = new[]
                    {
                        new Dictionary<string, object?>
                        {
                            ["parts"] = new[]
                            {
                                new Dictionary<string, object?>
                                {
                                    ["text"] = AutoDimensionGeometry.BuildDimensionPrompt(
                                        mode, contextPayload, offsetMm)
                                }
                            }
                        }
                    },
                    ["generationConfig"] = new Dictionary<string, object?>
                    {
                        ["temperature"] = 0.1,
                        ["responseMimeType"] = "application/json"
                    }
                };
                string body = Json.ToJson(payload);

                // Each call creates its own client whose Timeout bounds the request, and an
                // expired timeout surfaces as an exception caught below.
                using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
                string url = BaseModelsUrl + "/" + Uri.EscapeDataString(model) + ":generateContent";
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                // The key travels in a request header, not in the query string.
                req.Headers.Add("x-goog-api-key", key);
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");

                using var resp = http.SendAsync(req).GetAwaiter().GetResult();
                // A failed status returns only the numeric code, and the response body is not
                // read.
                if (!resp.IsSuccessStatusCode)
                    return (null, "Gemini request failed (HTTP " + (int)resp.StatusCode + ").");
                string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var parsed = AutoDimensionGeometry.ParseGeminiResponse(text);
                return (parsed, parsed == null ? "Gemini returned invalid JSON." : null);
            }
            catch (Exception ex)
            {
                // Only the exception type name is reported, for example TaskCanceledException
                // after a timeout.
                return (null, "Gemini request failed: " + ex.GetType().Name);
            }
        }
    }
}
