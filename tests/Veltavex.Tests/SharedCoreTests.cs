/*
 * Unit tests for the shared core helpers: JSON writing and parsing (key order, number types,
 * escaping, depth limits), Turkish-aware folding, casing and matching, bilingual UI label
 * cleaning, mojibake repair, the ToUnicode options, and copying a parameter value between two room
 * elements. Each test builds its own inputs and checks the helper's output directly.
 */
using System.Text;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tests;

public class SharedCoreTests
{
    [Fact]
    public void Json_round_trip_keeps_order_types_and_text()
    {
        // The value mixes a quoted, multi-line, non-ASCII string, an integer, doubles including
        // 1.0, a bool, a null and a nested array, so the round trip must keep each kind.
        var value = new Dictionary<string, object?>
        {
            ["zeta"] = "Oda Ğüşiöç \"1\"\n",
            ["alpha"] = new List<object?> { 3L, 2.5, 1.0, true, null },
            ["nested"] = new Dictionary<string, object?> { ["ids"] = new[] { 10L, 20L } },
        };
        string dumped = Json.Dumps(value);
        Assert.DoesNotContain("Ğ", dumped); // Dumps escapes non-ASCII text, as json.dumps does.
        // Serialize, unlike Dumps, leaves non-ASCII letters as they are.
        Assert.Contains("Ğ", Json.Serialize(value));

        var parsed = Assert.IsType<Dictionary<string, object?>>(Json.Parse(dumped));
        // Keys come back in insertion order, not sorted: "zeta" stays ahead of "alpha".
        Assert.Equal(new[] { "zeta", "alpha", "nested" }, parsed.Keys);
        Assert.Equal(value["zeta"], parsed["zeta"]);
        var list = Assert.IsType<List<object?>>(parsed["alpha"]);
        // 3L must read back as long and 1.0 as double, so the dumped text has to tell 1.0 apart
        // from an integer.
        Assert.IsType<long>(list[0]);
        Assert.IsType<double>(list[2]);
        Assert.Equal(dumped, Json.Dumps(parsed));
        // Whatever form the second argument 2 selects, parsing that text and dumping again with
        // defaults gives the same text.
        Assert.Equal(dumped, Json.Dumps(Json.Parse(Json.Dumps(value, 2))));
    }

    [Fact]
    public void Json_depth_limit_applies_to_parse_and_dump()
    {
        // Nested(n) writes n opening then n closing brackets, e.g. Nested(3) is "[[[]]]", n lists
        // deep.
        string Nested(int depth) => new string('[', depth) + new string(']', depth);
        Assert.IsType<List<object?>>(Json.Parse(Nested(5), 5));
        // With a limit of 5, five levels parse and six throw FormatException.
        Assert.Throws<FormatException>(() => Json.Parse(Nested(6), 5));

        object deep = new List<object?>();
        // Wrapping an empty list five times gives six levels, the same shape as Nested(6).
        for (int i = 0; i < 5; i++) deep = new List<object?> { deep };
        Assert.Equal(Nested(6), Json.Dumps(deep, null, 6));
        // The dump limit is the third argument: 6 passes, 5 throws InvalidOperationException, a
        // different type from the parse error.
        Assert.Throws<InvalidOperationException>(() => Json.Dumps(deep, null, 5));
        // Any non-space text after a complete value is rejected.
        Assert.Throws<FormatException>(() => Json.Parse("{\"a\":1} x"));
    }

    [Fact]
    public void Turkish_folding_and_upper_casing_follow_turkish_letters()
    {
        Assert.Equal("istanbul isik sisli dogus calisma", TurkishText.TrFold("İSTANBUL Işık Şişli Doğuş Çalışma"));
        Assert.Equal("cafe", TurkishText.TrAsciiFold("Café"));
        // Upper-casing maps i to İ and ı to I.
        Assert.Equal("İSTANBUL ILIK", TurkishText.TrUpper("istanbul ılık"));
        // Containment compares folded forms, so "Çalışma" matches "CALISMA".
        Assert.True("Çalışma Odası".TrContains("CALISMA"));
        Assert.False(TurkishText.TrContains("Koridor", "oda"));
        Assert.Equal("Ofis", TurkishText.TrMatchBest("OFİS", new[] { "Depo", "Ofis" }));
        // Without the last flag only a whole folded match counts, so "Ofis A" finds nothing.
        Assert.Null(TurkishText.TrMatchBest("Ofis A", new[] { "Ofis" }));
        // With the last argument true, a candidate held inside the query is accepted, so "Ofis A"
        // picks "Ofis".
        Assert.Equal("Ofis", TurkishText.TrMatchBest("Ofis A", new[] { "Depo", "Ofis" }, o => o, true));
    }

    [Fact]
    public void A_label_that_holds_a_shorter_label_is_cleaned_whole()
    {
        // A "Turkish (English)" label keeps just the part for the asked language.
        Assert.Equal("All Walls", UiI18n.CleanBilingualText("Tüm Duvarlar (All Walls)", "en"));
        // A known English label is translated when Turkish is asked for.
        Assert.Equal("Sadece Duvar", UiI18n.CleanBilingualText("Walls Only", "tr"));
        // The full label is translated as one unit, not piece by piece through shorter labels
        // inside it.
        Assert.Equal("Select Checked Rooms in Model", UiI18n.CleanBilingualText("Seçili Odaları Modelde Seç", "en"));
    }

    [Fact]
    public void Mojibake_is_repaired_only_when_it_round_trips()
    {
        // Code page 1252 can't be obtained without registering this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        string original = "Çalışma Odası Ğ ş ü";
        // Reading UTF-8 bytes as code page 1252 yields the garbled form repair must undo.
        string garbled = Encoding.GetEncoding(1252).GetString(Encoding.UTF8.GetBytes(original));
        Assert.NotEqual(original, garbled);
        Assert.Equal(original, TurkishText.RepairTurkishMojibake(garbled));
        Assert.Equal(original, TurkishText.ToUnicode(garbled, true));
        // Repair happens only when the second argument is true.
        Assert.Equal(garbled, TurkishText.ToUnicode(garbled));
        // Text that does not round trip through the repair is returned unchanged.
        Assert.Equal("Ärger", TurkishText.RepairTurkishMojibake("Ärger"));
        Assert.Equal("", TurkishText.ToUnicode(null));
        // A double 2.0 renders as "2.0", not "2".
        Assert.Equal("2.0", 2.0.ToUnicode());
    }

    [Fact]
    public void ToUnicode_options_reshape_breaks_spaces_escapes_and_letters()
    {
        // The note mixes a bare carriage return, a vertical tab and a CRLF pair.
        string note = "Kat\r1\u000BOda\r\nİç";
        // By default those Revit-style breaks are kept as they are.
        Assert.Equal(note, note.ToUnicode());
        // Without preserving them, each break kind becomes a single newline.
        Assert.Equal("Kat\n1\nOda\nİç", note.ToUnicode(preserveRevitBreaks: false));
        // With newlines dropped too, each break becomes one space.
        Assert.Equal("Kat 1 Oda İç", note.ToUnicode(keepNewlines: false, preserveRevitBreaks: false));
        Assert.Equal("Kat Planı", " Kat \t\n Planı  ".ToUnicode(collapseWhitespace: true));
        Assert.Equal("Kat Planı", "Kat Plan\\u0131".ToUnicode(useUnicodeEscapes: true));
        Assert.Equal("Duvar A", "\u001B[31mDuvar\u001B[0m A".ToUnicode(sanitizeColorText: true));
        // ASCII fallback keeps letter case: Ş becomes S, Ö becomes O.
        Assert.Equal("Igdir-Sisli cO", "Iğdır-Şişli çÖ".ToUnicode(fallbackAscii: true));
        Assert.Equal("width", " Width ".ToUnicode(trimEnds: true, lowercase: true));
    }

    [Fact]
    public void A_parameter_value_read_and_written_back_keeps_its_case()
    {
        var doc = new Autodesk.Revit.ApplicationServices.Application().NewProjectDocument("Parameters");
        // The parameter write runs inside a started transaction.
        using var t = new Transaction(doc, "write");
        t.Start();
        var source = new Element(doc, BuiltInCategory.OST_Rooms);
        var target = new Element(doc, BuiltInCategory.OST_Rooms);
        source.AddParameter("Comments", StorageType.String, "Office 101");
        target.AddParameter("Comments", StorageType.String, "");

        // Both lookups use lowercase "comments" yet reach "Comments", and the copied value keeps
        // its own casing.
        target.SetParamValue("comments", source.GetParamString("comments"));

        Assert.Equal("Office 101", target.LookupParameter("Comments")!.AsString());
    }
}
