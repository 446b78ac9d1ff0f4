/*
 * Registers one Revit tool under three ids and opens either a web-based studio or a classic modal
 * window, with the studio handed a callback that opens the classic window instead. A selection
 * filter limits interactive picking to placed rooms. RoomSyncData takes a snapshot of one room's
 * display fields, model context and parameter values, and raises change notifications when its
 * similarity score or reviewed label changes or when Update re-reads the room. Instances compare
 * equal by element id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI.Selection;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.RoomParameterSynchronizer;

/// <summary>
/// All three attributes point to this one class, while ToolId reports only the second id.
/// </summary>
[VeltavexTool("solve.room_parameter_synchronizer")]
[VeltavexTool("solve.room_sync")]
[VeltavexTool("room_sync")]
public sealed class RoomParameterSynchronizerTool : IVeltavexTool
{
    public string ToolId => "solve.room_sync";

    public void LaunchStudio(ToolLaunchContext ctx)
    {
        // The lambda passed here is the studio's way back to the classic dialog for the same
        // context.
        StudioWebViewWindow.Launch(
            ctx,
            new RoomParameterSynchronizerStudio(null),
            null,
            null,
            () => LaunchClassic(ctx),
            false);
    }

    public void LaunchClassic(ToolLaunchContext ctx)
    {
        var window = new RoomParameterSynchronizerWindow(ctx);
        // ShowDialog blocks until the user closes the window.
        window.ShowDialog();
    }
}

internal sealed class RoomElementSelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        // Rooms with no location or zero area are rejected, so only placed rooms with a computed
        // area can be picked.
        return elem is Room room && room.Area > 0 && room.Location != null;
    }

    public bool AllowReference(Reference reference, Autodesk.Revit.DB.XYZ position)
    {
        // Returning false blocks picking sub-element references such as faces or points, so only
        // whole rooms can be selected.
        return false;
    }
}

/// <summary>
/// Holds a room's values read at construction or at the last Update, so the room can be listed,
/// compared and synchronized without querying Revit again.
/// </summary>
public sealed class RoomSyncData : INotifyPropertyChanged
{
    private double _similarityScore;
    private string _reviewedSourceLabel = string.Empty;

    public Document Document { get; }
    public Room Room { get; }
    public ElementId Id { get; }
    public string UniqueId { get; }
    public string RoomName { get; private set; } = "Unnamed";
    public string RoomNumber { get; private set; } = string.Empty;
    public double Area { get; private set; }
    public ElementId LevelId { get; private set; } = ElementId.InvalidElementId;
    public string LevelName { get; private set; } = "No Level";
    public string LevelUniqueId { get; private set; } = string.Empty;
    public string TypeIdentity { get; private set; } = string.Empty;
    public string PhaseName { get; private set; } = string.Empty;
    public string OptionName { get; private set; } = "Main Model";
    public string ContextLabel { get; private set; } = string.Empty;
    public RoomModelContext Context { get; private set; }
    public string RoomType { get; private set; } = "Default";
    /// <summary>
    /// Both dictionaries share the same (Source, Name) keys and are rebuilt together on each read.
    /// </summary>
    public Dictionary<(string Source, string Name), ParameterChoice> ParameterChoices { get; private set; } =
        new Dictionary<(string Source, string Name), ParameterChoice>();
    public Dictionary<(string Source, string Name), object> ParametersMap { get; private set; } =
        new Dictionary<(string Source, string Name), object>();

    public event PropertyChangedEventHandler PropertyChanged;
    private void RaisePropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public RoomSyncData(Room room, Document doc)
    {
        Room = room ?? throw new ArgumentNullException(nameof(room));
        Document = doc ?? throw new ArgumentNullException(nameof(doc));
        Id = room.Id;
        UniqueId = room.UniqueId;
        Context = RoomParameterSynchronizerService.GetRoomContext(doc, room);
        InitializeProperties();
    }

    private void InitializeProperties()
    {
        // Context is recomputed here so that Update picks up level, phase or option changes made
        // since the last read.
        Context = RoomParameterSynchronizerService.GetRoomContext(Document, Room);

        var nameParam = Room.get_Parameter(BuiltInParameter.ROOM_NAME);
        // "Unnamed" is a sentinel that DetermineRoomType checks, so a missing or empty name must
        // map to exactly this text.
        RoomName = nameParam != null && nameParam.HasValue && !string.IsNullOrEmpty(nameParam.AsString())
            ? TurkishText.ToUnicode(nameParam.AsString(), true)
            : "Unnamed";
        RoomNumber = TurkishText.ToUnicode(Room.Number ?? string.Empty, true);
        Area = Room.Area;
        // With an invalid LevelId the element lookup is skipped, and the name and unique id fall
        // back to "No Level" and empty.
        LevelId = Room.LevelId ?? ElementId.InvalidElementId;
        Element level = LevelId != ElementId.InvalidElementId ? Document.GetElement(LevelId) : null;
        LevelName = level != null ? TurkishText.ToUnicode(level.Name ?? "No Level", true) : "No Level";
        LevelUniqueId = level?.UniqueId ?? string.Empty;
        Element roomType = Document.GetElement(Room.GetTypeId());
        TypeIdentity = roomType?.UniqueId ?? string.Empty;
        PhaseName = Context.PhaseName;
        OptionName = Context.OptionName;
        // For example, "Level 1 | New Construction | Main Model".
        ContextLabel = $"{LevelName} | {PhaseName} | {OptionName}";

        // RoomType is taken from the room name, then the room type parameter, and falls back to
        // "Default" when neither has a value.
        RoomType = DetermineRoomType();
        // New dictionaries replace the old ones so that parameters no longer present do not linger
        // from an earlier read.
        ParameterChoices = new Dictionary<(string Source, string Name), ParameterChoice>();
        ParametersMap = new Dictionary<(string Source, string Name), object>();
        // Each choice key is resolved back to a parameter on the room, and its current value is
        // stored under that same key.
        foreach (ParameterChoice choice in Parameters.ParameterChoices(new Element[] { Room }, true))
        {
            Parameter parameter = Parameters.ResolveParameter(Room, choice.Key);
            ParameterChoices[choice.Key] = choice;
            ParametersMap[choice.Key] = Parameters.ReadValue(parameter);
        }
    }

    private string DetermineRoomType()
    {
        // A room whose actual name is "Unnamed" is treated as having no name and falls through to
        // the type parameter.
        if (RoomName != "Unnamed")
            return RoomName;
        var typeParam = Room.get_Parameter(BuiltInParameter.ROOM_TYPE);
        if (typeParam != null && typeParam.HasValue && !string.IsNullOrEmpty(typeParam.AsString()))
            return TurkishText.ToUnicode(typeParam.AsString(), true);
        return "Default";
    }

    public double AreaInProjectUnits
    {
        get
        {
            // Project units are read on every access, so the value follows changes to unit
            // settings, and the Units object is disposed afterwards.
            using (Autodesk.Revit.DB.Units units = Document.GetUnits())
            {
                var unit = Veltavex.Shared.Revit.Units.GetAreaDisplayUnits(units);
                return Veltavex.Shared.Revit.Units.ConvertAreaFromInternalUnits(Area, unit, units);
            }
        }
    }

    public double SimilarityScore
    {
        get => _similarityScore;
        set
        {
            // The 1e-9 tolerance suppresses events for float noise, so going from 0.5 to
            // 0.5000000001 raises nothing.
            if (Math.Abs(_similarityScore - value) > 0.000000001)
            {
                _similarityScore = value;
                RaisePropertyChanged(nameof(SimilarityScore));
            }
        }
    }

    public string ReviewedSourceLabel
    {
        get => _reviewedSourceLabel;
        set
        {
            // Null is stored as empty, and an ordinal comparison means a change of case alone
            // still raises an event.
            string normalized = value ?? string.Empty;
            if (!string.Equals(_reviewedSourceLabel, normalized, StringComparison.Ordinal))
            {
                _reviewedSourceLabel = normalized;
                RaisePropertyChanged(nameof(ReviewedSourceLabel));
            }
        }
    }

    public void Update()
    {
        // Validation runs against the previously stored Context before InitializeProperties
        // replaces it.
        RoomParameterSynchronizerService.ValidateContext(Document, Context);
        InitializeProperties();
        // Only these properties are announced, so bindings to PhaseName, OptionName or
        // LevelUniqueId are not told about changes.
        RaisePropertyChanged(nameof(RoomName));
        RaisePropertyChanged(nameof(RoomNumber));
        RaisePropertyChanged(nameof(Area));
        RaisePropertyChanged(nameof(AreaInProjectUnits));
        RaisePropertyChanged(nameof(LevelName));
        RaisePropertyChanged(nameof(ContextLabel));
        RaisePropertyChanged(nameof(RoomType));
        RaisePropertyChanged(nameof(ReviewedSourceLabel));
    }

    public override bool Equals(object obj)
    {
        // Two instances compare equal whenever their element ids match, whatever their Document,
        // and GetHashCode uses the same value.
        return obj is RoomSyncData other && Ids.Value(Id) == Ids.Value(other.Id);
    }

    public override int GetHashCode()
    {
        return Ids.Value(Id).GetHashCode();
    }
}
