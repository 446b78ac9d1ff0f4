/*
 * Calls the Gemini REST API through one shared HttpClient: AnalyzeImage posts an image and a
 * prompt to the configured model, and FetchAvailableModelsDetailed lists the available models.
 * Both send the key in the x-goog-api-key header. Each sets its own deadline with a
 * CancellationTokenSource because the client never times out. Payload building and response
 * parsing are delegated to QcRulesCore. AnalyzeImage reports failures by throwing, while the model
 * lookup catches its failures and returns the default model list with an error message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.AiQcChecker;

public sealed class GeminiModelFetchResult
{
    public List<string> Models { get; set; } = new List<string>();
    public bool UsedFallback { get; set; }
    public string ErrorMessage { get; set; }
}

public sealed class GeminiClient
{
    /// <summary>
    /// Each call's deadline comes from the token passed with it, since this client's timeout is
    /// infinite.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new HttpClient
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    /// <summary>
    /// Root of the Gemini REST calls. The setting VELTAVEX_GEMINI_BASE_URL (environment variable)
    /// points it at another server, such as the stand-in in stubs/Gemini; unset, Google's address
    /// is used.
    /// </summary>
    public static string ModelsUrl
    {
        get
        {
            string configured = Environment.GetEnvironmentVariable("VELTAVEX_GEMINI_BASE_URL");
            // Trailing slashes are trimmed so a configured root ending in '/' does not produce a
            // double slash before /v1beta/models.
            return (string.IsNullOrWhiteSpace(configured) ? "https://generativelanguage.googleapis.com" : configured.Trim().TrimEnd('/')) + "/v1beta/models";
        }
    }

    public string ApiKey { get; }
    public string Model { get; }
    public int TimeoutSeconds { get; }

    /// <summary>
    /// A blank model falls back to the default name, and timeouts below 5 seconds are raised to 5,
    /// so 2 becomes 5. A blank key throws.
    /// </summary>
    public GeminiClient(string apiKey, string model = "gemini-4-hydrogen", int timeoutSeconds = 60)
    {
        string key = (apiKey ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(key))
            throw new ArgumentException("Gemini API key is required.");
        ApiKey = key;
        Model = string.IsNullOrWhiteSpace(model) ? "gemini-4-hydrogen" : model.Trim();
        TimeoutSeconds = Math.Max(5, timeoutSeconds);
    }

    /// <summary>
    /// Blocks the calling thread until it gets a parsed response, a cancellation or a timeout.
    /// isCancelled is polled before sending and again after the body is read, so a late
    /// cancellation discards the result.
    /// </summary>
    public IDictionary<string, object> AnalyzeImage(string imageBase64, string prompt, string mimeType = "image/png", Func<bool> isCancelled = null)
    {
        if (isCancelled != null && isCancelled())
            throw new OperationCanceledException("Analysis request was cancelled.");

        byte[] payloadBytes = QcRulesCore.BuildGeminiPayload(imageBase64, prompt, mimeType);
        // The model name is escaped as a single path segment before ":generateContent" is
        // appended.
        string escapedModel = Uri.EscapeDataString(Model);
        string url = ModelsUrl + "/" + escapedModel + ":generateContent";

        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
        {
            request.Headers.Add("x-goog-api-key", ApiKey);
            request.Content = new ByteArrayContent(payloadBytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };

            // requestCts carries user cancellation and timeoutCts the deadline. The linked token
            // stops the send when either fires, and keeping them separate lets the catch tell
            // which one did.
            using (CancellationTokenSource requestCts = new CancellationTokenSource())
            using (CancellationTokenSource timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(TimeoutSeconds)))
            using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(requestCts.Token, timeoutCts.Token))
            {
                // Pump-friendly cancellation: loop on a 100 ms slice and honour
                // the isCancelled delegate.
                Task<HttpResponseMessage> sendTask = SharedHttpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, linkedCts.Token);
                while (!sendTask.IsCompleted)
                {
                    if (isCancelled != null && isCancelled())
                    {
                        requestCts.Cancel();
                        break;
                    }
                    // Waits for the send or a 100 ms delay, whichever finishes first, then loops
                    // to poll isCancelled again.
                    Task.WhenAny(sendTask, Task.Delay(100)).GetAwaiter().GetResult();
                }

                HttpResponseMessage response;
                try
                {
                    // After a cancellation break this still waits for the send task, which then
                    // ends in OperationCanceledException.
                    response = sendTask.GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    // User cancellation is checked before the timeout, so if both fired the caller
                    // sees a cancellation. A cancellation from neither source is rethrown
                    // unchanged.
                    if (requestCts.IsCancellationRequested || (isCancelled != null && isCancelled()))
                        throw new OperationCanceledException("Analysis request was cancelled.");
                    if (timeoutCts.IsCancellationRequested)
                        throw new TimeoutException($"Google Gemini timed out after {TimeoutSeconds}s before returning a response.");
                    throw;
                }

                using (response)
                {
                    // Non-success statuses throw HttpError carrying only the numeric code, and the
                    // body is not read.
                    if (!response.IsSuccessStatusCode)
                        throw new HttpError((int)response.StatusCode, "HTTP error");
                    string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (isCancelled != null && isCancelled())
                        throw new OperationCanceledException("Analysis request was cancelled.");
                    return QcRulesCore.ParseGeminiResponse(body);
                }
            }
        }
    }

    /// <summary>
    /// An explicit apiKey is used as given, even if empty; only null falls back to
    /// AiCredentialStore.GetApiKey for the default provider. A missing key, timeout, HTTP error or
    /// parse failure returns a fresh copy of QcRulesCore.DefaultModels with UsedFallback set,
    /// instead of throwing.
    /// </summary>
    public static GeminiModelFetchResult FetchAvailableModelsDetailed(string apiKey = null, int timeoutSeconds = 10)
    {
        string key = (apiKey ?? AiCredentialStore.GetApiKey() ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(key))
        {
            return new GeminiModelFetchResult
            {
                Models = new List<string>(QcRulesCore.DefaultModels),
                UsedFallback = true,
                ErrorMessage = "Gemini API key is not configured."
            };
        }

        // Timeouts under 3 seconds are raised to 3. Only the first page, of up to 100 models, is
        // requested.
        int timeout = Math.Max(3, timeoutSeconds);
        try
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, ModelsUrl + "?pageSize=100"))
            {
                request.Headers.Add("x-goog-api-key", key);
                using (CancellationTokenSource timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeout)))
                {
                    HttpResponseMessage response;
                    try
                    {
                        // Only a cancellation caused by the deadline becomes TimeoutException,
                        // which the outer catch then turns into the fallback result.
                        response = SharedHttpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeoutCts.Token).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
                    {
                        throw new TimeoutException($"Google Gemini model lookup timed out after {timeout}s.");
                    }

                    using (response)
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new HttpError((int)response.StatusCode, "HTTP error");
                        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        return new GeminiModelFetchResult
                        {
                            Models = QcRulesCore.ParseGeminiModelsResponse(body),
                            UsedFallback = false,
                            ErrorMessage = null
                        };
                    }
                }
            }
        }
        catch (Exception ex)
        {
            return new GeminiModelFetchResult
            {
                Models = new List<string>(QcRulesCore.DefaultModels),
                UsedFallback = true,
                ErrorMessage = ProviderErrorClassifier.SafeErrorMessage(ex, "Google Gemini")
            };
        }
    }

    /// <summary>
    /// UsedFallback and ErrorMessage are dropped, so callers cannot tell the default list from a
    /// live one.
    /// </summary>
    public static List<string> FetchAvailableModels(string apiKey = null, int timeoutSeconds = 10)
    {
        return FetchAvailableModelsDetailed(apiKey, timeoutSeconds).Models;
    }
}
