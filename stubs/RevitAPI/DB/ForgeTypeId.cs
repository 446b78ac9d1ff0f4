// Stand-in for Revit's API (Autodesk.Revit.DB.ForgeTypeId, SpecTypeId, UnitTypeId, GroupTypeId): string-keyed type ids for specs, units and groups.
namespace Autodesk.Revit.DB;

public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId() : this(string.Empty) { }
    public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }

    public string TypeId { get; }
    public bool Empty() => TypeId.Length == 0;
    public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
    public override string ToString() => TypeId;
    public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
}

public static class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
    public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area-2.0.0");
    public static ForgeTypeId Volume { get; } = new("autodesk.spec.aec:volume-2.0.0");
    public static ForgeTypeId Angle { get; } = new("autodesk.spec.aec:angle-2.0.0");
    public static ForgeTypeId Number { get; } = new("autodesk.spec:number-2.0.0");
    /// <summary>
    /// A plain property in this stub; in Revit, Int is a nested class whose Integer member is the
    /// integer spec.
    /// </summary>
    public static ForgeTypeId Int { get; } = new("autodesk.spec:int-2.0.0");

    public static class String
    {
        public static ForgeTypeId Text { get; } = new("autodesk.spec:string-2.0.0");
    }
}

public static class GroupTypeId
{
    public static ForgeTypeId IdentityData { get; } = new("autodesk.parameter.group:identityData-1.0.0");
}
