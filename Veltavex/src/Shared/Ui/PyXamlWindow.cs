using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using Veltavex.Shared.Revit;
using Veltavex.UI;

namespace Veltavex.Shared.Ui
{
    /// <summary>
    /// Base class for Windows authored only in XAML. Subclasses call
    /// <see cref="PyXamlWindow(string,System.Nullable{IntPtr},bool)"/> from their code-behind constructor,
    /// passing a file path or a manifest resource path.
    /// </summary>
    /// <remarks>
    /// The XAML's <c>x:Class</c> attribute is stripped during load, so XamlReader inflates a generic
    /// <c>&lt;Window&gt;</c> root; its properties, resources and content are then copied into this shell.
    /// </remarks>
    public abstract class PyXamlWindow : Window
    {
        /// <summary>
        /// Set once template handlers are added at window level, so a second load cannot add them
        /// twice and fire each handler twice.
        /// </summary>
        private bool _templateRoutedHandlersHooked;

        /// <summary>
        /// True while a scope opened by <see cref="InitializingWindow"/> is active — gate logic that
        /// mutates state on <c>if (IsInitializing) return;</c>.
        /// </summary>
        public bool IsInitializing { get; protected set; }

        /// <summary>
        /// Leaves the window empty; a subclass using this must call LoadEmbeddedXaml itself before
        /// FindControl or event wiring have anything to work with.
        /// </summary>
        protected PyXamlWindow() { }

        protected PyXamlWindow(
            string embeddedXamlPath,
            IntPtr? ownerHandle = null,
            bool applyStyle = true)
        {
            LoadEmbeddedXaml(embeddedXamlPath, ownerHandle, applyStyle);
        }

        /// <summary>
        /// Raises <c>IsInitializing=true</c> for the duration of the using block; subclasses use it
        /// around mutating calls inside constructors and lifecycle handlers.
        /// </summary>
        protected IDisposable InitializingWindow()
        {
            // The earlier value is captured so that disposing the scope restores it rather than
            // forcing false, which keeps an outer scope active.
            bool previous = IsInitializing;
            IsInitializing = true;
            return new InitializationScope(this, previous);
        }

        /// <summary>
        /// Sets the given native handle as the owner of this window. Null or zero handles are ignored,
        /// and failures are swallowed.
        /// </summary>
        public void SetRevitOwner(IntPtr? ownerHandle)
        {
            // A null or zero handle means no owner, so the window stays unowned instead of being
            // tied to the desktop.
            if (ownerHandle is null || ownerHandle.Value == IntPtr.Zero)
            {
                return;
            }

            try
            {
                var helper = new WindowInteropHelper(this);
                helper.Owner = ownerHandle.Value;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up a named element via <see cref="FindControl"/> and casts it to <typeparamref name="T"/>.
        /// Returns <c>null</c> if no match exists.
        /// </summary>
        public T Find<T>(string name) where T : class
        {
            return FindControl(name) as T;
        }

        /// <summary>
        /// Returns the named element or <c>null</c>. Looks in the case-sensitive cache, then the
        /// case-insensitive cache, then <c>FrameworkElement.FindName</c> (caching a hit), and finally
        /// re-walks the tree once.
        /// </summary>
        public object FindControl(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // The exact-case cache is tried first so that names differing only by case still
            // resolve to the one spelled exactly.
            if (_namedElements.TryGetValue(name, out var exact))
            {
                return exact;
            }

            if (_namedElementsIgnoreCase.TryGetValue(name, out var ignoreCase))
            {
                return ignoreCase;
            }

            try
            {
                var found = FindName(name);
                if (found is not null)
                {
                    // A FindName hit is cached under both comparers, so a later lookup with
                    // different casing also finds it.
                    RegisterNamedObject(name, found);
                    return found;
                }
            }
            catch
            {
            }

            // Re-walk the tree once in case elements were added after the last cache pass.
            CacheNamedElementsFromTree(this);

            if (_namedElements.TryGetValue(name, out exact))
            {
                return exact;
            }

            if (_namedElementsIgnoreCase.TryGetValue(name, out ignoreCase))
            {
                return ignoreCase;
            }

            return null;
        }

        /// <summary>
        /// Hides the element while keeping its layout space.
        /// </summary>
        public static void HideElement(UIElement element)
        {
            if (element is not null)
            {
                element.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Makes the element visible.
        /// </summary>
        public static void ShowElement(UIElement element)
        {
            if (element is not null)
            {
                element.Visibility = Visibility.Visible;
            }
        }

        protected void LoadEmbeddedXaml(
            string embeddedXamlPath,
            IntPtr? ownerHandle = null,
            bool applyStyle = true)
        {
            // Load flow:
            //
            //   1) Read the XAML and strip x:Class from the root so XamlReader inflates a generic <Window>.
            //   2) Move known event attributes out of the markup and record (element, event, handler)
            //      for wiring after load; elements inside templates keep theirs in the Uid.
            //   3) XamlReader.Parse the resulting markup, transfer window-level properties onto this
            //      shell, merge resources, and re-attach Content.
            //   4) Cache every named element for lookup by name.
            //   5) Wire the recorded events to handler methods by name via reflection.
            string rawXaml = ReadXamlContent(embeddedXamlPath);

            // Root events wire to this shell; element events are keyed by name with ordinal
            // comparison, matching the names put in the markup.
            var rootEvents = new List<EventWiringRecord>();
            var elementEvents = new Dictionary<string, List<EventWiringRecord>>(StringComparer.Ordinal);
            bool hasTemplateEvents;
            var strippedXaml = PreprocessXaml(rawXaml, rootEvents, elementEvents, out hasTemplateEvents);

            // The markup has no x:Class and no event attributes at this point, so XamlReader needs
            // no code-behind type.
            object inflated = XamlReader.Parse(strippedXaml);
            Window parsedWindow = inflated as Window;

            // Names registered by the parser include elements outside the walked tree, such as
            // context menu items, so they are cached before the parsed root is dropped.
            if (inflated is DependencyObject inflatedRoot && NameScope.GetNameScope(inflatedRoot) is NameScope parsedScope)
            {
                foreach (var scopedEntry in parsedScope)
                {
                    RegisterNamedObject(scopedEntry.Key, scopedEntry.Value);
                }
            }

            if (parsedWindow is not null)
            {
                // Window-level settings must be copied before Content moves, because the parsed
                // window is dropped afterwards.
                TransferWindowProperties(parsedWindow);
                // Transfer merged resources before we orphan parsedWindow's content.
                MergeWindowResources(parsedWindow);
                // Caching from the parsed window records names while its content is still attached
                // to that tree.
                CacheNamedElementsFromTree(parsedWindow);

                object inner = parsedWindow.Content;
                // Detach so WPF doesn't complain about a single element having two logical parents.
                parsedWindow.Content = null;

                // Content is assigned only after it has been cleared on the parsed window;
                // otherwise the element would have two logical parents.
                Content = inner;
            }
            else
            {
                // A root that is not a Window, such as a Grid, becomes the content as it stands,
                // and no window properties or resources are copied.
                Content = inflated;
            }

            // Cache from the tree rooted at `this` so the final logical tree is covered.
            CacheNamedElementsFromTree(this);

            // SetRevitOwner performs the same check; repeating it here skips the call for an
            // unowned window.
            if (ownerHandle is not null && ownerHandle.Value != IntPtr.Zero)
            {
                SetRevitOwner(ownerHandle);
            }

            if (applyStyle)
            {
                VeltavexTheme.ApplyWindowStyle(this);
                // The tree is walked again because applying the style can add or replace named
                // elements.
                CacheNamedElementsFromTree(this);
            }

            if (Icon is null)
            {
                Icon = VeltavexTheme.LoadEmbeddedLogo()
                    ?? BrandAssets.CreateStudioIcon();
            }

            // Wiring comes after styling and the final cache, so named targets are found in the
            // tree that will be shown.
            WireRootEvents(rootEvents);
            WireElementEvents(elementEvents);

            // Window-level routed handlers are added only when a template declared events, so
            // other windows avoid the extra dispatch.
            if (hasTemplateEvents)
            {
                EnsureTemplateRoutedEventHandlers();
            }
        }

        private string ReadXamlContent(string embeddedXamlPath)
        {
            if (string.IsNullOrWhiteSpace(embeddedXamlPath))
            {
                throw new ArgumentNullException(nameof(embeddedXamlPath));
            }

            try
            {
                // A real file path is preferred over resources; read errors are ignored and the
                // search moves on to embedded resources.
                if (File.Exists(embeddedXamlPath))
                {
                    return File.ReadAllText(embeddedXamlPath, Encoding.UTF8);
                }
            }
            catch
            {
            }

            // Both the subclass assembly and this one are searched; Distinct stops the same
            // assembly being searched twice.
            var resourceAssemblies = new[] { GetType().Assembly, Assembly.GetExecutingAssembly() }
                .Where(a => a is not null)
                .Distinct()
                .ToList();

            // Manifest resource names separate path parts with dots, so "Ui/Main.xaml" and
            // "Ui\Main.xaml" both become "Ui.Main.xaml".
            string normalized = embeddedXamlPath.Trim().Replace('\\', '.').Replace('/', '.');
            string compactRequested = NormalizeCompact(normalized);

            foreach (var asm in resourceAssemblies)
            {
                string[] names;
                try { names = asm.GetManifestResourceNames(); }
                catch { continue; }

                // Matches are tried from strictest to loosest: exact name, then normalized name,
                // then suffix, then compact suffix. The first resource in each assembly that
                // matches wins.
                string match = names.FirstOrDefault(n =>
                    string.Equals(n, embeddedXamlPath, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n.Replace('\\', '.').Replace('/', '.'), normalized, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    match = names.FirstOrDefault(n =>
                        n.Replace('\\', '.').Replace('/', '.').EndsWith("." + normalized.TrimStart('.'), StringComparison.OrdinalIgnoreCase));
                }

                if (match is null && !string.IsNullOrEmpty(compactRequested))
                {
                    // Compact matching ignores punctuation and case, so "my-view.xaml" matches a
                    // resource ending in "MyView.xaml", since both reduce to "myviewxaml".
                    match = names.FirstOrDefault(n =>
                        NormalizeCompact(n).EndsWith(compactRequested, StringComparison.OrdinalIgnoreCase));
                }

                if (match is null)
                {
                    continue;
                }

                using (var stream = asm.GetManifestResourceStream(match))
                {
                    if (stream is null)
                    {
                        continue;
                    }
                    using (var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }

            // This is reached when neither a file nor any resource in the searched assemblies
            // matched.
            throw new FileNotFoundException(
                $"Embedded XAML resource not found: '{embeddedXamlPath}'.");
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased; for example "On_Save-Click" becomes
        /// "onsaveclick". Null or empty input gives an empty string.
        /// </summary>
        private static string NormalizeCompact(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(char.ToLowerInvariant(ch));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Removes x:Class from the root so XamlReader inflates a generic &lt;Window&gt;, and moves every
        /// known event attribute out of the markup into wiring records. Elements inside templates or
        /// styles get their handler declarations stored in their Uid instead.
        /// </summary>
        private static string PreprocessXaml(
            string rawXaml,
            List<EventWiringRecord> rootEvents,
            Dictionary<string, List<EventWiringRecord>> elementEvents,
            out bool hasTemplateEvents)
        {
            hasTemplateEvents = false;
            XDocument xdoc;
            try
            {
                xdoc = XDocument.Parse(rawXaml, LoadOptions.PreserveWhitespace);
            }
            catch
            {
                // Returning the raw text lets XamlReader.Parse throw its own error for invalid
                // markup.
                return rawXaml; // let Parse produce a clear XamlParseException
            }

            var root = xdoc.Root;
            if (root is null)
            {
                return rawXaml;
            }

            // Without removing x:Class, XamlReader would need the compiled code-behind type.
            root.Attribute(XamlNs + "Class")?.Remove();

            // Phase 1: move event attributes off the root into wiring records.
            foreach (var attr in root.Attributes().ToList())
            {
                // Only attributes with no namespace count, so attached or namespaced attributes
                // with the same local name remain in the markup.
                if (attr.Name.Namespace == XNamespace.None && KnownEventAttributes.Contains(attr.Name.LocalName))
                {
                    rootEvents.Add(new EventWiringRecord(attr.Name.LocalName, attr.Value.Trim()));
                    attr.Remove();
                }
            }

            int eventSequence = 0;
            // ToList takes a snapshot, because attributes are removed and names added while
            // looping.
            foreach (var element in root.Descendants().ToList())
            {
                var eventAttrs = element.Attributes()
                    .Where(a => a.Name.Namespace == XNamespace.None && KnownEventAttributes.Contains(a.Name.LocalName))
                    .ToList();
                if (eventAttrs.Count == 0)
                {
                    continue;
                }

                // Phase 2: elements nested inside templates or styles cannot be found by name from the
                // window, so their handler declarations go into the Uid and are dispatched through
                // routed events at runtime.
                if (element.Ancestors().Any(a => TemplateContainerNames.Contains(a.Name.LocalName)))
                {
                    hasTemplateEvents = true;
                    var bundle = new List<string>();
                    foreach (var attr in eventAttrs)
                    {
                        bundle.Add($"{attr.Name.LocalName}={attr.Value.Trim()}");
                        attr.Remove();
                    }

                    // Example Uid: "__prm_tpl:Click=OnPick;Checked=OnOn". Any existing Uid on the
                    // element is overwritten.
                    string combined = "__prm_tpl:" + string.Join(";", bundle);
                    element.SetAttributeValue(element.Attribute(XamlNs + "Uid") is not null ? XamlNs + "Uid" : (XName)"Uid", combined);
                    continue;
                }

                // Phase 3: normal descendants — ensure a name and record wiring
                // so WireElementEvents can hook them through reflection.
                string elementName = GetOrAssignElementName(element, ref eventSequence);
                List<EventWiringRecord> list;
                if (!elementEvents.TryGetValue(elementName, out list))
                {
                    list = new List<EventWiringRecord>();
                    elementEvents[elementName] = list;
                }

                foreach (var attr in eventAttrs)
                {
                    list.Add(new EventWiringRecord(attr.Name.LocalName, attr.Value.Trim()));
                    attr.Remove();
                }
            }

            // DisableFormatting keeps the whitespace that was preserved when the document was
            // parsed.
            return xdoc.ToString(SaveOptions.DisableFormatting);
        }

        private static string GetOrAssignElementName(XElement element, ref int syntheticIndex)
        {
            // x:Name is checked before a plain Name attribute, and either one is trimmed.
            var existing = element.Attribute(XamlNs + "Name");
            if (existing is not null && !string.IsNullOrWhiteSpace(existing.Value))
            {
                return existing.Value.Trim();
            }

            var plain = element.Attribute(XName.Get("Name"));
            if (plain is not null && !string.IsNullOrWhiteSpace(plain.Value))
            {
                return plain.Value.Trim();
            }

            syntheticIndex++;
            string assigned = $"__prm_evt_{syntheticIndex}";
            element.SetAttributeValue(XamlNs + "Name", assigned);
            return assigned;
        }

        private void TransferWindowProperties(Window parsedWindow)
        {
            if (!string.IsNullOrEmpty(parsedWindow.Title))
            {
                Title = parsedWindow.Title;
            }

            // NaN or a nonpositive size means the value was not set, so the shell keeps its own
            // setting.
            if (!double.IsNaN(parsedWindow.Width) && parsedWindow.Width > 0)
            {
                Width = parsedWindow.Width;
            }

            if (!double.IsNaN(parsedWindow.Height) && parsedWindow.Height > 0)
            {
                Height = parsedWindow.Height;
            }

            if (parsedWindow.MinWidth > 0)
            {
                MinWidth = parsedWindow.MinWidth;
            }

            if (parsedWindow.MinHeight > 0)
            {
                MinHeight = parsedWindow.MinHeight;
            }

            // An infinite maximum is the default, so only a finite limit is copied.
            if (!double.IsInfinity(parsedWindow.MaxWidth) && parsedWindow.MaxWidth > 0)
            {
                MaxWidth = parsedWindow.MaxWidth;
            }

            if (!double.IsInfinity(parsedWindow.MaxHeight) && parsedWindow.MaxHeight > 0)
            {
                MaxHeight = parsedWindow.MaxHeight;
            }

            // These four properties are always copied, so defaults in the XAML overwrite any
            // values set on the shell before this point.
            ResizeMode = parsedWindow.ResizeMode;
            SizeToContent = parsedWindow.SizeToContent;
            WindowStartupLocation = parsedWindow.WindowStartupLocation;
            ShowInTaskbar = parsedWindow.ShowInTaskbar;
        }

        private void MergeWindowResources(Window parsedWindow)
        {
            if (parsedWindow.Resources is null)
            {
                return;
            }

            if (Resources is null)
            {
                Resources = new ResourceDictionary();
            }

            // Merged dictionaries are added first, and direct keys are added after them, so direct
            // keys take precedence.
            foreach (ResourceDictionary dict in parsedWindow.Resources.MergedDictionaries)
            {
                Resources.MergedDictionaries.Add(dict);
            }

            foreach (DictionaryEntry entry in parsedWindow.Resources)
            {
                if (entry.Key is not null)
                {
                    // An existing key in the shell's resources is replaced by the XAML value.
                    Resources[entry.Key] = entry.Value;
                }
            }
        }

        private void CacheNamedElementsFromTree(DependencyObject root)
        {
            if (root is null)
            {
                return;
            }

            // The visited set stops a node being processed twice when it appears in both the
            // logical and the visual tree.
            var visited = new HashSet<DependencyObject>();
            WalkLogicalTree(root, visited);
        }

        private readonly Dictionary<string, object> _namedElements =
            new Dictionary<string, object>(StringComparer.Ordinal);

        private readonly Dictionary<string, object> _namedElementsIgnoreCase =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private void RegisterNamedObject(string name, object instance)
        {
            if (string.IsNullOrWhiteSpace(name) || instance is null)
            {
                return;
            }

            // Both caches are written together, so they always hold the same name set. The last
            // registration of a name wins.
            _namedElements[name] = instance;
            _namedElementsIgnoreCase[name] = instance;
        }

        private void WalkLogicalTree(DependencyObject node, HashSet<DependencyObject> visited)
        {
            if (node is null || !visited.Add(node))
            {
                return;
            }

            if (node is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name))
            {
                RegisterNamedObject(fe.Name, fe);
            }
            else if (node is FrameworkContentElement fce && !string.IsNullOrEmpty(fce.Name))
            {
                RegisterNamedObject(fce.Name, fce);
            }

            // Logical children first.
            try
            {
                foreach (object child in LogicalTreeHelper.GetChildren(node))
                {
                    if (child is DependencyObject childDo)
                    {
                        WalkLogicalTree(childDo, visited);
                    }
                }
            }
            catch
            {
            }

            // Then visual children.
            try
            {
                // The visual children of templated controls are walked too, so names inside
                // applied templates are found. Only Visual and Visual3D may be passed to
                // VisualTreeHelper.
                if (node is Visual || node is Visual3D)
                {
                    int count = VisualTreeHelper.GetChildrenCount(node);
                    for (int i = 0; i < count; i++)
                    {
                        WalkLogicalTree(VisualTreeHelper.GetChild(node, i), visited);
                    }
                }
            }
            catch
            {
            }
        }

        private void WireRootEvents(List<EventWiringRecord> rootEvents)
        {
            foreach (var wire in rootEvents)
            {
                AttachEventHandler(this, wire.EventName, wire.MethodName);
            }
        }

        private void WireElementEvents(Dictionary<string, List<EventWiringRecord>> elementEvents)
        {
            foreach (var pair in elementEvents)
            {
                // Synthetic names go through the same lookup, so an element whose parse failed to
                // register is skipped without error.
                var target = FindControl(pair.Key);
                if (target is null)
                {
                    continue;
                }

                foreach (var wire in pair.Value)
                {
                    AttachEventHandler(target, wire.EventName, wire.MethodName);
                }
            }
        }

        private void AttachEventHandler(object target, string eventName, string methodName)
        {
            if (target is null || string.IsNullOrWhiteSpace(eventName) || string.IsNullOrWhiteSpace(methodName))
            {
                return;
            }

            // IgnoreCase lets an attribute like "click" bind to Click.
            var eventInfo = target.GetType().GetEvent(eventName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (eventInfo is null || eventInfo.EventHandlerType is null)
            {
                return;
            }

            // A missing handler method is skipped without error, so a misspelled name in the
            // markup does nothing.
            MethodInfo handlerMethod = FindHandlerMethod(methodName);
            if (handlerMethod is null)
            {
                return;
            }

            try
            {
                // The bind is made with throwOnBindFailure false, so a delegate type whose
                // signature does not fit OnEvent returns null and no handler is attached.
                Delegate adapter = CreateAdapterDelegate(eventInfo.EventHandlerType, handlerMethod);
                if (adapter is not null)
                {
                    eventInfo.AddEventHandler(target, adapter);
                }
            }
            catch
            {
            }
        }

        private MethodInfo FindHandlerMethod(string methodName)
        {
            Type type = GetType();
            var candidates = type
                .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(m => string.Equals(m.Name, methodName, StringComparison.Ordinal))
                .ToList();

            if (candidates.Count == 0)
            {
                // Fall back to a case-insensitive match, or one that ignores everything but letters and digits.
                string compact = NormalizeCompact(methodName);
                candidates = type
                    .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(m => string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(NormalizeCompact(m.Name), compact, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            if (candidates.Count == 0)
            {
                return null;
            }

            // Prefer (sender, e), then a parameterless overload, then whatever is left.
            return candidates.FirstOrDefault(m => m.GetParameters().Length == 2)
                ?? candidates.FirstOrDefault(m => m.GetParameters().Length == 0)
                ?? candidates[0];
        }

        /// <summary>
        /// Builds an event handler delegate of the given type that forwards to the resolved method
        /// through an <see cref="EventMethodRelay"/>. Returns <c>null</c> if the delegate cannot be bound.
        /// </summary>
        private Delegate CreateAdapterDelegate(Type delegateType, MethodInfo targetMethod)
        {
            try
            {
                var relay = new EventMethodRelay(this, targetMethod);
                var invokeMethod = typeof(EventMethodRelay).GetMethod(nameof(EventMethodRelay.OnEvent), BindingFlags.Public | BindingFlags.Instance);
                return Delegate.CreateDelegate(delegateType, relay, invokeMethod, throwOnBindFailure: false);
            }
            catch
            {
                return null;
            }
        }

        private void EnsureTemplateRoutedEventHandlers()
        {
            if (_templateRoutedHandlersHooked)
            {
                return;
            }

            _templateRoutedHandlersHooked = true;

            // These handlers are added at the window with AddHandler, so only these five events
            // can reach template-declared handlers, even if KnownEventAttributes contains more.
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => DispatchTemplateRoutedEvent("Click", e)));
            AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((s, e) => DispatchTemplateRoutedEvent("Checked", e)));
            AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((s, e) => DispatchTemplateRoutedEvent("Unchecked", e)));
            AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((s, e) => DispatchTemplateRoutedEvent("SelectionChanged", e)));
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => DispatchTemplateRoutedEvent("TextChanged", e)));
        }

        private void DispatchTemplateRoutedEvent(string eventName, RoutedEventArgs e)
        {
            DependencyObject node = e.OriginalSource as DependencyObject;
            // The search walks up from the source to the nearest element with a template Uid, then
            // stops at this window.
            while (node is not null && !ReferenceEquals(node, this))
            {
                if (node is UIElement ue && !string.IsNullOrEmpty(ue.Uid) && ue.Uid.StartsWith("__prm_tpl:", StringComparison.Ordinal))
                {
                    string payload = ue.Uid.Substring("__prm_tpl:".Length);
                    string[] handlerDecls = payload.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var decl in handlerDecls)
                    {
                        int equalsIndex = decl.IndexOf('=');
                        // A declaration with no '=' or an empty event name is skipped.
                        if (equalsIndex <= 0)
                        {
                            continue;
                        }

                        string eventKey = decl.Substring(0, equalsIndex).Trim();
                        string methodName = decl.Substring(equalsIndex + 1).Trim();
                        if (!string.Equals(eventKey, eventName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Only the first matching declaration on the nearest tagged ancestor runs;
                        // outer ancestors are not searched after that.
                        InvokeHandlerMethod(methodName, ue, e);
                        return;
                    }
                }

                try
                {
                    // A content element has no visual parent, so the logical parent is used
                    // instead.
                    node = System.Windows.Media.VisualTreeHelper.GetParent(node) ?? System.Windows.LogicalTreeHelper.GetParent(node);
                }
                catch
                {
                    break;
                }
            }
        }

        protected void InvokeHandlerMethod(string methodName, object sender, EventArgs e)
        {
            MethodInfo method = FindHandlerMethod(methodName);
            if (method is null)
            {
                return;
            }

            try
            {
                ParameterInfo[] parms = method.GetParameters();
                // A method with three or more parameters still receives only (sender, e), and
                // Invoke then throws; that error goes to OnHandlerError.
                if (parms.Length == 0)
                {
                    method.Invoke(this, null);
                }
                else if (parms.Length == 1)
                {
                    method.Invoke(this, new object[] { sender });
                }
                else
                {
                    method.Invoke(this, new object[] { sender, e });
                }
            }
            catch (Exception handlerEx)
            {
                OnHandlerError(UnwrapHandlerError(handlerEx));
            }
        }

        private static Exception UnwrapHandlerError(Exception error)
        {
            // Reflection wraps inner throws in TargetInvocationException — show the real error to the user.
            while (error is TargetInvocationException tie && tie.InnerException is not null)
            {
                error = tie.InnerException;
            }

            return error;
        }

        /// <summary>
        /// Failures are shown in a dialog instead of propagating out of the event; a subclass can
        /// override this.
        /// </summary>
        protected virtual void OnHandlerError(Exception error)
        {
            // The window Title is used as the caption, with "Veltavex" used when the title
            // is empty.
            Alerts.Error(
                Transactions.OperationFailureMessage(error),
                string.IsNullOrEmpty(Title) ? "Veltavex" : Title);
        }

        private static readonly XNamespace XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";

        // Event attributes that are moved out of the markup and wired to code-behind methods by name.
        private static readonly HashSet<string> KnownEventAttributes =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "Click", "Checked", "Unchecked", "Indeterminate", "TextChanged", "SelectionChanged",
                "MouseDoubleClick", "PreviewMouseDoubleClick", "KeyDown", "KeyUp", "PreviewKeyDown",
                "PreviewKeyUp", "PreviewTextInput", "TextInput", "Loaded", "Unloaded", "Closing",
                "Closed", "Activated", "Deactivated", "ContentRendered", "SourceInitialized",
                "MouseLeftButtonDown", "MouseLeftButtonUp", "PreviewMouseLeftButtonDown",
                "PreviewMouseLeftButtonUp", "MouseRightButtonDown", "MouseRightButtonUp",
                "MouseEnter", "MouseLeave", "MouseMove", "GotFocus", "LostFocus",
                "PasswordChanged", "ValueChanged", "Expanded", "Collapsed", "RequestNavigate",
                "Sorting", "BeginningEdit", "CellEditEnding", "CurrentCellChanged",
                "AutoGeneratingColumn", "LoadingRow", "ScrollChanged", "DragEnter", "DragOver",
                "Drop", "ContextMenuOpening",
            };

        // A descendant of one of these belongs to a template or style and is rendered against a different parent.
        private static readonly HashSet<string> TemplateContainerNames =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "DataTemplate", "ControlTemplate", "HierarchicalDataTemplate",
                "ItemsPanelTemplate", "Style",
            };

        private sealed class EventWiringRecord
        {
            public string EventName { get; }
            public string MethodName { get; }

            public EventWiringRecord(string eventName, string methodName)
            {
                EventName = eventName;
                MethodName = methodName;
            }
        }

        /// <summary>
        /// Forwards an (object, EventArgs)-shaped event to the resolved method, passing no arguments,
        /// the sender, or the sender and the event args depending on the method's parameter count.
        /// Exceptions are reported through <see cref="PyXamlWindow.OnHandlerError"/> when the target is a
        /// <see cref="PyXamlWindow"/>, and rethrown otherwise.
        /// </summary>
        private sealed class EventMethodRelay
        {
            private readonly object _target;
            private readonly MethodInfo _method;

            public EventMethodRelay(object target, MethodInfo method)
            {
                _target = target;
                _method = method;
            }

            public void OnEvent(object sender, EventArgs e)
            {
                try
                {
                    // The parameter count is read on every call, so one relay instance serves all
                    // three shapes of handler method.
                    ParameterInfo[] parms = _method.GetParameters();
                    if (parms.Length == 0)
                    {
                        _method.Invoke(_target, null);
                    }
                    else if (parms.Length == 1)
                    {
                        _method.Invoke(_target, new object[] { sender });
                    }
                    else
                    {
                        _method.Invoke(_target, new object[] { sender, e });
                    }
                }
                catch (Exception ex)
                {
                    if (_target is PyXamlWindow shell)
                    {
                        shell.OnHandlerError(UnwrapHandlerError(ex));
                    }
                    else
                    {
                        // A bare throw keeps the original TargetInvocationException and its stack
                        // trace.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Restores <c>IsInitializing</c> on dispose so nested initialization scopes unwind correctly
        /// instead of clobbering an outer scope's value with a boolean assignment.
        /// </summary>
        private sealed class InitializationScope : IDisposable
        {
            private readonly PyXamlWindow _window;
            private readonly bool _previous;
            private bool _disposed;

            public InitializationScope(PyXamlWindow window, bool previous)
            {
                _window = window;
                _previous = previous;
            }

            public void Dispose()
            {
                // Disposing a second time does nothing, so a later scope's value is not
                // overwritten.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _window.IsInitializing = _previous;
            }
        }
    }
}
