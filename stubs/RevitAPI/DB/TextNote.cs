// Stand-in for Revit's API (Autodesk.Revit.DB.TextElement, TextNote, TextNoteType, TextNoteOptions, FormattedText, HorizontalTextAlignment): text notes owned by a view.
namespace Autodesk.Revit.DB;

public enum HorizontalTextAlignment
{
    Left = 0,
    Center = 1,
    Right = 2,
}

public enum VerticalTextAlignment
{
    Top = 0,
    Middle = 1,
    Bottom = 2,
}

public class TextNoteType : ElementType
{
    public TextNoteType(Document document, BuiltInCategory category, string name) : base(document, category, name) { }
    public TextNoteType(Document document, string name) : this(document, BuiltInCategory.OST_TextNotes, name)
    {
        AddParameter(BuiltInParameter.TEXT_SIZE, StorageType.Double, 2.5 / 304.8, SpecTypeId.Length);
        AddParameter(BuiltInParameter.TEXT_FONT, StorageType.String, "Arial");
        AddParameter(BuiltInParameter.TEXT_WIDTH_SCALE, StorageType.Double, 1.0);
        AddParameter(BuiltInParameter.TEXT_STYLE_BOLD, StorageType.Integer, 0);
        AddParameter(BuiltInParameter.TEXT_STYLE_ITALIC, StorageType.Integer, 0);
    }
}

/// <summary>
/// These options hold only TypeId and HorizontalAlignment, while Revit's also carry rotation and
/// vertical alignment, so Create here never sets those.
/// </summary>
public class TextNoteOptions : APIObject
{
    public TextNoteOptions() { }
    public TextNoteOptions(ElementId typeId) { TypeId = typeId; }

    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
    public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
}

public class FormattedText : APIObject
{
    public FormattedText() : this(string.Empty) { }
    public FormattedText(string text) { Text = text; }

    internal string Text { get; set; }
    public string GetPlainText() => Text;
    public void SetPlainText(string plainText) => Text = plainText;

    // Style bits per UTF-16 unit (1 bold, 2 italic, 4 underline, 8 subscript, 16 superscript, 32 all caps).
    private List<int> styleBits = new();
    internal FormattedText Copy() => new(Text) { styleBits = new List<int>(styleBits) };
    private int Bits(int index) => index >= 0 && index < styleBits.Count ? styleBits[index] : 0;

    // Replaced text takes the formatting of the first replaced unit (of the unit before an empty range).
    public void SetPlainText(TextRange range, string plainText)
    {
        while (styleBits.Count < Text.Length) styleBits.Add(0);
        int bits = Bits(range.Length > 0 ? range.Start : range.Start - 1);
        Text = Text.Substring(0, range.Start) + plainText + Text.Substring(range.End);
        styleBits.RemoveRange(range.Start, range.Length);
        styleBits.InsertRange(range.Start, Enumerable.Repeat(bits, plainText.Length));
    }

    private FormatStatus Status(TextRange range, int bit)
    {
        int on = Enumerable.Range(range.Start, range.Length).Count(i => (Bits(i) & bit) != 0);
        return on == 0 ? FormatStatus.None : on == range.Length ? FormatStatus.All : FormatStatus.Mixed;
    }

    private void SetStatus(TextRange range, int bit, bool on)
    {
        while (styleBits.Count < Text.Length) styleBits.Add(0);
        for (int i = range.Start; i < range.End && i < styleBits.Count; i++) styleBits[i] = on ? styleBits[i] | bit : styleBits[i] & ~bit;
    }

    public FormatStatus GetBoldStatus(TextRange range) => Status(range, 1);
    public FormatStatus GetItalicStatus(TextRange range) => Status(range, 2);
    public FormatStatus GetUnderlineStatus(TextRange range) => Status(range, 4);
    public FormatStatus GetSubscriptStatus(TextRange range) => Status(range, 8);
    public FormatStatus GetSuperscriptStatus(TextRange range) => Status(range, 16);
    public FormatStatus GetAllCapsStatus(TextRange range) => Status(range, 32);
    public void SetBoldStatus(TextRange range, bool isBold) => SetStatus(range, 1, isBold);
    public void SetItalicStatus(TextRange range, bool isItalic) => SetStatus(range, 2, isItalic);
    public void SetUnderlineStatus(TextRange range, bool isUnderlined) => SetStatus(range, 4, isUnderlined);
    public void SetSubscriptStatus(TextRange range, bool isSubscript) => SetStatus(range, 8, isSubscript);
    public void SetSuperscriptStatus(TextRange range, bool isSuperscript) => SetStatus(range, 16, isSuperscript);
    public void SetAllCapsStatus(TextRange range, bool isAllCaps) => SetStatus(range, 32, isAllCaps);
    /// <summary>
    /// List type, indent and start number are fixed values here whatever the text holds, unlike
    /// Revit.
    /// </summary>
    public ListType GetListType(TextRange range) => ListType.None;
    public int GetIndentLevel(TextRange range) => 0;
    public int GetListStartNumber(TextRange range) => 1;
}

public class TextElement : Element
{
    private string text;
    private XYZ coord;
    private double width;

    public TextElement(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) : base(document, BuiltInCategory.OST_TextNotes)
    {
        OwnerViewId = viewId;
        coord = position;
        this.text = text;
        // Width is estimated from the character count, not from font metrics as in Revit: 10
        // characters give max(0.02, 0.08) = 0.08 ft.
        width = Math.Max(0.02, text.Length * 0.008);
        SetTypeIdOnCreate(typeId);
    }

    public string Text { get => text; set => Change(ref text, value, v => text = v); }
    public XYZ Coord { get => coord; set => Change(ref coord, value, v => coord = v); }
    public double Width { get => width; set => Change(ref width, value, v => width = v); }
    /// <summary>
    /// Height is also estimated, as lines × 1.5 × text size: two lines at the 2.5 mm default give 2
    /// × 0.0123 ≈ 0.0246 ft.
    /// </summary>
    public double Height => Math.Max(1, text.Split('\n').Length) * ((Document.GetElement(GetTypeId())?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 2.5 / 304.8) * 1.5);
    public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
    private FormattedText? formatted;
    // The formatting set last is kept while the text is still the one it was set with.
    public FormattedText GetFormattedText() => formatted is not null && formatted.Text == text ? formatted.Copy() : new(text);
    public void SetFormattedText(FormattedText formattedText) { Text = formattedText.Text; formatted = formattedText.Copy(); }

    /// <summary>
    /// These are fixed values for any type, and Width is never checked against them, whereas Revit
    /// rejects a width outside the allowed range.
    /// </summary>
    public static double GetMinimumAllowedWidth(Document document, ElementId typeId) => 1.0 / 304.8 * 2;
    public static double GetMaximumAllowedWidth(Document document, ElementId typeId) => 1.5;

    // Box on the sheet/view, scaled by the owner view's scale.
    protected override BoundingBoxXYZ? ComputeBoundingBox()
    {
        double scale = (Document.GetElement(OwnerViewId) as View)?.Scale ?? 1;
        return new BoundingBoxXYZ { Min = new XYZ(coord.X, coord.Y - Height * scale, coord.Z), Max = new XYZ(coord.X + width * scale, coord.Y, coord.Z) };
    }
}

public class TextNote : TextElement
{
    public TextNote(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) : base(document, viewId, position, text, typeId) { }

    /// <summary>
    /// Only the view is checked, not typeId, while Revit throws when typeId is not a text note
    /// type.
    /// </summary>
    public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) =>
        document.GetElement(viewId) is View
            ? new TextNote(document, viewId, position, text, typeId)
            : throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");

    public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
    {
        TextNote note = Create(document, viewId, position, text, options.TypeId);
        note.HorizontalAlignment = options.HorizontalAlignment;
        return note;
    }

    public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options)
    {
        TextNote note = Create(document, viewId, position, text, options);
        note.Width = width;
        return note;
    }
}
