using System.Collections.Generic;
using System.Linq;
#nullable disable
namespace Veltavex.Tools.Annotation
{
#pragma warning disable CS1701, CS1702, CA1502
    public static class ArchitecturalLaneRules
    {
        const double Epsilon = 1e-8;
        static readonly Dictionary<string, int> Kinds = new Dictionary<string, int>
        {["detail"] = 0, ["bays"] = 1, ["overall"] = 2, ["facade_overall"] = 3};
        sealed class Prepared
        {
            public IDictionary<string, object> Row;
            public object Id, Run;
            public int Rank, Index;
            public double Low, High, Outer, Offset, Spacing;
            public double Desired, Coordinate;
            public string Key = "";
        }
        static object Get(IDictionary<string, object> row, string key) =>
            row.TryGetValue(key, out var value) ? value : null;
        static double Number(object value, string name, bool positive = false)
        {
            if (value == null)
            {
                throw new System.ArgumentException(name + " must be finite" + (positive ? " and positive" : "") + ".");
            }
            double number = System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            if (double.IsNaN(number) || double.IsInfinity(number) || (positive && number <= 0.0))
            {
                throw new System.ArgumentException(name + " must be finite" + (positive ? " and positive" : "") + ".");
            }
            return number;
        }
        static double[] Vector(object value, string name)
        {
            var values = (value as System.Collections.IEnumerable)?.Cast<object>().ToList() ?? new System.Collections.Generic.List<object>();
            if (values.Count != 2) throw new System.ArgumentException(name + " must have two coordinates.");
            double x = Number(values[0], name), y = Number(values[1], name);
            double length = System.Math.Sqrt(x*x + y*y);
            if (length <= Epsilon) throw new System.ArgumentException(name + " must have a direction.");
            return new double[] {x / length, y / length};
        }
        static object Identity(object value, string name) =>
            value ?? throw new System.ArgumentException(name + " is required; orientation is not topology.");
        public static Dictionary<string, object> PlanSurfaceLanes(
            IEnumerable<IDictionary<string, object>> rows, System.Action checkpoint = null)
        {
            var inputs = new List<IDictionary<string, object>>(rows);
            var prepared = new List<Prepared>();
            var issues = new List<Dictionary<string, object>>();
            var lanes = new Dictionary<int, Dictionary<string, object>>();
            void Block(int index, string reason)
            {
                issues.Add(new Dictionary<string, object> {
                    ["code"] = "unverified_surface_lane", ["severity"] = "error",
                    ["blocking"] = true, ["row_id"] = Get(inputs[index], "row_id"), ["reason"] = reason});
                lanes[index] = new Dictionary<string, object>{["status"] = "blocked", ["reason"] = reason};
            }
            for (int index = 0; index < inputs.Count; index++)
            {
                if (checkpoint != null) checkpoint();
                var row = inputs[index];
                try
                {
                    double[] axis = Vector(Get(row, "axis"), "Axis");
                    double[] outward = Vector(Get(row, "outward"), "Outward");
                    if (System.Math.Abs(axis[0] * outward[0] + axis[1] * outward[1]) > Epsilon)
                    {
                        throw new System.ArgumentException("Axis and outward must be perpendicular.");
                    }
                    var exterior = Get(row, "exterior");
                    bool isExterior = exterior is bool booleanExterior && booleanExterior;
                    if (!isExterior)
                    {
                        throw new System.ArgumentException("Only verified exterior rows have surface lanes.");
                    }
                    var verified = Get(row, "surface_verified");
                    bool isVerified = verified is bool booleanVerified && booleanVerified;
                    if (!isVerified)
                    {
                        throw new System.ArgumentException("A native physical outer bound is required.");
                    }
                    if (!Kinds.TryGetValue(System.Convert.ToString(Get(row, "kind"), System.Globalization.CultureInfo.InvariantCulture) ?? "", out int kind))
                    {
                        throw new System.ArgumentException("Unsupported exterior row kind.");
                    }
                    object component = Identity(Get(row, "component"), "Connected component");
                    object run = Identity(Get(row, "run"), "Physical run");
                    object facade = Get(row, "facade");
                    var interval = (Get(row, "interval") as System.Collections.IEnumerable)?.Cast<object>().ToList()
                        ?? new System.Collections.Generic.List<object>();
                    if (interval.Count != 2) throw new System.ArgumentException("Interval must have two projections.");
                    double low = Number(interval[0], "Interval"), high = Number(interval[1], "Interval");
                    if (low > high) (low, high) = (high, low);
                    if (high - low <= Epsilon) throw new System.ArgumentException("Interval must have positive length.");
                    if (axis[0] * outward[1] - axis[1] * outward[0] < 0.0)
                    {
                        (low, high) = (-high, -low);
                    }
                    prepared.Add(new Prepared {
                        Row = row, Index = index, Id = Identity(Get(row, "row_id"), "Row ID"), Run = run,
                        Low = low, High = high, Outer = Number(Get(row, "outer_bound"), "Physical outer bound"),
                        Offset = Number(Get(row, "offset"), "Surface clearance", true),
                        Spacing = Number(Get(row, "row_spacing"), "Row spacing", true), Rank = kind,
                        Key = Veltavex.Shared.Core.Json.Dumps(new object[] {component, facade != null ?
                            (object)new object[] {"facade", facade} : new object[] {"run", run}, outward}, null, 128)});
                }
                catch (System.Exception exception) when (exception is System.ArgumentException or
                    System.Collections.Generic.KeyNotFoundException or System.InvalidCastException or
                    System.OverflowException or System.FormatException)
                {
                    Block(index, exception.Message);
                }
            }
            var ids = prepared.GroupBy(item => Veltavex.Shared.Core.Json.Dumps(item.Id, null, 128))
                .ToDictionary(group => group.Key, group => group.Count());
            var materialized = new List<Prepared>();
            foreach (var row in prepared)
            {
                if (ids[Veltavex.Shared.Core.Json.Dumps(row.Id, null, 128)] != 1) Block(row.Index, "Row IDs must be unique.");
                else materialized.Add(row);
            }
            foreach (var component in materialized.GroupBy(item => item.Key))
            {
                if (checkpoint != null) checkpoint();
                var group = component.ToList();
                foreach (var run in group.GroupBy(item => Veltavex.Shared.Core.Json.Dumps(item.Run, null, 128)))
                {
                double coreOuter = run.Max(item => item.Outer) + run.Max(item => item.Offset);
                double spacing = run.Max(item => item.Spacing);
                var active = run.Select(item => item.Rank).Distinct().OrderBy(rank => rank).ToList();
                foreach (var row in run) row.Desired = coreOuter + active.IndexOf(row.Rank) * spacing;
                }
                var assigned = new List<Prepared>();
                foreach (var row in group.OrderBy(row => row.Rank).ThenBy(row => row.Low)
                    .ThenBy(row => row.High).ThenBy(row => Veltavex.Shared.Core.PyText.Repr(row.Id), System.StringComparer.Ordinal))
                {
                    if (checkpoint != null) checkpoint();
                    double coordinate = row.Desired;
                    if (row.Rank == 3)
                    {
                        coordinate = System.Math.Max(coordinate, group.Max(item => item.Outer) + row.Offset);
                    }
                    foreach (var occupied in assigned)
                    {
                        if (Veltavex.Shared.Core.Json.Dumps(row.Run, null, 128) == Veltavex.Shared.Core.Json.Dumps(occupied.Run, null, 128) && row.Rank > occupied.Rank)
                        {
                            coordinate = System.Math.Max(coordinate, occupied.Coordinate + System.Math.Max(row.Spacing, occupied.Spacing));
                        }
                        if (row.Rank == 3 && occupied.Rank < row.Rank && Overlap(row, occupied))
                        {
                            coordinate = System.Math.Max(coordinate, occupied.Coordinate + System.Math.Max(row.Spacing, occupied.Spacing));
                        }
                    }
                    bool changed;
                    do
                    {
                        changed = false;
                        foreach (var occupied in assigned)
                        {
                            if (checkpoint != null) checkpoint();
                            double required = System.Math.Max(row.Spacing, occupied.Spacing);
                            if (Overlap(row, occupied) && System.Math.Abs(coordinate - occupied.Coordinate) + Epsilon < required)
                            {
                                coordinate = occupied.Coordinate + required;
                                changed = true;
                                break;
                            }
                        }
                    }
                    while (changed);
                    if (double.IsNaN(coordinate) || double.IsInfinity(coordinate))
                    {
                        Block(row.Index, "Surface lane coordinate overflowed.");
                        continue;
                    }
                    row.Coordinate = coordinate;
                    assigned.Add(row);
                    double actual = coordinate - row.Outer;
                    lanes[row.Index] = new Dictionary<string, object>{
                        ["status"] = "placed", ["outward_coordinate"] = coordinate,
                        ["physical_outer_bound"] = row.Outer, ["actual_surface_clearance"] = actual,
                        ["requested_surface_clearance"] = row.Offset, ["row_spacing"] = row.Spacing,
                        ["component"] = row.Row["component"], ["run"] = row.Run, ["facade"] = Get(row.Row, "facade"),
                        ["dependency_row_ids"] = group.Select(item => item.Id).ToList()};
                }
            }
            bool Overlap(Prepared left, Prepared right) =>
                System.Math.Min(left.High, right.High) >= System.Math.Max(left.Low, right.Low) - Epsilon;
            var outputRows = inputs.Select((row, index) => {
                var copy = new Dictionary<string, object>(row);
                copy["surface_lane"] = lanes[index]; return copy;
            }).ToList();
            return new Dictionary<string, object> {["rows"] = outputRows, ["issues"] = issues,
                ["blocked_row_ids"] = outputRows.Where(row => (string)((Dictionary<string, object>)row["surface_lane"])["status"] == "blocked").Select(row => Get(row, "row_id")).ToList(),
                ["placed_count"] = lanes.Values.Count(lane => (string)lane["status"] == "placed")};
        }
    }
}
