using System;
using System.Collections.Generic;
using System.Linq;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Tools;

namespace Veltavex.Shared.Studio
{
    /// <summary>
    /// Routes what a studio page posts to its tool handler, without WPF, so that
    /// StudioWebViewWindow, the example host and the tests share it:
    /// {action:'studio_action', tool, sub_action, payload, callback?},
    /// {cmd:'tool_action', sub_action (or subAction), payload, callback?} (without payload, the message's own
    /// other keys are the payload), {cmd:'open_classic'}, the master guide's {cmd:'launch_tool', toolId},
    /// the credential messages, and veltavex:// or revit:// links. A handler runs on the Revit
    /// thread (ctx.InvokeOnRevit) and its JSON reply goes back to the page through
    /// StudioRouter.BuildWebViewJsCallbackScript; a reply's "script" is run and its
    /// "reload_html" (or a reply that is itself a page) replaces the page. A message naming another
    /// tool, and launch_tool, pass AccessControl for that tool first, as the ribbon does.
    /// </summary>
    public sealed class StudioWebMessageRouter
    {
        private readonly ToolLaunchContext _context;
        private readonly Action<string> _executeScript;
        private readonly Action<string, IDictionary<string, object>> _reloadHtml;
        private readonly Action _openClassic;

        public StudioWebMessageRouter(
            ToolLaunchContext context,
            IStudioToolHandler handler,
            Action<string> executeScript,
            Action<string, IDictionary<string, object>> reloadHtml = null,
            Action openClassic = null)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            Handler = handler;
            _executeScript = executeScript ?? (_ => { });
            _reloadHtml = reloadHtml;
            _openClassic = openClassic;
        }

        /// <summary>The handler of the page; messages naming another registered tool go to that tool.</summary>
        public IStudioToolHandler Handler { get; }

        /// <summary>Handles one message posted by the page (a JSON text or a studio link).</summary>
        public void HandleWebMessage(string message)
        {
            string text = (message ?? string.Empty).Trim();
            // A message posted as a JSON string literal (postMessage of JSON.stringify output
            // read as JSON) is unwrapped first.
            if (text.StartsWith("\"", StringComparison.Ordinal))
            {
                try { text = (Json.Parse(text) as string ?? string.Empty).Trim(); } catch (FormatException) { return; }
            }
            var route = StudioRouter.ParseVeltavexUri(text);
            if (route != null)
            {
                HandleRoute(route);
                return;
            }
            var secure = StudioRouter.HandleSecureWebViewPostMessage(text);
            if (PyText.Truthy(secure["handled"]))
            {
                secure.Remove("payload");
                _executeScript(StudioRouter.BuildWebViewJsCallbackScript("__veltavexOnCredentialResult", secure));
                return;
            }
            if (!(secure.TryGetValue("payload", out var raw) && raw is IDictionary<string, object> msg)) return;
            string command = Text(msg, "cmd");
            if (command.Length == 0) command = Text(msg, "action");
            switch (command)
            {
                case "open_classic":
                    _openClassic?.Invoke();
                    return;
                case "tool_action":
                case "studio_action":
                    string subAction = Text(msg, "sub_action");
                    if (subAction.Length == 0) subAction = Text(msg, "subAction");
                    Dispatch(Text(msg, "tool"), subAction,
                        msg.TryGetValue("payload", out var payload) ? payload as IDictionary<string, object>
                            : msg.Where(p => p.Key is not ("action" or "cmd" or "tool" or "sub_action" or "subAction" or "callback")).ToDictionary(p => p.Key, p => p.Value),
                        Text(msg, "callback"));
                    return;
                case "launch_tool":
                    string toolId = Text(msg, "toolId");
                    if (Veltavex.Core.AccessControl.IsToolAuthorized(toolId, out var refusal, null))
                        _context.InvokeOnRevit(app => ToolRegistry.TryLaunch(toolId, app, _context.RunOnRevitThread));
                    else Reply(Failure(refusal), Text(msg, "callback"));
                    return;
            }
        }

        /// <summary>
        /// A link names its action by "cmd" (revit://veltavex?cmd=focus&amp;ids=1,2), by
        /// cmd=tool_action with "sub_action", or by its first path part (veltavex://focus/1,2).
        /// The query (secrets already stripped) and the ids form the payload.
        /// </summary>
        private void HandleRoute(StudioUriRoute route)
        {
            route.Query.TryGetValue("cmd", out var cmd);
            string action = !string.IsNullOrWhiteSpace(cmd) ? cmd.Trim() : route.Action == "veltavex" ? string.Empty : route.Action;
            if (action == "tool_action" && route.Query.TryGetValue("sub_action", out var sub)) action = sub.Trim();
            if (action == "set_ui_language")
            {
                ThemeShell.SetUiLanguage(route.Query.TryGetValue("lang", out var lang) ? lang : "tr");
                return;
            }
            if (action is "open_classic" or "toggle_classic" or "toggle_classic_wpf")
            {
                _openClassic?.Invoke();
                return;
            }
            if (action.Length == 0) return;
            var payload = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var pair in route.Query.Where(p => p.Key != "cmd" && p.Key != "sub_action")) payload[pair.Key] = pair.Value;
            payload["ids"] = string.Join(",", route.ElementIds);
            payload["element_ids"] = route.ElementIds.Cast<object>().ToList();
            Dispatch(string.Empty, action, payload, string.Empty);
        }

        private void Dispatch(string tool, string subAction, IDictionary<string, object> payload, string callback)
        {
            var handler = Handler;
            if (tool.Length > 0 && StudioRouter.TryGetHandler(tool, out var named) && named != null
                && (handler == null || !string.Equals(named.ToolId, handler.ToolId, StringComparison.OrdinalIgnoreCase)))
            {
                if (!Veltavex.Core.AccessControl.IsToolAuthorized(tool, out var refusal, null))
                {
                    Reply(Failure(refusal), callback);
                    return;
                }
                handler = named;
            }
            if (handler == null) return;
            payload ??= new Dictionary<string, object>(StringComparer.Ordinal);
            _context.InvokeOnRevit(() =>
            {
                string reply;
                try
                {
                    reply = handler.ExecuteStudioAction(_context, string.IsNullOrEmpty(subAction) ? "run" : subAction, payload);
                }
                catch (ArgumentException) when (subAction == "select" && payload.TryGetValue("element_ids", out var raw) && raw is List<object> ids)
                {
                    // The handler takes no select (it refuses the action): the link's select sets the Revit selection itself.
                    _context.UiDoc.Selection.SetElementIds(ids.Select(id => Ids.Create(id)).ToList());
                    reply = Json.Dumps(new Dictionary<string, object> { ["ok"] = true, ["message"] = ids.Count + (ThemeShell.GetUiLanguage() == "en" ? " element(s) selected in Revit." : " eleman Revit'te seçildi.") });
                }
                catch (Exception ex)
                {
                    reply = Failure(Transactions.OperationFailureMessage(ex));
                }
                Reply(reply, callback);
            });
        }

        private void Reply(string reply, string callback)
        {
            object parsed;
            try { parsed = string.IsNullOrWhiteSpace(reply) ? null : Json.Parse(reply); }
            catch (FormatException) { parsed = new Dictionary<string, object> { ["ok"] = true, [reply.TrimStart().StartsWith("<", StringComparison.Ordinal) ? "reload_html" : "message"] = reply }; }
            if (parsed is IDictionary<string, object> result)
            {
                if (result.TryGetValue("reload_html", out var html) && html is string page && page.Length > 0)
                {
                    _reloadHtml?.Invoke(page, result.TryGetValue("ui_state", out var state) ? state as IDictionary<string, object> : null);
                    result.Remove("reload_html");
                }
                if (result.TryGetValue("script", out var script) && script is string js && js.Length > 0)
                    _executeScript(js);
            }
            _executeScript(StudioRouter.BuildWebViewJsCallbackScript(callback, parsed ?? new Dictionary<string, object>()));
        }

        private static string Failure(string message) => Json.Dumps(new Dictionary<string, object>
        {
            ["handled"] = true, ["ok"] = false, ["message"] = message, ["status_message_tr"] = message,
        });

        private static string Text(IDictionary<string, object> map, string key)
            => map.TryGetValue(key, out var value) && value != null ? TurkishText.ToUnicode(value).Trim() : string.Empty;
    }
}
