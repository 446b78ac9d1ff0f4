/*
 * Maps each Revit ribbon command to a string key and hands the command data, that key and Revit's
 * message slot to one of two static launchers on App: LaunchToolOrLicense for single tools and
 * LaunchEnterpriseSuite for suite groups. No class holds state or reads the document itself. Each
 * Execute returns the launcher's result straight to Revit. The keys are plain literals, so the
 * compiler does not check them against anything.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Veltavex.Revit
{
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction around Execute. Any model change
    /// made on this path needs its own Transaction, started and committed by the code that makes
    /// it. This is the only class here that also declares manual regeneration.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public sealed class AboutSolveCommand : IExternalCommand
    {
        /// <summary>
        /// m is passed by ref so the launcher can set the text Revit shows when the result is
        /// Failed. The key "about" has no "solve." prefix, unlike the other single-tool keys below.
        /// </summary>
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "about", ref m);
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ModelHealthCommand : IExternalCommand
    {
        /// <summary>
        /// The class name and the key are linked only by this line. Renaming the class leaves the
        /// key as it is, and editing the key leaves the class name unchanged.
        /// </summary>
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.health", ref m);
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class EnterpriseAuditorCommand : IExternalCommand
    {
        /// <summary>
        /// Although named Enterprise, this command goes through LaunchToolOrLicense with a "solve."
        /// key, not through LaunchEnterpriseSuite like the suite commands that follow.
        /// </summary>
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.enterprise75", ref m);
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class EnterpriseBepSuiteCommand : IExternalCommand
    {
        /// <summary>
        /// The five Enterprise…SuiteCommand classes pass bare group keys such as "bep_governance",
        /// with no "solve." prefix, to LaunchEnterpriseSuite. Moving a key between the two
        /// launchers changes which method receives it.
        /// </summary>
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchEnterpriseSuite(c, "bep_governance", ref m);
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class EnterpriseDocsSuiteCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchEnterpriseSuite(c, "docs_sheets", ref m);
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class EnterpriseArchSafetySuiteCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchEnterpriseSuite(c, "arch_safety_esg", ref m);
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class EnterpriseMepClashSuiteCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchEnterpriseSuite(c, "mep_clash", ref m);
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class EnterpriseStructFmSuiteCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchEnterpriseSuite(c, "struct_site_fm", ref m);
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class NamingControllerCommand : IExternalCommand
    {
        /// <summary>
        /// From here on, every command uses LaunchToolOrLicense with a key of the form "solve."
        /// plus a lower-case, underscore-separated name.
        /// </summary>
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.naming_controller", ref m);
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class AiQcCheckerCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.ai_qc", ref m);
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class RoomMaterialCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.room_materials", ref m);
    }
    /// <summary>
    /// From here on the classes follow the same pattern, so a new ribbon button needs only a new
    /// class and key; the ribbon entry must name the class in full, Veltavex.Revit plus the
    /// class name, or Revit cannot load it.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class RoomSyncCommand : IExternalCommand
    {
        /// <summary>
        /// Execute adds nothing to the launcher's result. Succeeded, Cancelled or Failed reaches
        /// Revit unchanged, together with whatever m was set to.
        /// </summary>
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.room_sync", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class ChangeFinishesCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.change_finishes", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class FinishByRoomCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.finish_by_room", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class RoomTo3DCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.room_to_3d", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class Room3DNameCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.room_3d_name", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class WallAreaCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.wall_area", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class WallElevationsCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.wall_elevations", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class WallMarkToCommand : IExternalCommand
    {
        /// <summary>
        /// The key here is "solve.wall_mark", so the class name and the key do not share the same
        /// wording. Search for the key, not the class name, when tracing this button.
        /// </summary>
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.wall_mark", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class WallOpeningCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.wall_openings", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class UnderlayPrepCommand : IExternalCommand
    {
        /// <summary>
        /// Each Execute runs on Revit's API thread during the command call. The launcher receives
        /// the same ExternalCommandData Revit supplied, so it can reach the active document through
        /// it.
        /// </summary>
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.underlay_prep", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class RemoveCategoriesCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.remove_categories", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class ViewportLinerCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.viewport_liner", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class RoomBookAutopilotCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.room_book", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class LogoToVectorCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.logo_to_vector", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class AutoDimensionCommand : IExternalCommand
    {
        /// <summary>
        /// The auto-dimension and dimension-inspector commands differ only in their keys. Both pass
        /// through the same launcher, so any difference in behaviour comes from how the key is
        /// handled.
        /// </summary>
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.auto_dimension", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class DimensionInspectorCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.dimension_inspector", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class LineLengthCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.line_length", ref m);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class CapitalizerCommand : IExternalCommand
    {
        /// <summary>
        /// This is the last command. A new one needs its own class, the Transaction attribute that
        /// Revit requires on every external command, and a key that no other class sends, since two
        /// classes with the same key would give the launcher identical input.
        /// </summary>
        public Result Execute(ExternalCommandData c, ref string m, ElementSet e) => App.LaunchToolOrLicense(c, "solve.capitalizer", ref m);
    }
}
