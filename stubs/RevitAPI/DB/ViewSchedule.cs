// Stand-in for Revit's API (Autodesk.Revit.DB.TableView, ViewSchedule, ScheduleDefinition, ScheduleField, ScheduleFieldId, ScheduleSortGroupField, TableData, TableSectionData, SectionType): a schedule listing one category's elements, one row each, a column per field, its cells read from the elements' parameters.
namespace Autodesk.Revit.DB;

public enum SectionType
{
    None = -1,
    Header = 0,
    Body = 1,
    Summary = 2,
}

public class TableView : View
{
    public TableView(Document document, ViewType viewType, string name) : base(document, viewType, name) { }
}

public class ScheduleFieldId : IEquatable<ScheduleFieldId>
{
    public ScheduleFieldId(int id) { IntegerValue = id; }

    public int IntegerValue { get; }
    public bool Equals(ScheduleFieldId? other) => other is not null && other.IntegerValue == IntegerValue;
    public override bool Equals(object? obj) => Equals(obj as ScheduleFieldId);
    public override int GetHashCode() => IntegerValue;
}

public class ScheduleField : APIObject
{
    internal ScheduleField(ScheduleFieldId fieldId, string name, ElementId parameterId) { FieldId = fieldId; Name = name; ParameterId = parameterId; ColumnHeading = name; }

    internal string Name { get; }
    public ScheduleFieldId FieldId { get; }
    public ElementId ParameterId { get; }
    public string ColumnHeading { get; set; }
    public bool IsHidden { get; set; }
    public string GetName() => Name;
}

public class ScheduleSortGroupField : APIObject
{
    public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }

    public ScheduleFieldId FieldId { get; }
    public bool ShowHeader { get; set; }
    public bool ShowFooter { get; set; }
    public bool ShowBlankLine { get; set; }
}

public class ScheduleDefinition : APIObject
{
    private readonly List<ScheduleField> fields = new();
    private readonly List<ScheduleSortGroupField> sortGroupFields = new();

    internal ScheduleDefinition(ElementId categoryId) { CategoryId = categoryId; }

    public ElementId CategoryId { get; }
    public bool IsKeySchedule { get; set; }
    public bool IsItemized { get; set; } = true;
    public bool ShowGrandTotal { get; set; }
    public bool ShowHeaders { get; set; } = true;

    public int GetFieldCount() => fields.Count;
    /// <summary>
    /// There are no filters in this stub, so this is always 0; Revit returns the number of filters
    /// on the schedule.
    /// </summary>
    public int GetFilterCount() => 0;
    public IList<ScheduleFieldId> GetFieldOrder() => fields.Select(f => f.FieldId).ToList();
    public ScheduleField GetField(ScheduleFieldId fieldId) => fields.First(f => f.FieldId.Equals(fieldId));
    public ScheduleField GetField(int index) => fields[index];
    public int GetSortGroupFieldCount() => sortGroupFields.Count;
    public ScheduleSortGroupField GetSortGroupField(int index) => sortGroupFields[index];

    // Stand-in helper: a field reading the named (or built-in) parameter.
    public ScheduleField AddField(string parameterName, BuiltInParameter builtInParameter = BuiltInParameter.INVALID)
    {
        var field = new ScheduleField(new ScheduleFieldId(fields.Count), parameterName, builtInParameter == BuiltInParameter.INVALID ? ElementId.InvalidElementId : new ElementId(builtInParameter));
        fields.Add(field);
        return field;
    }

    internal IList<ScheduleField> VisibleFields => fields.Where(f => !f.IsHidden).ToList();
}

public class TableSectionData : APIObject
{
    internal TableSectionData(int rows, int columns) { NumberOfRows = rows; NumberOfColumns = columns; }

    public int NumberOfRows { get; }
    public int NumberOfColumns { get; }
    public int FirstRowNumber => 0;
    public int LastRowNumber => NumberOfRows - 1;
    public int FirstColumnNumber => 0;
}

public class TableData : APIObject
{
    private readonly ViewSchedule schedule;

    internal TableData(ViewSchedule schedule) { this.schedule = schedule; }

    public TableSectionData? GetSectionData(SectionType sectionType) => sectionType switch
    {
        SectionType.Header => new TableSectionData(1, schedule.Definition.VisibleFields.Count),
        SectionType.Body => new TableSectionData(schedule.BodyRows().Count, schedule.Definition.VisibleFields.Count),
        _ => null,
    };
}

public class ViewSchedule : TableView
{
    public ViewSchedule(Document document, string name, ElementId categoryId) : base(document, ViewType.Schedule, name)
    {
        Definition = new ScheduleDefinition(categoryId);
    }

    public ScheduleDefinition Definition { get; }
    public bool IsTitleblockRevisionSchedule { get; set; }
    public bool IsInternalKeynoteSchedule { get; set; }
    public TableData GetTableData() => new(this);

    // Header: the title. Body: the headings row (when shown), then one row per element of the category, sorted by the sort fields.
    public string GetCellText(SectionType sectionType, int row, int column)
    {
        IList<ScheduleField> fields = Definition.VisibleFields;
        if (sectionType == SectionType.Header) return column == 0 && row == 0 ? Name : string.Empty;
        if (sectionType != SectionType.Body) return string.Empty;
        IList<IList<string>> rows = BodyRows();
        if (row < 0 || row >= rows.Count || column < 0 || column >= fields.Count)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The cell is outside the section.");
        return rows[row][column];
    }

    internal IList<IList<string>> BodyRows()
    {
        IList<ScheduleField> fields = Definition.VisibleFields;
        var rows = new List<IList<string>>();
        if (Definition.ShowHeaders) rows.Add(fields.Select(f => f.ColumnHeading).ToList());
        IEnumerable<IList<string>> data = new FilteredElementCollector(Document).OfCategoryId(Definition.CategoryId).WhereElementIsNotElementType()
            .Select(e => (IList<string>)fields.Select(f => Cell(e, f)).ToList());
        // Each sort field orders the rows ascending by ordinal cell text. IsItemized,
        // ShowGrandTotal and the header, footer and blank-line flags of the sort fields never
        // change the rows here. In Revit those settings shape the schedule body.
        for (int i = Definition.GetSortGroupFieldCount() - 1; i >= 0; i--)
        {
            int column = fields.ToList().FindIndex(f => f.FieldId.Equals(Definition.GetSortGroupField(i).FieldId));
            if (column >= 0) data = data.OrderBy(r => r[column], StringComparer.Ordinal).ToList();
        }
        rows.AddRange(data);
        return rows;
    }

    private static string Cell(Element element, ScheduleField field)
    {
        Parameter? p = field.ParameterId != ElementId.InvalidElementId
            ? element.Parameters.FirstOrDefault(x => x.Definition is InternalDefinition d && d.Id == field.ParameterId)
            : element.LookupParameter(field.GetName());
        if (p is null) return string.Empty;
        return p.StorageType == StorageType.String ? p.AsString() ?? string.Empty : p.AsValueString() ?? string.Empty;
    }
}
