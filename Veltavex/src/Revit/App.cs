/*
 * Hooks assembly loading to this add-in's folder at Revit startup, then creates a ribbon tab with
 * eight panels of command buttons, including a split button for the enterprise audit suites.
 * LicenseWindowCommand enters through LaunchToolOrLicense. LaunchToolOrLicense checks for an open
 * project and for authorization, then either hands the tool to the tool registry or opens the
 * studio window. A single studio window is kept in ActiveWindow and is reused while it is loaded.
 * Model work is posted to the shared ExternalEvent runner through a local runOnRevit callback.
 * OnShutdown closes that window, resets the runner and removes the resolver hook that OnStartup
 * added.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Veltavex.Revit
{
    /// <summary>
    /// Solve Veltavex Revit host: builds the ribbon panels and launches the studio tools.
    /// </summary>
    public sealed class App : IExternalApplication
    {
        // Revit üst menü şeridi (Ribbon Tab) adı
        private const string TabName = "Solve Veltavex";
        /// <summary>
        /// Holds the one studio window shared by every launch. OpenStudioWindow sets it, and the
        /// window's Closed handler and OnShutdown clear it. While it holds a loaded window, later
        /// launches refocus that window instead of creating a second one.
        /// </summary>
        internal static Veltavex.UI.StudioWindow? ActiveWindow;

        /// <summary>
        /// Hooks the resolver before any ribbon work, so dependent assemblies loaded while the
        /// buttons are built (icons, theme, version) can be found next to this assembly. The order
        /// of the Add calls below is the order in which the panels and buttons appear on the
        /// ribbon.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            // Bağımlı .NET kütüphaneleri, eklenti derlemesinin bulunduğu klasörden yüklenir.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            // Sets the module id before any launch happens. The launch methods set it again on
            // every run, so it holds even if something else has changed it in between.
            Veltavex.Core.AccessControl.CurrentModuleId = "solve";

            // 1. Ribbon Tab Oluşturma (Zaten varsa oluşan hata yutulur, var olan tab'e panel eklenir)
            try { application.CreateRibbonTab(TabName); } catch { }

            // Each PushButtonData points Revit at this path, and Revit loads the command class
            // from it by full type name when the button is clicked.
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            // ===================================================================================
            // PANEL 1: LICENSE & ABOUT (LİSANS VE HAKKINDA)
            // ===================================================================================
            RibbonPanel licensePanel = application.CreateRibbonPanel(TabName, "Lisans & Hesap");

            // The license button's icon id is "solve.license", the same id that
            // LaunchToolOrLicense treats as a license request.
            AddToolButton(licensePanel, "SolveLicenseWindow", "Lisans &\nHesap", assemblyPath, typeof(LicenseWindowCommand), "solve.license",
                "Solve Veltavex Ana Lisans Penceresi — Kullanıcı Girişi, 14 Günlük Ücretsiz Deneme (4 temel araç deneme sonrası süresiz ücretsiz) ve Cihaz Kilidi Yönetimi.");

            // The version is interpolated once, at startup, so the tooltip shows the version that
            // was loaded, not one read on each hover.
            AddToolButton(licensePanel, "SolveAboutBtn", "Hakkında &\nDestek", assemblyPath, typeof(AboutSolveCommand), "solve.about",
                $"Solve Veltavex v{Veltavex.Core.StudioVersion.Current} • Uygulama Tanıtımları (23 Şerit Aracı), Master Tool Guide (75 BIM Motoru) ve Teknik Destek.");

            // ===================================================================================
            // PANEL 2: QUALITY & AUDIT (DENETİM)
            // ===================================================================================
            RibbonPanel auditPanel = application.CreateRibbonPanel(TabName, "Manage");

            AddToolButton(auditPanel, "SolveModelHealth", "Model Health\nAuditor", assemblyPath, typeof(ModelHealthCommand), "solve.health",
                "Modeldeki uyarıları (Warnings), Import CAD dosyalarını ve In-Place Family yoğunluğunu 8 eksende puanlar.");

            // Placing this call between the health and template buttons is what puts the
            // enterprise split button second in the Manage panel.
            AddEnterpriseSplitButton(auditPanel, assemblyPath);

            AddToolButton(auditPanel, "SolveTemplateCtrl", "Template\nController", assemblyPath, typeof(NamingControllerCommand), "solve.naming_controller",
                "Ofis standartlarına göre Family, Type, Kat, Pafta ve Görünüş adlarını denetler.");

            AddToolButton(auditPanel, "SolveAiQc", "AI QC\nChecker", assemblyPath, typeof(AiQcCheckerCommand), "solve.ai_qc",
                "Yapay zeka ve istatistiksel anomali motoruyla BIM kalite kontrolü yapar.");

            // ===================================================================================
            // PANEL 3: ROOM
            // ===================================================================================
            RibbonPanel roomPanel = application.CreateRibbonPanel(TabName, "Room");
            
            AddToolButton(roomPanel, "SolveRoomMaterial", "Room Material\nCollector", assemblyPath, typeof(RoomMaterialCommand), "solve.room_materials",
                "Mahallerin döşeme, duvar, tavan kaplama ve net alan/hacim metraj cetvelini çıkarır.");
            
            AddToolButton(roomPanel, "SolveRoomSync", "Room Parameter\nSynchronizer", assemblyPath, typeof(RoomSyncCommand), "solve.room_sync",
                "Mahal parametrelerini ilişkili bileşenlere senkronize eder.");
            
            AddToolButton(roomPanel, "SolveChangeFinishes", "Change\nFinishes", assemblyPath, typeof(ChangeFinishesCommand), "solve.change_finishes",
                "Mahallerin ince yapı kaplama parametrelerini (Döşeme/Duvar/Tavan) toplu günceller.");
            
            AddToolButton(roomPanel, "SolveFinishByRoom", "Finish By\nRoom Data", assemblyPath, typeof(FinishByRoomCommand), "solve.finish_by_room",
                "Mahal verilerine göre döşeme, süpürgelik, duvar ve tavan imalat metrajlarını hesaplar.");
            
            AddToolButton(roomPanel, "SolveRoomTo3D", "RoomTo3D", assemblyPath, typeof(RoomTo3DCommand), "solve.room_to_3d",
                "Mahal hacimlerini 3B analiz geometrisine ve kütle verisine dönüştürür.");
            
            AddToolButton(roomPanel, "SolveRoom3DName", "3D Room\nName", assemblyPath, typeof(Room3DNameCommand), "solve.room_3d_name",
                "3B görünüşlerde mahal adı, numarası ve alan etiketlerini hazırlar.");

            // ===================================================================================
            // PANEL 4: WALL
            // ===================================================================================
            RibbonPanel wallPanel = application.CreateRibbonPanel(TabName, "Wall");
            
            AddToolButton(wallPanel, "SolveWallArea", "Wall Area\nCalculator", assemblyPath, typeof(WallAreaCommand), "solve.wall_area",
                "Duvar tiplerinin kalınlık, uzunluk, net yüzey alanı ve çift yüz boya/sıva metrajını hesaplar.");
            
            AddToolButton(wallPanel, "SolveWallElev", "Wall\nElevations", assemblyPath, typeof(WallElevationsCommand), "solve.wall_elevations",
                "Mahallerin 4 yönlü (N/S/E/W) iç cephe görünüş planını oluşturur ve denetler.");
            
            AddToolButton(wallPanel, "SolveWallMark", "Wall\nMark To", assemblyPath, typeof(WallMarkToCommand), "solve.wall_mark",
                "Duvar tip kodlarını (Type Mark / Mark) denetler ve otomatik numaralandırır.");
            
            AddToolButton(wallPanel, "SolveWallOpenings", "Wall Opening\nBy Elements", assemblyPath, typeof(WallOpeningCommand), "solve.wall_openings",
                "MEP geçişleri ile duvar kesişimlerinde rezervasyon boşluğu uygunluğunu analiz eder.");

            // ===================================================================================
            // PANEL 5: VIEW
            // ===================================================================================
            RibbonPanel viewPanel = application.CreateRibbonPanel(TabName, "View");
            
            AddToolButton(viewPanel, "SolveUnderlayPrep", "Underlay\nView Prep", assemblyPath, typeof(UnderlayPrepCommand), "solve.underlay_prep",
                "Baskı öncesi kat planlarındaki açık unutulmuş Underlay (Altlık) ayarlarını temizler.");
            
            AddToolButton(viewPanel, "SolveRemoveCats", "Remove\nCategories", assemblyPath, typeof(RemoveCategoriesCommand), "solve.remove_categories",
                "Görünüm şablonlarında (View Templates) kategori görünürlüğünü ve şablon disiplinini denetler.");

            // ===================================================================================
            // PANEL 6: SHEET
            // ===================================================================================
            RibbonPanel sheetPanel = application.CreateRibbonPanel(TabName, "Sheet");
            
            AddToolButton(sheetPanel, "SolveViewportLine", "Viewport\nLine", assemblyPath, typeof(ViewportLinerCommand), "solve.viewport_liner",
                "Paftalar üzerindeki görünüş başlıklarını, sayılarını ve hizalamalarını denetler.");
            
            AddToolButton(sheetPanel, "SolveRoomBook", "Room Book\nAutopilot", assemblyPath, typeof(RoomBookAutopilotCommand), "solve.room_book",
                "Seçili mahaller için Plan/Tavan Callout, 4 yön (N/S/E/W) İç Cephe Görünüşü ve Antetli Mahal Föyü Paftalarını tek tıkla üretir.");

            AddToolButton(sheetPanel, "SolveLogoToVector", "Logo To\nVector", assemblyPath, typeof(LogoToVectorCommand), "solve.logo_to_vector",
                "Pafta, antet (.rfa) ve dosya içindeki raster logoları (PNG/JPEG/BMP/TIFF) renkli Revit FilledRegion veya Generic Annotation (.rfa) vektörüne dönüştürür.");

            // ===================================================================================
            // PANEL 7: ANNOTATION
            // ===================================================================================
            RibbonPanel annotationPanel = application.CreateRibbonPanel(TabName, "Annotation");
            
            AddToolButton(annotationPanel, "SolveAutoDim", "Annotation\n(Auto Dim)", assemblyPath, typeof(AutoDimensionCommand), "solve.auto_dimension",
                "Kat planlarındaki duvar, aks ve boşluklar için otomatik ölçülendirme zincirlerini hesaplar.");
            
            AddToolButton(annotationPanel, "SolveDimInspector", "Dimension\nInspector", assemblyPath, typeof(DimensionInspectorCommand), "solve.dimension_inspector",
                "Manuel metinle ezilmiş (Value Override) veya kısa segmentli ölçüleri tespit eder.");

            AddToolButton(annotationPanel, "SolveLineLength", "LineLength", assemblyPath, typeof(LineLengthCommand), "solve.line_length",
                "Detay ve model çizgilerinin çizgi stiline göre toplam uzunluk (metre) metrajını çıkarır.");

            // ===================================================================================
            // PANEL 8: TEXT
            // ===================================================================================
            RibbonPanel textPanel = application.CreateRibbonPanel(TabName, "Text");

            AddToolButton(textPanel, "SolveCapitalizer", "Capitalizer", assemblyPath, typeof(CapitalizerCommand), "solve.capitalizer",
                "Görünüş, pafta ve mahal isimlerini Türkçe karakter duyarlı (İ/I, Ş, Ğ, Ü, Ö, Ç) BÜYÜK HARFE dönüştürür.");

            return Result.Succeeded;
        }

        /// <summary>
        /// The closing steps sit in a try with an empty catch, so a failure while closing the
        /// window or resetting the runner still lets the resolver be unhooked and shutdown report
        /// success.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            try
            {
                // Closing the window here also fires its Closed handler, which sets ActiveWindow
                // to null; the next line clears it again in case the close threw first.
                ActiveWindow?.Close();
                ActiveWindow = null;

                // Reset the shared ExternalEvent holder so the next load starts clean.
                Veltavex.Shared.Revit.ExternalEventRunner.ResetSharedOnShutdown();
            }
            catch { }

            // Unhooked last, after every step that might still need to load a dependency.
            AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
            return Result.Succeeded;
        }

        /// <summary>
        /// Entry point for tool commands. License and about requests skip the open-project check.
        /// For other tools, an authorized tool that the registry can launch runs directly with no
        /// window. Every remaining case opens or focuses the studio window. Any exception is
        /// reported and turned into Result.Failed with the message passed back to Revit.
        /// </summary>
        internal static Result LaunchToolOrLicense(ExternalCommandData commandData, string toolId, ref string message)
        {
            try
            {
                UIApplication uiApp = commandData.Application;
                // A null, empty or whitespace id counts as a license request. The comparisons
                // ignore case, so "SOLVE.LICENSE" and "License" also match.
                bool isLicense = string.IsNullOrWhiteSpace(toolId) || string.Equals(toolId, "license", StringComparison.OrdinalIgnoreCase) || string.Equals(toolId, "solve.license", StringComparison.OrdinalIgnoreCase);
                bool isAbout = string.Equals(toolId, "about", StringComparison.OrdinalIgnoreCase) || string.Equals(toolId, "solve.about", StringComparison.OrdinalIgnoreCase);
                
                // Only license and about can run without a project; any other tool id needs an
                // active document.
                if (!isLicense && !isAbout && uiApp?.ActiveUIDocument?.Document == null)
                {
                    TaskDialog.Show(TabName, "Bu aracı çalıştırmak için lütfen önce bir Revit projesi açın.");
                    return Result.Cancelled;
                }
                Veltavex.Core.AccessControl.CurrentModuleId = "solve";

                // The scope is disposed when this method returns. The studio window is shown
                // modelessly, so the scope ends right after Show, while the window is still open.
                using var runScope = Veltavex.Shared.Revit.ExternalEventRunner.EnterCommandScope(uiApp);
                // Both branches post the action to the ExternalEvent runner rather than running it
                // inline. The only difference is that outside an API context an error callback
                // shows the failure as an alert, while inside one no callback is passed. A null
                // action is ignored.
                void runOnRevit(Action action)
                {
                    if (action is null)
                    {
                        return;
                    }

                    // Native buttons and the studio's direct tool invocations can hold the short
                    // command scope above. That scope is intentionally too short for palette
                    // selection and document write actions, so we always dispatch to an
                    // ExternalEvent where Revit actually supports user interaction.
                    if (Veltavex.Shared.Revit.ExternalEventRunner.IsInApiContext(uiApp))
                    {
                        Veltavex.Shared.Revit.ExternalEventRunner.Post(uiApp, _ => action(), null);
                    }
                    else
                    {
                        Veltavex.Shared.Revit.ExternalEventRunner.Post(uiApp, _ => action(), err =>
                        {
                            if (err != null) Veltavex.Shared.Ui.Alerts.Error("Revit komutu çalıştırılırken hata oluştu:\n" + err.Message, TabName);
                        });
                    }
                }

                // Direct path: an authorized tool that TryLaunch accepts runs without the studio
                // window. If TryLaunch returns false, the launch falls through to the window with
                // the original tool id.
                if (!isLicense && !isAbout && Veltavex.Core.AccessControl.IsToolAuthorized(toolId, out _, null) && Veltavex.Shared.Tools.ToolRegistry.TryLaunch(toolId, uiApp, runOnRevit))
                {
                    return Result.Succeeded;
                }

                string? launchToolId = toolId;
                // Authorization is asked again here. When the tool is denied, a module-level
                // denial shows its message and clears the tool id, so the window opens with no
                // tool selected. If the module is not denied, the window still receives the tool
                // id.
                if (!isLicense && !isAbout && !Veltavex.Core.AccessControl.IsToolAuthorized(toolId, out _, null))
                {
                    var moduleDenial = Veltavex.Core.AccessControl.TryGetModuleAccessDenial(
                        Veltavex.Core.AccessControl.CurrentModuleId, out var _, out var moduleMessage, null);
                    if (moduleDenial)
                    {
                        TaskDialog.Show("Solve Veltavex • Modül Yetkisi", moduleMessage);
                        launchToolId = null;
                    }
                }

                // The studio window is opened in its own method, so the checks above run even
                // where WPF cannot load.
                return OpenStudioWindow(uiApp, launchToolId, runOnRevit);
            }
            catch (Exception ex)
            {
                // The report is sent inside its own try, so a failure to report cannot replace the
                // original exception. The full exception text is then shown to the user.
                message = ex.Message;
                try { Veltavex.Core.AccessControl.SubmitErrorReport(ex.Message, ex.ToString()); } catch { }
                TaskDialog.Show("Solve Veltavex Hata", ex.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// Reuses a loaded studio window by restoring it from minimized, passing it the requested
        /// tool id (which may be null) and activating it. Otherwise it builds a new host and
        /// window, wires the launcher callbacks and shows the window modelessly.
        /// </summary>
        private static Result OpenStudioWindow(UIApplication uiApp, string? launchToolId, Action<Action> runOnRevit)
        {
            // IsLoaded guards against a window that has been created but not yet loaded, or one
            // that is already closing.
            if (ActiveWindow is not null && ActiveWindow.IsLoaded)
            {
                if (ActiveWindow.WindowState == System.Windows.WindowState.Minimized)
                    ActiveWindow.WindowState = System.Windows.WindowState.Normal;
                ActiveWindow.FocusAndRunTool(launchToolId);
                ActiveWindow.Activate();
                return Result.Succeeded;
            }

            // The cache is refreshed before the window is constructed, so the window starts from
            // current model data.
            var host = new RevitStudioHost(uiApp, runOnRevit);
            host.RefreshCache();
            var studioWindow = new Veltavex.UI.StudioWindow(host, initialToolId: launchToolId)
            {
                ExternalApiRunner = runOnRevit,
                NativeToolLauncher = launchedToolId =>
                {
                    // Returning false leaves the tool to the studio window itself; returning true
                    // means the tool was posted for native launch. License and about ids,
                    // unauthorized ids and ids the registry does not know all return false.
                    if (uiApp is null || string.IsNullOrWhiteSpace(launchedToolId))
                    {
                        return false;
                    }
                    if (string.Equals(launchedToolId, "license", StringComparison.OrdinalIgnoreCase) || string.Equals(launchedToolId, "solve.license", StringComparison.OrdinalIgnoreCase) || string.Equals(launchedToolId, "about", StringComparison.OrdinalIgnoreCase) || string.Equals(launchedToolId, "solve.about", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    if (!Veltavex.Core.AccessControl.IsToolAuthorized(launchedToolId, out _, null) || !Veltavex.Shared.Tools.ToolRegistry.TryGetTool(launchedToolId, out _))
                    {
                        return false;
                    }

                    // With no document this throws instead of returning false, so the caller
                    // receives an error rather than having the window handle the tool.
                    if (uiApp.ActiveUIDocument?.Document is null)
                    {
                        throw new InvalidOperationException("Bu aracı çalıştırmak için lütfen önce bir Revit projesi açın.");
                    }

                    // Returns true as soon as the tool is queued, before it has run. Launch
                    // failures surface later through the error alert, not through the return
                    // value.
                    Veltavex.Shared.Revit.ExternalEventRunner.Post(uiApp, activeApp =>
                    {
                        // Run on the real Revit ExternalEvent context. The guide itself is
                        // intentionally offline, but every native tool action can select,
                        // pick, preview, or mutate the active model.
                        Veltavex.Shared.Tools.ToolRegistry.TryLaunch(launchedToolId, activeApp, runOnRevit);
                    }, err =>
                    {
                        if (err != null)
                        {
                            Veltavex.Shared.Ui.Alerts.Error("Araç başlatılırken hata oluştu:\n" + err.Message, TabName);
                        }
                    });

                    return true;
                },
                MasterGuideLauncher = guideHtml =>
                {
                    // With a project open, the guide opens in a web view window through the
                    // ExternalEvent runner. Without one, it is written to a standalone HTML file
                    // and opened by the shell.
                    if (uiApp?.ActiveUIDocument?.Document is not null)
                    {
                        Veltavex.Shared.Revit.ExternalEventRunner.Post(
                            uiApp,
                            activeApp => Veltavex.Shared.Studio.StudioWebViewWindow.LaunchHtml(
                                new Veltavex.Shared.Tools.ToolLaunchContext(activeApp, runOnRevit),
                                guideHtml,
                                "Solve Veltavex — Master Tool Catalog Guide",
                                "solve.about"),
                            err =>
                            {
                                if (err != null)
                                {
                                    Veltavex.Shared.Ui.Alerts.Error("Master Tool Guide açılırken hata oluştu:\n" + err.Message, TabName);
                                }
                            });
                        return;
                    }

                    var path = Veltavex.UI.MasterToolGuide.WriteStandaloneHtmlFile(host.ModelName, host.RevitVersion);
                    // UseShellExecute is needed to open a data file path with its default
                    // application instead of trying to start it as a program.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
                }
            };

            try
            {
                // Setting Revit's main window as owner keeps the studio window above Revit and
                // minimizes it together with Revit. If this fails, the window is shown unowned.
                if (uiApp is not null && uiApp.MainWindowHandle != IntPtr.Zero)
                {
                    new System.Windows.Interop.WindowInteropHelper(studioWindow).Owner = uiApp.MainWindowHandle;
                }
            }
            catch { }

            // The Closed handler is attached before the window is stored and shown, so closing
            // always clears ActiveWindow.
            studioWindow.Closed += (_, _) => ActiveWindow = null;
            ActiveWindow = studioWindow;
            studioWindow.Show();
            return Result.Succeeded;
        }

        /// <summary>
        /// Launches one enterprise suite, and always requires an open project. When the enterprise
        /// tool is not authorized, it falls back to LaunchToolOrLicense with "solve.enterprise75",
        /// which runs the module-denial check and opens the studio window. Exceptions are handled
        /// the same way as in LaunchToolOrLicense.
        /// </summary>
        internal static Result LaunchEnterpriseSuite(ExternalCommandData commandData, string suiteId, ref string message)
        {
            try
            {
                UIApplication uiApp = commandData.Application;
                if (uiApp?.ActiveUIDocument?.Document == null)
                {
                    TaskDialog.Show(TabName, "Bu aracı çalıştırmak için lütfen önce bir Revit projesi açın.");
                    return Result.Cancelled;
                }
                Veltavex.Core.AccessControl.CurrentModuleId = "solve";

                if (!Veltavex.Core.AccessControl.IsToolAuthorized("solve.enterprise75", out _, null))
                {
                    return LaunchToolOrLicense(commandData, "solve.enterprise75", ref message);
                }

                // Same dispatch as the runOnRevit in LaunchToolOrLicense: always posted, with an
                // error alert only outside an API context.
                void runOnRevit(Action action)
                {
                    if (action is null) return;
                    if (Veltavex.Shared.Revit.ExternalEventRunner.IsInApiContext(uiApp))
                    {
                        Veltavex.Shared.Revit.ExternalEventRunner.Post(uiApp, _ => action(), null);
                    }
                    else
                    {
                        Veltavex.Shared.Revit.ExternalEventRunner.Post(uiApp, _ => action(), err =>
                        {
                            if (err != null) Veltavex.Shared.Ui.Alerts.Error("Revit komutu çalıştırılırken hata oluştu:\n" + err.Message, TabName);
                        });
                    }
                }

                using (var runScope = Veltavex.Shared.Revit.ExternalEventRunner.EnterCommandScope(uiApp))
                {
                    // The Shift key state is read when the command runs and passed in the launch
                    // context. The command scope covers only this call.
                    Veltavex.Tools.EnterpriseBimAuditor.EnterpriseTool.LaunchSuite(new Veltavex.Shared.Tools.ToolLaunchContext(uiApp, runOnRevit, Veltavex.Shared.Tools.ToolRegistry.IsShiftPressed()), suiteId);
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                try { Veltavex.Core.AccessControl.SubmitErrorReport(ex.Message, ex.ToString()); } catch { }
                TaskDialog.Show("Solve Veltavex Hata", ex.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds the data for one ribbon button that runs commandType from assemblyPath. If an
        /// icon cannot be created at 16 or 32 pixels, that image is simply left unset.
        /// </summary>
        private static PushButtonData CreateToolButtonData(
            string internalName,
            string title,
            string assemblyPath,
            Type commandType,
            string iconToolId,
            string tooltip,
            bool isDark)
        {
            ImageSource? smallIcon = Veltavex.UI.BrandAssets.CreateToolRibbonIcon(iconToolId, 16, isDark);
            ImageSource? largeIcon = Veltavex.UI.BrandAssets.CreateToolRibbonIcon(iconToolId, 32, isDark);

            var button = new PushButtonData(
                internalName,
                title,
                assemblyPath,
                commandType.FullName)
            {
                ToolTip = tooltip,
                AvailabilityClassName = typeof(ProjectCommandAvailability).FullName
            };

            if (smallIcon is not null) button.Image = smallIcon;
            if (largeIcon is not null) button.LargeImage = largeIcon;
            return button;
        }

        private static void AddToolButton(
            RibbonPanel panel,
            string internalName,
            string title,
            string assemblyPath,
            Type commandType,
            string iconToolId,
            string tooltip)
        {
            // The host theme is read again for each button, so each icon is drawn for the theme
            // active when that button is created.
            panel.AddItem(CreateToolButtonData(
                internalName,
                title,
                assemblyPath,
                commandType,
                iconToolId,
                tooltip,
                Veltavex.Shared.Ui.VeltavexTheme.IsHostDarkTheme()));
        }

        /// <summary>
        /// Adds the Enterprise split button with the Hub entry first, then a separator and five
        /// suite commands. If the panel does not return a SplitButton, a single plain Hub button
        /// with the same internal name is added instead.
        /// </summary>
        private static void AddEnterpriseSplitButton(RibbonPanel panel, string assemblyPath)
        {
            var isDark = Veltavex.Shared.Ui.VeltavexTheme.IsHostDarkTheme();
            var splitButtonData = new SplitButtonData(
                "SolveEnterprise75Split",
                "Enterprise\nBIM Auditor");

            var pulldown = panel.AddItem(splitButtonData) as SplitButton;
            if (pulldown is null)
            {
                AddToolButton(
                    panel,
                    "SolveEnterprise75",
                    "Enterprise\nBIM Auditor",
                    assemblyPath,
                    typeof(EnterpriseAuditorCommand),
                    "solve.enterprise75",
                    "5 disiplin alt stüdyosu + Hub üzerinde 75 kurumsal BIM denetim motorunu çalıştırır.");
                return;
            }

            // The button itself is the 75-engine Hub entry. Its arrow exposes
            // the direct five-studio command tree in the native dropdown.
            pulldown.IsSynchronizedWithCurrentItem = false;
            pulldown.AddPushButton(CreateToolButtonData(
                "SolveEnterprise75",
                "Enterprise\nBIM Auditor (Hub)",
                assemblyPath,
                typeof(EnterpriseAuditorCommand),
                "solve.enterprise75",
                "5 disiplin alt stüdyosunu ve 75 kurumsal BIM motorunu merkezi Hub üzerinden başlatır.",
                isDark));

            pulldown.AddSeparator();
            // All five suite buttons share the "solve.enterprise75" icon. The counts in their
            // labels (20 + 15 + 15 + 11 + 14) add up to 75, the number shown on the Hub entry.
            pulldown.AddPushButton(CreateToolButtonData("SolveEntBepSuite", "1. BEP & ISO 19650 (20)", assemblyPath, typeof(EnterpriseBepSuiteCommand), "solve.enterprise75", "ISO 19650 CDE, BEP karnesi, parametre matrisi, Shared Parameter GUID, IFC4/COBie, link ve workset alt stüdyosu.", isDark));
            pulldown.AddPushButton(CreateToolButtonData("SolveEntDocsSuite", "2. Pafta & Görünüm QA (15)", assemblyPath, typeof(EnterpriseDocsSuiteCommand), "solve.enterprise75", "Pafta, viewport, görünüm şablonu, filtre ezmesi, ölçü zinciri, etiket ve revizyon alt stüdyosu.", isDark));
            pulldown.AddPushButton(CreateToolButtonData("SolveEntArchSuite", "3. Mimari & Yangın ESG (15)", assemblyPath, typeof(EnterpriseArchSafetySuiteCommand), "solve.enterprise75", "Mahal/kaplama, duvar/cephe, yangın kaçışı, merdiven Blondel, ADA, akustik RT60 ve karbon alt stüdyosu.", isDark));
            pulldown.AddPushButton(CreateToolButtonData("SolveEntMepSuite", "4. MEP & Çakışma (11)", assemblyPath, typeof(EnterpriseMepClashSuiteCommand), "solve.enterprise75", "3B voxel çakışma, rezervasyon, MEP bağlantı, elektrik pano, yangın damperi, medikal gaz ve temiz oda alt stüdyosu.", isDark));
            pulldown.AddPushButton(CreateToolButtonData("SolveEntStructSuite", "5. Statik, 5D & FM/Cx (14)", assemblyPath, typeof(EnterpriseStructFmSuiteCommand), "solve.enterprise75", "Aks/kot, arazi/Toposolid, kolon/kiriş, paspayı, sismik askı, 5D metraj BOQ ve FM/Cx alt stüdyosu.", isDark));
        }

        private static Assembly? OnAssemblyResolve(object? sender, ResolveEventArgs args)
        {
            try
            {
                var name = new AssemblyName(args.Name).Name;
                if (string.IsNullOrWhiteSpace(name)) return null;

                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrWhiteSpace(dir)) return null;

                var candidate = Path.Combine(dir!, name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Given as the AvailabilityClassName for every ribbon button, so Revit never greys them out.
    /// </summary>
    public sealed class ProjectCommandAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            // All Solve Veltavex buttons stay enabled; the commands
            // check for an open document themselves.
            return true;
        }
    }

    /// <summary>
    /// First ribbon button: opens the main license window.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public sealed class LicenseWindowCommand : IExternalCommand
    {
        /// <summary>
        /// Passes "license", which LaunchToolOrLicense treats as a license request that needs no
        /// open project.
        /// </summary>
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e)
        {
            return App.LaunchToolOrLicense(c, "license", ref m);
        }
    }

}
