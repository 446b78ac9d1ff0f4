/*
 * Drives the capitalizer studios against a small in-memory plan built by Build, sending named
 * actions with option dictionaries and parsing the JSON replies. Project-studio tests run preview,
 * then apply: the preview reply supplies a token and row ids, and apply is accepted only while
 * that token matches the options sent with it. Other tests check that uppercasing keeps bold
 * ranges and Turkish dotted capitals, that current-view scope leaves sheets alone, and that a
 * rename which would duplicate a level name is flagged.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;
using Veltavex.Tools.Capitalizer;

namespace Veltavex.Tests;

[Collection("Roaming profile")]
public class CapitalizerTests : TempConfigHome
{
    // A plan with the note "istanbul şubesi" (its first word bold), the room "mutfak" and the
    // levels "kat a" and "KAT A".
    private sealed class Model
    {
        public Document Doc = null!;
        public TextNote Note = null!;
        public Room Room = null!;
        public Level LowerLevel = null!;
        public ToolLaunchContext Context = null!;
    }

    /// <summary>
    /// Every element is created inside one committed transaction. The plan is then made the active
    /// view, so current_view scope resolves to it. Each test calls Build, so no two tests share a
    /// document.
    /// </summary>
    private static Model Build()
    {
        var app = new Autodesk.Revit.ApplicationServices.Application();
        var m = new Model { Doc = app.NewProjectDocument("Capitalizer") };
        ViewPlan view;
        using (var t = new Transaction(m.Doc, "model"))
        {
            t.Start();
            m.LowerLevel = Level.Create(m.Doc, 0.0);
            m.LowerLevel.Name = "kat a";
            // The upper level is named "KAT A" so that uppercasing the lower level's "kat a" would
            // produce a duplicate name.
            Level.Create(m.Doc, 10.0).Name = "KAT A";
            view = new ViewPlan(m.Doc, ViewType.FloorPlan, "PLAN", m.LowerLevel.Id);
            m.Note = TextNote.Create(m.Doc, view.Id, XYZ.Zero, "istanbul şubesi", new TextNoteType(m.Doc, "2.5 mm").Id);
            using (var formatted = m.Note.GetFormattedText())
            {
                // TextRange(0, 8) covers the eight characters of "istanbul". The space and
                // "şubesi", characters 8 to 14, stay regular.
                formatted.SetBoldStatus(new TextRange(0, 8), true);
                m.Note.SetFormattedText(formatted);
            }
            m.Room = new Room(m.Doc, m.LowerLevel.Id);
            m.Room.get_Parameter(BuiltInParameter.ROOM_NAME)!.Set("mutfak");
            t.Commit();
        }
        m.Context = new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = new UIDocument(m.Doc) { ActiveView = view } });
        return m;
    }

    /// <summary>
    /// Returns a fresh dictionary on each call, so a test can change one key in its apply payload
    /// without touching what the preview was sent.
    /// </summary>
    private static Dictionary<string, object?> Options(params string[] targets) => new()
    {
        ["mode"] = "all_caps", ["scope"] = "all", ["turkish"] = true, ["targets"] = targets.ToList<object?>(),
    };

    private static JsonElement Run(CapitalizerProjectStudio studio, Model m, string action, Dictionary<string, object?> payload) =>
        JsonDocument.Parse(studio.ExecuteStudioAction(m.Context, action, payload)).RootElement;

    /// <summary>
    /// Keys each row by its "id". ToDictionary throws if a preview ever returns the same id twice.
    /// </summary>
    private static Dictionary<string, JsonElement> Rows(JsonElement preview) =>
        preview.GetProperty("rows").EnumerateArray().ToDictionary(r => r.GetProperty("id").GetString()!);

    [Fact]
    public void Apply_with_the_review_token_uppercases_in_turkish_and_keeps_the_bold_word()
    {
        var m = Build();
        var studio = new CapitalizerProjectStudio();
        var preview = Run(studio, m, "preview", Options("notes", "rooms"));
        var payload = Options("notes", "rooms");
        // The apply payload repeats the preview's options and adds the preview's "review" token
        // and every previewed row id.
        payload["review"] = preview.GetProperty("review").GetString();
        payload["selected_ids"] = Rows(preview).Keys.ToList<object?>();

        var reply = Run(studio, m, "apply", payload);

        Assert.True(reply.GetProperty("applied").GetBoolean());
        // Turkish casing turns i into İ, a single UTF-16 character, so the 15-character text keeps
        // its length. The bold range 0 to 8 therefore still spans exactly the first word.
        Assert.Equal("İSTANBUL ŞUBESİ", m.Note.Text);
        Assert.Equal("MUTFAK", m.Room.get_Parameter(BuiltInParameter.ROOM_NAME)!.AsString());
        using var formatted = m.Note.GetFormattedText();
        Assert.Equal(FormatStatus.All, formatted.GetBoldStatus(new TextRange(0, 8)));
        Assert.Equal(FormatStatus.None, formatted.GetBoldStatus(new TextRange(8, 7)));
    }

    [Fact]
    public void Apply_without_the_matching_review_token_is_refused_and_changes_nothing()
    {
        var m = Build();
        var studio = new CapitalizerProjectStudio();
        var preview = Run(studio, m, "preview", Options("notes"));
        var payload = Options("notes");
        // A token that differs from the preview's makes apply throw, and the note keeps its
        // lowercase text.
        payload["review"] = "stale";
        payload["selected_ids"] = Rows(preview).Keys.ToList<object?>();

        Assert.Throws<InvalidOperationException>(() => Run(studio, m, "apply", payload));
        Assert.Equal("istanbul şubesi", m.Note.Text);
    }

    [Fact]
    public void Apply_with_options_changed_since_the_preview_is_refused()
    {
        var m = Build();
        var studio = new CapitalizerProjectStudio();
        var preview = Run(studio, m, "preview", Options("notes"));
        var payload = Options("notes");
        // The token is genuine but was issued for all_caps, so switching mode to lowercase makes
        // it mismatch and apply throws.
        payload["mode"] = "lowercase";
        payload["review"] = preview.GetProperty("review").GetString();
        payload["selected_ids"] = Rows(preview).Keys.ToList<object?>();

        Assert.Throws<InvalidOperationException>(() => Run(studio, m, "apply", payload));
        Assert.Equal("istanbul şubesi", m.Note.Text);
    }

    [Fact]
    public void Apply_after_the_project_audit_with_the_page_targets_is_not_refused_as_stale()
    {
        var m = Build();
        var studio = new CapitalizerProjectStudio();
        // The audit ran with only notes as targets, yet apply selects the room's id and succeeds.
        // A token from open_project_audit is therefore not bound to the targets the page sends.
        var audit = Run(studio, m, "open_project_audit", Options("notes"));
        var payload = Options("notes");
        payload["review"] = audit.GetProperty("review").GetString();
        payload["selected_ids"] = new List<object?> { m.Room.Id.Value.ToString() };

        Assert.True(Run(studio, m, "apply", payload).GetProperty("applied").GetBoolean());
        Assert.Equal("MUTFAK", m.Room.get_Parameter(BuiltInParameter.ROOM_NAME)!.AsString());
    }

    [Fact]
    public void Current_view_scope_on_a_plan_leaves_the_sheet_names_alone()
    {
        var m = Build();
        ViewSheet sheet;
        using (var t = new Transaction(m.Doc, "sheet")) { t.Start(); sheet = new ViewSheet(m.Doc, "A101", "kapak"); t.Commit(); }
        // The other studio takes separate target_notes and target_sheets flags. With the plan as
        // active view, the sheet lies outside current_view scope, so its name stays lowercase.
        var payload = new Dictionary<string, object?> { ["mode"] = "upper", ["scope"] = "current_view", ["target_notes"] = false, ["target_sheets"] = true };

        new CapitalizerStudio().ExecuteStudioAction(m.Context, "run", payload);

        Assert.Equal("kapak", sheet.Name);
    }

    [Fact]
    public void Load_sample_replies_with_the_text_of_a_note_in_the_model()
    {
        var m = Build();

        // With scope all, load_sample replies with the note's text as it stands in the model.
        var reply = JsonDocument.Parse(new CapitalizerStudio().ExecuteStudioAction(m.Context, "load_sample", new Dictionary<string, object?> { ["scope"] = "all" })).RootElement;

        Assert.Equal("istanbul şubesi", reply.GetProperty("sample").GetString());
    }

    [Fact]
    public void A_new_name_that_would_repeat_another_level_name_is_not_ready()
    {
        var m = Build();
        var rows = Rows(Run(new CapitalizerProjectStudio(), m, "preview", Options("levels")));

        // Uppercasing "kat a" gives "KAT A", the name the upper level already has. The row shows
        // that new name but is marked not ready.
        var row = rows[m.LowerLevel.Id.Value.ToString()];
        Assert.Equal("KAT A", row.GetProperty("after").GetString());
        Assert.False(row.GetProperty("ready").GetBoolean());
    }
}
