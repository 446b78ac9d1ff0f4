// Stand-in for Google's Gemini REST API (v1beta): the model list and generateContent, as the add-in's
// Gemini clients call and parse them. Every answer is worked out from the request: the key header must be
// there, the model list honours pageSize, and a review is built from what the prompt and image carry.
// Listens on 127.0.0.1 only.
// Run: dotnet run --project stubs/Gemini [port]   (default 5088), then VELTAVEX_GEMINI_BASE_URL=http://127.0.0.1:5088
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Veltavex.Stubs
{
    public static class GeminiServer
    {
        /// <summary>The models this stand-in answers for, as the list call names them.</summary>
        private static readonly string[] Models = { "gemini-2.5-flash", "gemini-2.5-pro", "gemini-3-pro-preview" };

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5088;
            using var listener = Start(port);
            Console.WriteLine($"Gemini stand-in on http://127.0.0.1:{port}/ (Ctrl+C stops).");
            Task.Delay(-1).Wait();
        }

        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    try { Answer(context); } catch (Exception ex) { Reply(context, Error(500, ex.Message, "INTERNAL")); }
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url?.AbsolutePath ?? "";
            // Any non-blank key is accepted, and only the x-goog-api-key header is read; the real
            // service also takes the key from a key query parameter and rejects keys it does not
            // recognise.
            if (string.IsNullOrWhiteSpace(request.Headers["x-goog-api-key"]))
            {
                Reply(context, Error(403, "Method doesn't allow unregistered callers. Please use an API key.", "PERMISSION_DENIED"));
                return;
            }
            if (request.HttpMethod == "GET" && path.TrimEnd('/') == "/v1beta/models")
            {
                int size = int.TryParse(request.QueryString["pageSize"], out int n) && n > 0 ? n : 50;
                var list = new JsonArray(Models.Take(size).Select(m => (JsonNode)new JsonObject
                {
                    ["name"] = "models/" + m, ["displayName"] = m, ["supportedGenerationMethods"] = new JsonArray("generateContent", "countTokens"),
                }).ToArray());
                // No nextPageToken is returned, so a pageSize below the model count cuts the list
                // with no way to fetch the rest, whereas the real service pages on with that
                // token.
                Reply(context, (200, new JsonObject { ["models"] = list }));
                return;
            }
            const string action = ":generateContent";
            if (request.HttpMethod == "POST" && path.StartsWith("/v1beta/models/") && path.EndsWith(action))
            {
                string model = Uri.UnescapeDataString(path["/v1beta/models/".Length..^action.Length]);
                if (!Models.Contains(model))
                {
                    Reply(context, Error(404, $"models/{model} is not found for API version v1beta.", "NOT_FOUND"));
                    return;
                }
                using var reader = new System.IO.StreamReader(request.InputStream, Encoding.UTF8);
                // Only the parts of the first contents entry are read, so earlier turns, a system
                // instruction and generation settings are ignored, unlike the real service, which
                // uses the whole request.
                var parts = (JsonNode.Parse(reader.ReadToEnd())?["contents"]?[0]?["parts"] as JsonArray) ?? new JsonArray();
                string prompt = string.Concat(parts.Select(p => (string?)p?["text"] ?? ""));
                var image = parts.Select(p => p?["inline_data"] ?? p?["inlineData"]).FirstOrDefault(d => d != null);
                // The reply is picked by markers in the prompt text, not by the model, and any
                // other prompt gets a 400 below where the real service would answer it.
                JsonObject? answer = prompt.Contains("MAPPED_ANNOTATIONS:") ? QcReview(prompt, image) : prompt.Contains("\"dimension_groups\"") && prompt.Contains("Context: ") ? DimensionGroups(prompt) : null;
                if (answer == null)
                {
                    Reply(context, Error(400, "The stand-in answers only the prompts it knows (the QC review, the dimension plan).", "INVALID_ARGUMENT"));
                    return;
                }
                // The response carries no usageMetadata, which real responses include.
                Reply(context, (200, new JsonObject
                {
                    ["candidates"] = new JsonArray(new JsonObject
                    {
                        ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(new JsonObject { ["text"] = answer.ToJsonString() }) },
                        ["finishReason"] = "STOP",
                    }),
                    ["modelVersion"] = model,
                }));
                return;
            }
            Reply(context, Error(404, "Not found.", "NOT_FOUND"));
        }

        /// <summary>
        /// The dimension plan the Auto Dimension prompt asks for: per direction, one overall chain
        /// between the outermost walls of the context that run across it.
        /// </summary>
        private static JsonObject DimensionGroups(string prompt)
        {
            int start = prompt.IndexOf("Context: ", StringComparison.Ordinal) + "Context: ".Length;
            int end = prompt.IndexOf("\nUser instructions: ", start, StringComparison.Ordinal);
            var elements = (JsonNode.Parse(prompt[start..(end < 0 ? prompt.Length : end)])?["elements"] as JsonArray) ?? new JsonArray();
            var groups = new JsonArray();
            foreach (var (across, chain, side, axis) in new[] { ("Vertical", "Horizontal", "above", 0), ("Horizontal", "Vertical", "right", 1) })
            {
                var walls = elements.Where(e => (string?)e?["kind"] == "Wall" && (string?)e?["direction"] == across)
                    .OrderBy(e => (double)e!["line"]![axis]!).ToList();
                if (walls.Count < 2) continue;
                groups.Add(new JsonObject
                {
                    ["elements"] = new JsonArray((string?)walls[0]!["id"], (string?)walls[^1]!["id"]), ["direction"] = chain, ["side"] = side,
                    ["reference_mode"] = "overall", ["rationale"] = "Overall " + chain.ToLowerInvariant() + " extent",
                });
            }
            return new JsonObject { ["dimension_groups"] = groups };
        }

        /// <summary>
        /// The QC review the prompt's schema asks for: one issue per mapped annotation whose text is
        /// empty or a placeholder, and a report naming the view, the counts and the image size.
        /// </summary>
        private static JsonObject QcReview(string prompt, JsonNode? image)
        {
            string Field(string name) => prompt.Split('\n').FirstOrDefault(l => l.StartsWith(name + ": "))?[(name.Length + 2)..].Trim() ?? "";
            int start = prompt.IndexOf("MAPPED_ANNOTATIONS:", StringComparison.Ordinal) + "MAPPED_ANNOTATIONS:".Length;
            var annotations = (JsonNode.Parse(prompt[start..].Trim()) as JsonArray) ?? new JsonArray();
            string[] placeholders = { "TODO", "TBD", "XXX", "???", "LOREM" };
            var issues = new JsonArray();
            foreach (var item in annotations)
            {
                string text = ((string?)item?["text"] ?? "").Trim();
                bool empty = text.Length == 0, placeholder = placeholders.Any(p => text.ToUpperInvariant().Contains(p));
                if (!empty && !placeholder) continue;
                issues.Add(new JsonObject
                {
                    ["category"] = (string?)item?["category"] ?? "Annotations",
                    ["description"] = empty ? "Annotation has no text." : $"Annotation holds placeholder text \"{text}\".",
                    ["severity"] = empty ? "Medium" : "Low",
                    ["element_id"] = item?["id"]?.GetValue<long>(),
                });
            }
            var (width, height) = PngSize((string?)image?["data"]);
            return new JsonObject
            {
                ["report_markdown"] = $"## QC review: {Field("VIEW_NAME")} ({Field("VIEW_TYPE")})\n\n"
                    + $"- Annotations reviewed: {annotations.Count} of {Field("ANNOTATION_TOTAL")}\n- Issues: {issues.Count}\n- Image: {width} x {height} px",
                ["issues"] = issues,
            };
        }

        /// <summary>Width and height from a base64 PNG's header; 0 x 0 when there is none.</summary>
        private static (int, int) PngSize(string? base64)
        {
            try
            {
                byte[] png = Convert.FromBase64String(base64 ?? "");
                return png.Length >= 24 ? ((png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19], (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]) : (0, 0);
            }
            catch (FormatException) { return (0, 0); }
        }

        private static (int, JsonObject) Error(int code, string message, string status) =>
            (code, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status } });

        private static void Reply(HttpListenerContext context, (int Code, JsonObject Body) reply)
        {
            byte[] body = Encoding.UTF8.GetBytes(reply.Body.ToJsonString());
            context.Response.StatusCode = reply.Code;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
