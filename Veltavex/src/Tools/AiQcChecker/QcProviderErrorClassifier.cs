/*
 * Turns any exception from an AI provider call into a SafeProviderError with a category and a
 * user-facing message. For exceptions not already classified, the message comes from fixed wording
 * rather than the exception's own text. ClassifyException checks exception types in order and maps
 * HTTP status codes through ClassifyStatus. SafeErrorMessage returns only the resulting message.
 * IsRetryableProviderErrorCategory tells callers which categories can be retried.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Veltavex.Tools.AiQcChecker
{
    /// <summary>Classified provider error that can be surfaced safely to UI/tool output.</summary>
    public class SafeProviderError : Exception
    {
        public string Category { get; }
        public string UserMessage { get; }

        /// <summary>
        /// A blank category becomes "unexpected" and a blank message becomes a generic sentence.
        /// The base constructor receives the raw argument, so Exception.Message can stay blank
        /// while UserMessage holds the fallback.
        /// </summary>
        public SafeProviderError(string category, string userMessage)
            : base(userMessage)
        {
            Category = string.IsNullOrWhiteSpace(category) ? "unexpected" : category;
            UserMessage = string.IsNullOrWhiteSpace(userMessage)
                ? "The AI request failed before a valid response was returned."
                : userMessage;
        }
    }

    public sealed class HttpError : SafeProviderError
    {
        public int StatusCode { get; }

        /// <summary>
        /// Carries only the status code. ClassifyException replaces its "http" category by mapping
        /// that code.
        /// </summary>
        public HttpError(int statusCode, string message = "HTTP error")
            : base("http", message)
        {
            StatusCode = statusCode;
        }
    }

    public static class ProviderErrorClassifier
    {
        private static readonly HashSet<string> RetryableCategories =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "rate_limit",
                "service_unavailable",
                "timeout",
                "network"
            };

        /// <summary>
        /// Trims the category and ignores case, so " Timeout " is retryable, while "auth", "http"
        /// or a blank category is not.
        /// </summary>
        public static bool IsRetryableProviderErrorCategory(string category)
        {
            return !string.IsNullOrWhiteSpace(category) &&
                   RetryableCategories.Contains(category.Trim());
        }

        public static SafeProviderError ClassifyException(Exception exc, string provider = "AI provider")
        {
            // HttpError derives from SafeProviderError, so it must be tested first. In the other
            // order it would be returned with category "http" instead of having its code mapped.
            if (exc is HttpError httpError) return ClassifyStatus(httpError.StatusCode, provider);
            if (exc is SafeProviderError safe) return safe;

            if (exc is WebException web)
            {
                // A WebException carrying an HTTP response is classified by its status code.
                // Without a response, only a timeout status differs from the general "network"
                // case.
                if (web.Response is HttpWebResponse httpResponse)
                    return ClassifyStatus((int)httpResponse.StatusCode, provider);

                if (web.Status == WebExceptionStatus.Timeout)
                    return new SafeProviderError("timeout", $"{provider} timed out before returning a response.");

                return new SafeProviderError("network", $"Could not reach {provider}. Check network access or firewall policy and try again.");
            }

            // OperationCanceledException also covers its subclass TaskCanceledException, so
            // cancellations are reported as timeouts.
            if (exc is TimeoutException || exc is OperationCanceledException)
                return new SafeProviderError("timeout", $"{provider} timed out before returning a response.");

            // A null exception passes every type test above and leaves an empty message, so it
            // ends as "unexpected". The raw text is only searched for "timed out" and is never
            // shown to the user.
            var raw = exc?.Message ?? string.Empty;
            if (raw.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0)
                return new SafeProviderError("timeout", $"{provider} timed out before returning a response.");

            return new SafeProviderError("unexpected", "The AI request failed before a valid response was returned.");
        }

        /// <summary>
        /// For example, 503 maps to "service_unavailable", which is retryable, and 401 maps to
        /// "auth", which is not. An unlisted code such as 418 falls through to the generic "http"
        /// category.
        /// </summary>
        public static SafeProviderError ClassifyStatus(int code, string provider)
        {
            if (code == 401 || code == 403)
                return new SafeProviderError("auth", $"{provider} rejected the API key or blocked access for this project.");

            if (code == 404)
                return new SafeProviderError("model_not_found", $"The configured {provider} model was not found or is not available for this key.");

            if (code == 429)
                return new SafeProviderError("rate_limit", $"{provider} rate limit or quota was exceeded. Wait and try again.");

            if (code == 400 || code == 413 || code == 422)
                return new SafeProviderError("invalid_request", $"{provider} rejected the request payload. Try a smaller scope or a supported model.");

            if (code == 500 || code == 502 || code == 503 || code == 504)
                return new SafeProviderError("service_unavailable", $"{provider} is temporarily unavailable (HTTP {code}). Try again later.");

            return new SafeProviderError("http", $"{provider} request failed with HTTP {code}.");
        }

        public static string SafeErrorMessage(Exception exc, string provider = "AI provider")
        {
            return ClassifyException(exc, provider).UserMessage;
        }
    }
}
