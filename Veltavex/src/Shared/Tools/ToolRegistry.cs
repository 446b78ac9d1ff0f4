/*
 * Launches Revit tools. ToolLaunchContext records the active document when it is built. It runs
 * work directly or through an optional Revit-thread dispatcher, after checking that the same
 * document is still active. It also carries progress and cancellation callbacks that a scope can
 * replace for a while. ToolRegistry scans the executing assembly by reflection on first use,
 * creates each concrete IVeltavexTool type, and files it under several keys in an exact and a
 * normalized dictionary, both guarded by SyncRoot. TryLaunch chooses Studio or classic WPF and
 * falls back to classic when Studio throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Veltavex.Shared.Tools;

/// <summary>
/// Bir tool başlatılırken taşınan Revit bağlamı: başlatma anındaki proje snapshot'ı,
/// Revit thread'ine yönlendirme, ilerleme ve iptal kanalları.
/// </summary>
public sealed class ToolLaunchContext
{
    /// <summary>
    /// These fields are set once in the constructor and are what ValidateActiveDocument compares
    /// against, so later changes to the active project cannot move this context.
    /// </summary>
    private readonly UIDocument? _originUiDocument;
    private readonly Document? _originDocument;

    public UIApplication UiApp { get; }
    /// <summary>
    /// Launch edildiğindeki proje snapshot'ı. Aktif proje yeniden yazılınca
    /// çalışan command yanlış projeye yazmaz.
    /// </summary>
    public UIDocument? UiDoc => _originUiDocument;
    public Document? Doc => _originDocument;

    /// <summary>
    /// These return the same launch-time snapshot as Doc and UiDoc, not the currently active
    /// document.
    /// </summary>
    public Document? Document => Doc;
    public UIDocument? UiDocument => UiDoc;
    public Action<Action>? RunOnRevitThread { get; }
    public bool IsShiftClick { get; }

    /// <summary>Modal/studio arayüzü tarafından kurulan ilerleme kanalı.</summary>
    public Action<int, int, string?>? ProgressReporter { get; set; }

    /// <summary>
    /// Modal arayüzdeki "Durdur" düğmesinden gelen iptal sinyali.
    /// </summary>
    public Func<bool>? CancellationCheck { get; set; }

    /// <summary>
    /// A missing check reads as not cancelled, and an exception thrown by the check is also treated
    /// as not cancelled.
    /// </summary>
    public bool IsCancelled
    {
        get
        {
            try { return CancellationCheck?.Invoke() == true; }
            catch { return false; }
        }
    }

    /// <summary>
    /// İptal istenmişse OperationCanceledException fırlatır.
    /// </summary>
    public void ThrowIfCancelled(string? message = null)
    {
        if (IsCancelled)
            throw new OperationCanceledException(string.IsNullOrWhiteSpace(message) ? "İşlem kullanıcı tarafından durduruldu." : message);
    }

    /// <summary>
    /// Cancellation is checked before and after the reporter runs. Values are clamped so total is
    /// never zero; for example (-3, 0) is reported as (0, 1). Exceptions from the reporter are
    /// swallowed, and with no reporter only the first check runs.
    /// </summary>
    public void ReportProgress(int current, int total, string? phase = null)
    {
        ThrowIfCancelled();
        var reporter = ProgressReporter;
        if (reporter == null) return;
        try { reporter(Math.Max(0, current), Math.Max(1, total), phase); } catch { }
        // This second check catches a stop that was requested while the reporter callback ran.
        ThrowIfCancelled();
    }

    /// <summary>
    /// Alt hizmetlerde kullanılmak üzere geçici progress/cancel kapsamı kurar.
    /// Scope bitince önceki değerler geri yüklenir.
    /// </summary>
    public IDisposable PushProgressScope(Action<int, int, string?>? reporter, Func<bool>? cancellationCheck = null)
    {
        // The caller must dispose the scope, and nested scopes must be disposed in reverse order.
        // If the outer scope A (R0 to R1) is disposed before the inner scope B (R1 to R2), B's
        // Dispose puts back R1 and leaves it in place.
        return new ProgressScope(this, reporter, cancellationCheck);
    }

    private sealed class ProgressScope : IDisposable
    {
        private readonly ToolLaunchContext _context;
        private readonly Action<int, int, string?>? _previousReporter;
        private readonly Func<bool>? _previousCancelCheck;
        private bool _disposed;

        public ProgressScope(ToolLaunchContext context, Action<int, int, string?>? reporter, Func<bool>? cancellationCheck)
        {
            _context = context;
            _previousReporter = context.ProgressReporter;
            _previousCancelCheck = context.CancellationCheck;
            // The reporter is replaced even when it is null, which silences progress. A null
            // cancellation check leaves the current check in place, but Dispose still restores the
            // saved one.
            context.ProgressReporter = reporter;
            if (cancellationCheck != null)
                context.CancellationCheck = cancellationCheck;
        }

        public void Dispose()
        {
            // This guard stops a second Dispose from overwriting values that a later scope has
            // installed since.
            if (_disposed) return;
            _disposed = true;
            _context.ProgressReporter = _previousReporter;
            _context.CancellationCheck = _previousCancelCheck;
        }
    }

    /// <summary>
    /// Revit's own window handle is preferred, then the current process's main window handle, and
    /// zero if both fail.
    /// </summary>
    public nint MainWindowHandle
    {
        get
        {
            try
            {
                if (UiApp != null && UiApp.MainWindowHandle != IntPtr.Zero)
                    return UiApp.MainWindowHandle;
            }
            catch { }

            try
            {
                return System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }
    }

    public ToolLaunchContext(UIApplication uiApp, Action<Action>? runOnRevitThread = null, bool isShiftClick = false)
    {
        UiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
        // Snapshot at launch. The UI may arrive later on the Revit main thread; at that
        // point the application's active document may belong to another project.
        _originUiDocument = uiApp.ActiveUIDocument;
        // Both snapshots stay null when no project was active at launch.
        _originDocument = _originUiDocument?.Document;
        RunOnRevitThread = runOnRevitThread;
        IsShiftClick = isShiftClick;
    }

    /// <summary>
    /// Validation runs inside the dispatched delegate, so it checks the document that is active
    /// when the work actually runs on the Revit thread. Without a dispatcher the work runs
    /// synchronously on the caller's thread, and a null action is ignored.
    /// </summary>
    public void InvokeOnRevit(Action<UIApplication> action)
    {
        if (action == null) return;
        if (RunOnRevitThread != null)
            RunOnRevitThread(() =>
            {
                ValidateActiveDocument();
                action(UiApp);
            });
        else
        {
            ValidateActiveDocument();
            action(UiApp);
        }
    }

    public void InvokeOnRevit(Action action)
    {
        if (action == null) return;
        if (RunOnRevitThread != null)
            RunOnRevitThread(() =>
            {
                ValidateActiveDocument();
                action();
            });
        else
        {
            ValidateActiveDocument();
            action();
        }
    }

    /// <summary>Aktif projenin aynı olduğunu doğrular ve SHIFT durumu verilen yeni bir bağlam döner.</summary>
    public ToolLaunchContext WithShiftClick(bool isShiftClick)
    {
        // The constructor takes a fresh snapshot of the active document, so validating first makes
        // the new snapshot the same project. The new context starts with no progress reporter or
        // cancellation check.
        ValidateActiveDocument();
        return new ToolLaunchContext(UiApp, RunOnRevitThread, isShiftClick);
    }

    /// <summary>
    /// Aktif projenin tool'un başlatıldığı proje olduğunu doğrular; değilse
    /// yanlış projeye yazmamak için InvalidOperationException fırlatır.
    /// <see cref="InvokeOnRevit(System.Action)"/> tarafından çağrılır.
    /// </summary>
    public void ValidateActiveDocument()
    {
        // Cases: with no origin, it passes only while no document is active. With an origin, it
        // throws if that document is no longer valid, if nothing is active, or if a different
        // document is active.
        var current = UiApp.ActiveUIDocument?.Document;
        if (_originDocument == null)
        {
            if (current != null) throw new InvalidOperationException("The active project changed. Reopen the tool in the intended project.");
            return;
        }
        if (!_originDocument.IsValidObject || current == null || !current.Equals(_originDocument))
            throw new InvalidOperationException("This tool belongs to another or closed project. Activate its original project or reopen the tool.");
    }
}

public static class ToolRegistry
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Keys here are trimmed ids compared case-insensitively, while NormalizedTools uses the
    /// letters-and-digits form. One tool instance usually sits under several keys.
    /// </summary>
    private static readonly Dictionary<string, IVeltavexTool> ExactTools = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, IVeltavexTool> NormalizedTools = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Discovery runs only after this flag has been set.
    /// </summary>
    private static bool _discovered;
    /// <summary>
    /// Once this is true, classic WPF is forced whatever the environment variable says.
    /// </summary>
    private static bool _forceClassicWpfMode;

    /// <summary>
    /// Bu Revit oturumu için klasik WPF arayüzünü zorunlu açar.
    /// </summary>
    public static void SetForceClassicWpfMode(bool enabled = true)
    {
        // The process-wide variable is written here and read back by ShouldForceClassicWpf.
        _forceClassicWpfMode = enabled;
        // Ayrıca process env olarak da işaretle ki diğer bileşenler aynı kararı okuyabilsin.
        try { Environment.SetEnvironmentVariable("VELTAVEX_UI_MODE", enabled ? "classic" : "studio"); } catch { }
    }

    public static bool ShouldForceClassicWpf()
    {
        if (_forceClassicWpfMode) return true;
        try
        {
            // The value is trimmed and lowercased, so " WPF " becomes "wpf" and forces classic
            // mode. An unset or unrecognised value, such as "studio", gives false.
            var env = (Environment.GetEnvironmentVariable("VELTAVEX_UI_MODE") ?? string.Empty).Trim().ToLowerInvariant();
            return env is "classic" or "wpf" or "legacy" or "0" or "false";
        }
        catch { return false; }
    }

    /// <summary>Klavye modifier'larında SHIFT basılı mı?</summary>
    public static bool IsShiftPressed()
    {
        // This reads the WPF keyboard modifier state at call time, and any failure counts as Shift
        // not pressed.
        try { return (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift; }
        catch { return false; }
    }

    /// <summary>
    /// Normal tool başlatıcısı için Studio / WPF kararı: klasik mod zorlanmamışsa ve
    /// SHIFT basılı değilse Studio açılır.
    /// </summary>
    public static bool ShouldLaunchWebViewStudio(bool? shiftPressed = null)
        => !ShouldForceClassicWpf() && !(shiftPressed ?? IsShiftPressed());

    /// <summary>
    /// Klasik WPF arayüzünün açılıp açılmayacağını döner.
    /// </summary>
    public static bool ShouldOpenClassicWpf(bool? shiftPressed = null)
        => !ShouldLaunchWebViewStudio(shiftPressed);

    /// <summary>
    /// Registering a key that already exists overwrites it. Register does not trigger discovery, so
    /// the first lookup afterwards can overwrite these keys with a freshly reflected instance of a
    /// type that uses the same id.
    /// </summary>
    public static void Register(IVeltavexTool tool, params string[] aliases)
    {
        if (tool == null) return;
        lock (SyncRoot)
        {
            RegisterInternal(tool.ToolId, tool);
            if (aliases != null)
                foreach (var alias in aliases)
                    RegisterInternal(alias, tool);
        }
    }

    public static IReadOnlyCollection<IVeltavexTool> GetAllTools()
    {
        EnsureDiscovered();
        lock (SyncRoot)
        {
            // Distinct collapses the instances that are stored under several keys.
            return ExactTools.Values.Distinct().ToList();
        }
    }

    public static IReadOnlyCollection<string> GetRegisteredToolIds()
    {
        EnsureDiscovered();
        lock (SyncRoot)
        {
            // The list includes aliases, attribute ids and class-name keys, not only ToolId
            // values.
            return ExactTools.Keys.ToList();
        }
    }

    public static IVeltavexTool? GetTool(string? toolId)
    {
        return TryGetTool(toolId, out var tool) ? tool : null;
    }

    /// <summary>
    /// Lookup tries the trimmed key exactly, then its normalized form, then rescans the assembly
    /// and tries both again. For example, " Solve.Wall-Area " misses exactly but normalizes to
    /// "solvewallarea", which matches "solve.wall_area".
    /// </summary>
    public static bool TryGetTool(string? toolId, out IVeltavexTool? tool)
    {
        tool = null;
        if (string.IsNullOrWhiteSpace(toolId)) return false;

        EnsureDiscovered();

        var key = toolId.Trim();
        lock (SyncRoot)
        {
            if (ExactTools.TryGetValue(key, out tool) && tool != null) return true;

            var normalized = NormalizeToolKey(key);
            if (NormalizedTools.TryGetValue(normalized, out tool) && tool != null) return true;
        }

        // This runs outside the lock. Each miss creates every tool type again and overwrites
        // existing entries with the new instances.
        DiscoverFromAssembly(Assembly.GetExecutingAssembly());

        lock (SyncRoot)
        {
            if (ExactTools.TryGetValue(key, out tool) && tool != null) return true;

            var normalized = NormalizeToolKey(key);
            if (NormalizedTools.TryGetValue(normalized, out tool) && tool != null) return true;
        }

        return false;
    }

    public static bool TryLaunch(string? toolId, ToolLaunchContext context)
    {
        // Returns false only for a null context or an unknown tool. Once a tool is found it
        // returns true, or lets an exception from LaunchClassic propagate.
        if (context == null || !TryGetTool(toolId, out var tool) || tool == null) return false;

        // SHIFT ile başlatılan komutlar klasik WPF arayüzüne, diğerleri Studio'ya gider.
        if (ShouldLaunchWebViewStudio(context.IsShiftClick ? true : null))
        {
            // IsShiftClick true passes true and selects classic mode. False passes null, so the
            // live keyboard state is read at this point.
            try
            {
                tool.LaunchStudio(context);
                return true;
            }
            catch (Exception ex)
            {
                // Studio açılamazsa kullanıcı bilgilendirilir ve klasik arayüze düşülür.
                TaskDialog.Show(
                    "Veltavex Studio",
                    "Studio arayüzü açılamadı. Klasik arayüz açılacak.\n\n" + ex.Message);
            }
        }

        // Reached when classic mode is chosen or when LaunchStudio threw and the dialog has been
        // shown.
        tool.LaunchClassic(context);
        return true;
    }
    /// <summary>
    /// Without an explicit flag, Shift is read from the keyboard when this is called. The context
    /// built here snapshots the document active at that moment.
    /// </summary>
    public static bool TryLaunch(string? toolId, UIApplication? uiApp, Action<Action>? runOnRevitThread = null, bool? isShiftClick = null)
    {
        if (uiApp == null) return false;

        var shiftClick = isShiftClick ?? IsShiftPressed();
        var context = new ToolLaunchContext(uiApp, runOnRevitThread, shiftClick);
        return TryLaunch(toolId, context);
    }

    /// <summary>
    /// The flag is set before the scan. A tool constructor that calls back into the registry on the
    /// same thread then returns here at once instead of recursing, because the lock is reentrant
    /// for the thread that holds it.
    /// </summary>
    private static void EnsureDiscovered()
    {
        if (_discovered) return;

        lock (SyncRoot)
        {
            if (_discovered) return;

            _discovered = true;

            DiscoverFromAssembly(Assembly.GetExecutingAssembly());
        }
    }

    private static void DiscoverFromAssembly(Assembly assembly)
    {
        if (assembly == null) return;

        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Yüklenebilen tipler ile devam et.
            types = ex.Types.Where(t => t != null).Cast<Type>().ToArray()!;
        }
        catch
        {
            // Any other failure skips the whole assembly and registers nothing.
            return;
        }
        var interfaceType = typeof(IVeltavexTool);

        foreach (var type in types)
        {
            // Activator.CreateInstance needs a public parameterless constructor. Types without one
            // throw and are skipped by the catch below.
            if (type == null || type.IsAbstract || type.IsInterface || !interfaceType.IsAssignableFrom(type))
                continue;

            try
            {
                // Attributes declared on base classes are not included.
                var attrs = type.GetCustomAttributes<VeltavexToolAttribute>(false).ToList();
                if (Activator.CreateInstance(type) is not IVeltavexTool tool)
                    continue;

                lock (SyncRoot)
                {
                    if (!string.IsNullOrWhiteSpace(tool.ToolId))
                        RegisterInternal(tool.ToolId, tool);

                    foreach (var attr in attrs)
                    {
                        if (!string.IsNullOrWhiteSpace(attr.ToolId))
                            RegisterInternal(attr.ToolId, tool);
                    }

                    // For example, "WallAreaTool" is also registered as "WallArea", while a class
                    // named just "Tool" gets no extra key.
                    var className = type.Name;
                    if (className.EndsWith("Tool", StringComparison.OrdinalIgnoreCase) && className.Length > 4)
                        RegisterInternal(className[..^4], tool);
                }
            }
            catch
            {
                continue;
            }
        }
    }

    /// <summary>
    /// Every caller already holds SyncRoot, and the last registration of a key wins.
    /// </summary>
    private static void RegisterInternal(string? key, IVeltavexTool? tool)
    {
        if (string.IsNullOrWhiteSpace(key) || tool == null) return;

        var exactKey = key.Trim();
        ExactTools[exactKey] = tool;

        var normalized = NormalizeToolKey(exactKey);
        // A key with no letters or digits, such as "._-", normalizes to empty and goes only into
        // ExactTools.
        if (!string.IsNullOrEmpty(normalized))
            NormalizedTools[normalized] = tool;

        // A key that matches either side of a pair, exactly or in normalized form, also registers
        // the other side. Registering "solve.room_book" adds both "solve.room_book_autopilot" and
        // "sheet_room_book", but "sheet_room_book" adds only "solve.room_book".
        foreach (var alias in CanonicalAliases)
        {
            var left = alias.Item1;
            var right = alias.Item2;
            if (string.Equals(exactKey, left, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, NormalizeToolKey(left), StringComparison.OrdinalIgnoreCase))
            {
                // These direct writes do not call RegisterInternal again, so alias pairs never
                // chain into further aliases.
                ExactTools[right] = tool;
                NormalizedTools[NormalizeToolKey(right)] = tool;
            }
            else if (string.Equals(exactKey, right, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, NormalizeToolKey(right), StringComparison.OrdinalIgnoreCase))
            {
                ExactTools[left] = tool;
                NormalizedTools[NormalizeToolKey(left)] = tool;
            }
        }
    }

    /// <summary>
    /// For example, "Solve.Logo2Vector" becomes "solvelogo2vector" and "solve.logo_to_vector"
    /// becomes "solvelogotovector". Because these differ, they need an explicit alias pair.
    /// IsLetterOrDigit also keeps non-ASCII letters.
    /// </summary>
    internal static string NormalizeToolKey(string? rawKey)
    {
        if (string.IsNullOrWhiteSpace(rawKey)) return string.Empty;

        // Yalnızca harf ve rakamlar, küçük harfe çevrilerek tutulur.
        var chars = new List<char>(rawKey.Length);
        foreach (var c in rawKey)
        {
            if (char.IsLetterOrDigit(c))
                chars.Add(char.ToLowerInvariant(c));
        }
        return new string(chars.ToArray());
    }

    /// <summary>
    /// Each pair works in both directions, and a left side may appear in more than one pair.
    /// </summary>
    private static readonly (string Left, string Right)[] CanonicalAliases =
    {
        ("solve.health", "solve.model_health_auditor"),
        ("solve.enterprise75", "solve.enterprise_bim_auditor"),
        ("solve.naming_controller", "solve.template_controller"),
        ("solve.ai_qc", "solve.ai_qc_checker"),
        ("solve.room_materials", "solve.room_material_collector"),
        ("solve.room_sync", "solve.room_parameter_synchronizer"),
        ("solve.finish_by_room", "solve.finish_by_room_data"),
        ("solve.wall_area", "solve.wall_area_calculator"),
        ("solve.wall_mark", "solve.wall_mark_to"),
        ("solve.wall_openings", "solve.wall_opening_by_elements"),
        ("solve.underlay_prep", "solve.underlay_view_prep"),
        ("solve.viewport_liner", "solve.viewport_line"),
        ("solve.room_book", "solve.room_book_autopilot"),
        ("solve.room_book", "sheet_room_book"),
        ("solve.logo_to_vector", "solve.logo2vector"),
        ("solve.logo_to_vector", "sheet_logo_to_vector"),
        ("solve.auto_dimension", "solve.annotation"),
    };
}
