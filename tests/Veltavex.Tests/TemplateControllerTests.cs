/*
 * Exercises the naming controller in two layers. The first layer drives
 * TemplateControllerStudio.ExecuteStudioAction with JSON replies on a model built in one
 * transaction; the second calls the static rules and service directly. The studio calls depend on
 * order: validate_all must run first on the same studio instance. A later rename throws if no
 * review exists or if its options differ from those the review used. Membership in the "Roaming
 * profile" collection keeps xUnit from running these tests in parallel with others in that
 * collection.
 */
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.TemplateController;

namespace Veltavex.Tests;

/// <summary>Template / Naming Controller: studio jobs on a stand-in model, then the naming rules they rest on.</summary>
[Collection("Roaming profile")]
public class TemplateControllerTests : TempConfigHome
{
    /// <summary>
    /// A single studio instance lives for the whole model, so the review stored by validate_all is
    /// still there for the fix, dry-run and rollback actions that follow.
    /// </summary>
    private sealed class Model
    {
        public Document Doc = null!;
        public ToolLaunchContext Ctx = null!;
        public TemplateControllerStudio Studio = new();
        public Family Door = null!;
        public Family Window = null!;
        public WallType Wall = null!;
        public Material Concrete = null!;
        public Level Level = null!;
        public View Plan = null!;
    }

    // A door family, a wall type, a concrete material, a level and a plan whose copy suffix leads back to the level's name.
    private static Model Build()
    {
        var app = new Application();
        // The GUID in the title makes the path from DefaultHistoryPath(Doc.Title) differ for each
        // test.
        var m = new Model { Doc = new Document(app, "NamingTest_" + Guid.NewGuid().ToString("N")) };
        using (var t = new Transaction(m.Doc, "model"))
        {
            t.Start();
            m.Door = new Family(m.Doc, BuiltInCategory.OST_Doors, "Door Single");
            m.Window = new Family(m.Doc, BuiltInCategory.OST_Windows, "Window Double");
            m.Wall = new WallType(m.Doc, "Basic Wall");
            m.Concrete = new Material(m.Doc, "Beton") { MaterialClass = "Concrete" };
            m.Level = Level.Create(m.Doc, 0.0);
            // The level is renamed after Level.Create so that the plan's "Level 1 Copy 1" collides
            // with it once "Copy 1" is stripped.
            m.Level.Name = "Level 1";
            m.Plan = new ViewPlan(m.Doc, ViewType.FloorPlan, "Level 1 Copy 1", m.Level.Id);
            t.Commit();
        }
        // The studio gets the test document through a UIApplication whose active UIDocument is set
        // to it.
        m.Ctx = new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = new UIDocument(m.Doc) });
        return m;
    }

    // Every rule option is sent, as the page's deck does, so saved user settings never leak in.
    private static Dictionary<string, object?> Payload(params (string Key, object? Value)[] extra)
    {
        // Column options are strings: "0" and "1" are the code and description columns, and "-1"
        // means no category column. All six cat_ switches are on, so every element kind is
        // audited.
        var payload = new Dictionary<string, object?>
        {
            ["naming_prefix"] = "", ["prefix"] = "", ["separator"] = "_", ["ascii_only"] = true, ["allow_spaces"] = false,
            ["strip_copy"] = false, ["enforce_upper"] = false, ["use_csv_mapping"] = false, ["find_text"] = "", ["replace_text"] = "",
            ["csv_path"] = "", ["reference_preset"] = "custom", ["code_col"] = "0", ["desc_col"] = "1", ["category_col"] = "-1", ["csv_has_header"] = true,
            ["cat_families"] = true, ["cat_walltypes"] = true, ["cat_materials"] = true, ["cat_views"] = true, ["cat_sheets"] = true, ["cat_levels"] = true,
        };
        // A null value leaves the key out, so the option kept by the handler stays.
        foreach (var (key, value) in extra) if (value is null) payload.Remove(key); else payload[key] = value;
        return payload;
    }

    /// <summary>
    /// Parses the studio's JSON reply and fails the test with the reply's own message when "ok" is
    /// false. Only successful replies reach the caller.
    /// </summary>
    private static JsonElement Run(Model m, string action, params (string Key, object? Value)[] extra)
    {
        var reply = JsonDocument.Parse(m.Studio.ExecuteStudioAction(m.Ctx, action, Payload(extra))).RootElement;
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetProperty("message").GetString());
        return reply;
    }

    [Fact]
    public void FixAll_LeavesAHistoryFileThatCannotBeReadAsItIs()
    {
        var m = Build();
        var historyPath = TemplateControllerHistory.DefaultHistoryPath(m.Doc.Title);
        Directory.CreateDirectory(Path.GetDirectoryName(historyPath)!);
        // Leaves an unterminated JSON array in the history file, which cannot be parsed.
        File.WriteAllText(historyPath, "{\"snapshots\": [");
        Run(m, "validate_all", ("strip_copy", true));
        Run(m, "fix_all", ("strip_copy", true));

        Assert.Equal("DR_Door_Single", m.Door.Name);
        // The rename still goes through, and the unreadable history is left byte for byte as it
        // was rather than replaced.
        Assert.Equal("{\"snapshots\": [", File.ReadAllText(historyPath));
    }

    [Fact]
    public void FixAll_RenamesEveryInvalidNameToItsRuleTarget()
    {
        var m = Build();
        // The review and the fix both get strip_copy, because fix_all refuses options that differ
        // from the review.
        Run(m, "validate_all", ("strip_copy", true));
        Run(m, "fix_all", ("strip_copy", true));

        Assert.Equal("DR_Door_Single", m.Door.Name);
        Assert.Equal("WAL_Basic_Wall", m.Wall.Name);
        // A material with MaterialClass "Concrete" gets MasterFormat division 03 as its lead code.
        Assert.Equal("03_Beton", m.Concrete.Name);
        // Stripping "Copy 1" gives the level's name, so the plan takes the collision suffix.
        Assert.Equal("Level 1_01", m.Plan.Name);
        Assert.Equal("WIN_Window_Double", m.Window.Name);
        // The level is already valid and keeps its name.
        Assert.Equal("Level 1", m.Level.Name);
    }

    [Fact]
    public void FixAll_FollowsThePrefixSeparatorAndStripCopyOptions()
    {
        var m = Build();
        Family casement;
        Material paint;
        using (var t = new Transaction(m.Doc, "coded names"))
        {
            t.Start();
            casement = new Family(m.Doc, BuiltInCategory.OST_Windows, "WIN_Casement");
            paint = new Material(m.Doc, "09_Paint_White") { MaterialClass = "Paint" };
            t.Commit();
        }
        // The same option array goes to both calls so that the fix matches the review.
        var options = new (string, object?)[] { ("naming_prefix", "PRJ"), ("prefix", "PRJ"), ("separator", "-"), ("strip_copy", false) };

        Run(m, "validate_all", options);
        Run(m, "fix_all", options);

        // The code a name already carries is not repeated; the separator joins materials too; the copy suffix stays.
        Assert.Equal("PRJ-WIN-Casement", casement.Name);
        Assert.Equal("PRJ-09-Paint_White", paint.Name);
        Assert.Equal("PRJ-Level 1 Copy 1", m.Plan.Name);
    }

    [Fact]
    public void DryRun_LeavesTheModel_ApplyDryRunRenamesOnlyItsScope()
    {
        var m = Build();
        Run(m, "validate_all");
        // The preview covers only the fix_materials scope and reports "Dry-Run" without renaming
        // anything.
        var preview = Run(m, "dryrun_rename", ("dryrun_scope", "fix_materials"));
        Assert.Contains("Dry-Run", preview.GetProperty("message").GetString());
        Assert.Equal("Beton", m.Concrete.Name);

        // apply_dryrun applies only what the preview planned: the material changes and the door is
        // left alone.
        Run(m, "apply_dryrun");
        Assert.Equal("03_Beton", m.Concrete.Name);
        Assert.Equal("Door Single", m.Door.Name);
    }

    [Fact]
    public void RollbackLast_RestoresTheNamesOfTheLastBatch()
    {
        var m = Build();
        Run(m, "validate_all");
        Run(m, "fix_all");
        // rollback_last undoes the whole fix_all batch, including the plan whose copy suffix had
        // been touched.
        Run(m, "rollback_last");

        Assert.Equal("Door Single", m.Door.Name);
        Assert.Equal("Basic Wall", m.Wall.Name);
        Assert.Equal("Beton", m.Concrete.Name);
        Assert.Equal("Level 1 Copy 1", m.Plan.Name);
    }

    [Fact]
    public void ExportCsv_WritesTheAuditRowsWithTheirSuggestions()
    {
        var m = Build();
        Run(m, "validate_all");
        // A unique temp path per run, deleted at the end.
        var path = Path.Combine(Path.GetTempPath(), "naming_" + Guid.NewGuid().ToString("N") + ".csv");
        var reply = Run(m, "export_csv", ("export_path", path));

        Assert.Equal(path, reply.GetProperty("export_path").GetString());
        var text = File.ReadAllText(path);
        // Each audit row writes its current name and its suggestion as adjacent quoted fields.
        Assert.Contains("\"Door Single\",\"DR_Door_Single\"", text);
        Assert.Contains("\"Beton\",\"03_Beton\"", text);
        File.Delete(path);
    }

    [Fact]
    public void ExportHtmlReport_ToAnExistingFolderWritesInsideIt()
    {
        var m = Build();
        var dir = Directory.CreateTempSubdirectory("naming_report").FullName;
        var reply = Run(m, "export_html_report", ("export_path", dir));

        // When given an existing folder, the export returns a file path inside that folder.
        Assert.Equal(dir, Path.GetDirectoryName(reply.GetProperty("export_path").GetString()));
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public void ApplyCsvMapping_UploadedDictionaryCodeLeadsTheTarget()
    {
        var m = Build();
        // Uploads CSV text with a header row; the single data row gives code BW1.
        Run(m, "browse_csv", ("file_name", "walls.csv"), ("csv_content", "Code,Description,Section\nBW1,Basic wall system,Walls\n"));
        // A null csv_path drops the key, so the handler keeps the uploaded file instead of an
        // empty path. The message names the one rule loaded.
        var reply = Run(m, "apply_csv_mapping", ("csv_path", null), ("use_csv_mapping", true));
        Assert.Contains("1", reply.GetProperty("message").GetString());

        Run(m, "fix_families", ("csv_path", null), ("use_csv_mapping", true));
        // The dictionary code comes before the category abbreviation and the cleaned name.
        Assert.Equal("BW1_WAL_Basic_Wall", m.Wall.Name);
    }

    [Fact]
    public void StudioRefusesRenamesWithoutAMatchingReview()
    {
        var m = Build();
        // With no prior review, fix_all throws rather than returning ok=false.
        Assert.Throws<InvalidOperationException>(() => m.Studio.ExecuteStudioAction(m.Ctx, "fix_all", Payload()));

        Run(m, "validate_all");
        // The review used "_" as separator, so a fix asking for "-" is refused and the door keeps
        // its name.
        Assert.Throws<InvalidOperationException>(() => m.Studio.ExecuteStudioAction(m.Ctx, "fix_all", Payload(("separator", "-"))));
        Assert.Equal("Door Single", m.Door.Name);

        Run(m, "validate_all");
        // rename_selected takes "id=name" pairs joined by ";". Here two elements are given the
        // same target.
        var pairs = m.Door.Id.Value + "=Same_Name;" + m.Window.Id.Value + "=Same_Name";
        // Hand-edited targets that collide are refused rather than silently suffixed.
        Assert.Throws<InvalidOperationException>(() => m.Studio.ExecuteStudioAction(m.Ctx, "rename_selected", Payload(("rename_pairs", pairs))));
        // An unknown action name raises ArgumentException.
        Assert.Throws<ArgumentException>(() => m.Studio.ExecuteStudioAction(m.Ctx, "no_such_action", Payload()));
    }

    [Fact]
    public void UniFormat_SuggestsPrefixAbbreviationAndCleanCore_AndTheSuggestionValidates()
    {
        // "Çelik  Duvar" becomes prefix ABC, the Walls abbreviation WAL, and an ASCII core in
        // which Ç becomes C and the double space becomes a single separator. The result also
        // carries the Walls UniFormat code B2010.
        var result = TemplateControllerRules.ValidateUniFormat("Çelik  Duvar", "Walls", "ABC", "_", true, false);
        Assert.False((bool)result["is_valid"]);
        Assert.Equal("ABC_WAL_Celik_Duvar", result["suggested_name"]);
        Assert.Equal("B2010", result["uniformat_code"]);
        // Feeding the suggestion back in validates, so applying a suggestion is stable.
        Assert.True((bool)TemplateControllerRules.ValidateUniFormat("ABC_WAL_Celik_Duvar", "Walls", "ABC", "_", true, false)["is_valid"]);

        // With the last flag true, the space does not make the name invalid; it only raises
        // has_space_warning.
        var spaced = TemplateControllerRules.ValidateUniFormat("DR_Door Single", "Doors", "", "_", true, true);
        Assert.True((bool)spaced["is_valid"]);
        Assert.True((bool)spaced["has_space_warning"]);
        // A lower-case abbreviation already in the name is upper-cased in place rather than added
        // a second time.
        Assert.Equal("ENT_Tree", TemplateControllerRules.ValidateUniFormat("ent_Tree", "Entourage", "", "_", true, false)["suggested_name"]);
    }

    [Fact]
    public void MasterFormat_AndFileHealth_PickDivisionAndStripCopies()
    {
        // Class "Metal" maps to division 05, while an unknown class such as "Gas" falls back to
        // 01.
        Assert.Equal("05", TemplateControllerRules.ValidateMasterFormat("Steel", "Metal", "", true)["masterformat_code"]);
        Assert.Equal("01_Unknown", TemplateControllerRules.ValidateMasterFormat("Unknown", "Gas", "", true)["suggested_name"]);
        // A name that already starts with its division code is valid, even with a space, when the
        // last flag is false.
        Assert.True((bool)TemplateControllerRules.ValidateMasterFormat("09_Boya Beyaz", "Paint", "", false)["is_valid"]);

        // The " - Copy 2" tail is stripped and the angle brackets are replaced, so "Section _A"
        // remains.
        var health = TemplateControllerRules.EvaluateFileHealthRules("Section <A> - Copy 2", "", "_", true);
        Assert.False((bool)health["is_valid"]);
        Assert.Equal("Section _A", health["suggested_name"]);
        // Copy suffixes are found in Turkish ("Kopyası 3") and in the "(2)" form. "Photocopy"
        // keeps its "copy" because it is part of the word.
        Assert.Equal("Plan", TemplateControllerRules.StripCopySuffix("Plan Kopyası 3"));
        Assert.Equal("Wall", TemplateControllerRules.StripCopySuffix("Wall (2)"));
        Assert.Equal("Photocopy", TemplateControllerRules.StripCopySuffix("Photocopy"));
    }

    [Fact]
    public void CollisionFreePlan_SuffixesRepeatsPerNamespace_AndCountsUnchanged()
    {
        Dictionary<string, object> Row(long id, string ns, string current, string target) => new()
        { ["element_id"] = id, ["namespace"] = ns, ["current_name"] = current, ["suggested_name"] = target };
        // The second argument lists names that already exist in the model. They are matched
        // without regard to case, so "Taken" collides with "taken".
        var plan = TemplateControllerRules.SimulateBatchNamingCollisionFreePlan(new List<IDictionary<string, object>>
        {
            Row(1, "Material", "a", "03_A"), Row(2, "Material", "b", "03_A"), Row(3, "Family", "c", "03_A"),
            Row(4, "Family", "same", "same"), Row(5, "Family", "wal_x", "WAL_x"), Row(6, "Family", "d", "Taken"),
        }, new[] { "taken" });
        var finals = ((List<Dictionary<string, object>>)plan["operations"]).ToDictionary(o => (long)o["element_id"], o => (string)o["final_name"]);

        // Traced: ids 1 and 2 share the Material target, so the second gets "_01". Id 3 has the
        // same target in the Family namespace and keeps it. Id 5 differs from its current name
        // only by case and needs no suffix. Id 6 hits the existing "taken" and becomes "Taken_01".
        Assert.Equal(new[] { "03_A", "03_A_01", "03_A", "WAL_x", "Taken_01" }, new[] { finals[1], finals[2], finals[3], finals[5], finals[6] });
        // Id 4's target equals its current name, so it gets no operation and counts as unchanged.
        Assert.False(finals.ContainsKey(4));
        Assert.Equal(1, plan["unchanged_count"]);
        Assert.Equal(2, plan["collision_resolved_count"]);
        // rollback_map is keyed by element id as a string and holds the name before renaming.
        Assert.Equal("b", ((IDictionary<string, string>)plan["rollback_map"])["2"]);
    }

    [Fact]
    public void RenameTargets_RejectEmptyAndForbidden_AndNormalise()
    {
        // Targets that are blank after trimming, or that contain braces, are refused.
        Assert.False((bool)TemplateControllerRules.EvaluateTargetNameForRename("   ", false)["is_allowed"]);
        Assert.False((bool)TemplateControllerRules.EvaluateTargetNameForRename("A{B}", false)["is_allowed"]);
        // With the flag true, Ş is folded to S, runs of spaces collapse to one, and the ends are
        // trimmed.
        var ok = TemplateControllerRules.EvaluateTargetNameForRename("  Şap   Kat ", true);
        Assert.True((bool)ok["is_allowed"]);
        Assert.Equal("Sap Kat", ok["normalized_name"]);
        // The "Copy" text becomes "x" and the name is upper-cased. The non-ASCII Ç stays because
        // ASCII folding is off here.
        Assert.Equal("ÇATI_X", TemplateControllerRules.ApplyNamingTransforms("Çatı_Copy", "x", "Copy", "x", false, true, false));
    }

    [Fact]
    public void ReferenceParsers_ReadCsvAndJsonShapes_AndReportBadInput()
    {
        // Semicolon-delimited input with a header. The quoted field keeps its inner ";", and the
        // all-empty row yields no rule.
        var csv = TemplateControllerRules.ParseCsvNamingConventions("Kod;Açıklama;Bölüm\nM3;\"3D model; federated\";Type\n;;\n");
        var rule = Assert.Single((List<Dictionary<string, object>>)csv["rules"]);
        Assert.Equal(("M3", "3D model; federated", "Type"), ((string)rule["code"], (string)rule["description"], (string)rule["section"]));

        // An object-valued property (Role) turns each entry into a rule whose section is the
        // property name. The Items array supplies code, description and section. The plain "title"
        // string adds nothing.
        var json = TemplateControllerRules.ParseJsonNamingReference("{\"title\":\"x\",\"Role\":{\"A\":\"Architect\"},\"Items\":[{\"code\":\"DR\",\"description\":\"Drawing\",\"section\":\"Type\"}]}");
        var rules = (List<Dictionary<string, object>>)json["rules"];
        Assert.Equal(new[] { "A|Role", "DR|Type" }, rules.Select(r => r["code"] + "|" + r["section"]));
        // Malformed JSON comes back as a non-empty "error" entry instead of an exception.
        Assert.NotEqual("", TemplateControllerRules.ParseJsonNamingReference("{oops")["error"]);
    }

    [Fact]
    public void LoadCsvConventions_MissingFileFallsBackOnlyWhenAllowed()
    {
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        // By default a missing file throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => TemplateControllerService.LoadCsvConventions(missing));

        // With the fallback allowed, the bundled convention CSV is loaded and reported through
        // fallback_used and csv_path.
        var fallback = TemplateControllerService.LoadCsvConventions(missing, fallbackToBundledIfMissing: true);
        Assert.Equal(true, fallback["fallback_used"]);
        Assert.Equal("REFXX-PAA-XX-XX-IM-R-IMGT-0010-A01.csv", fallback["csv_path"]);
        Assert.Contains((List<Dictionary<string, object>>)fallback["rules"], r => (string)r["code"] == "M3" && (string)r["section"] == "Type");
    }
}
