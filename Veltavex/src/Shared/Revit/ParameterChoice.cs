/*
 * Holds one parameter's identity key, its name after TurkishText.ToUnicode, its storage name, its
 * data type text and a display label. It is built either from a live Revit Parameter through the
 * Parameters helpers or from stored values.
 */
using System;
using Veltavex.Shared.Core;

namespace Veltavex.Shared.Revit
{
    /// <summary>
    /// Immutable identity/display row for one parameter binding.
    /// </summary>
    public sealed class ParameterChoice
    {
        public (string Origin, string Identity) Key { get; }
        public string Origin => Key.Origin;
        public string Identity => Key.Identity;
        public string Name { get; }
        public string Storage { get; }
        public string Spec { get; }
        public string Label { get; }

        public ParameterChoice(Autodesk.Revit.DB.Parameter parameter)
        {
            if (parameter == null) throw new ArgumentNullException(nameof(parameter));
            Key = Parameters.ParameterKey(parameter);
            Name = TurkishText.ToUnicode(parameter.Definition?.Name ?? string.Empty, true);
            Storage = Parameters.StorageName(parameter);
            Spec = Parameters.DataType(parameter);
            Label = $"{Name} [{Storage}; {Key.Origin} {Key.Identity}]";
        }

        public ParameterChoice((string Origin, string Identity) key, string name, string storage, string spec)
        {
            // A null storage falls back to "String" and a null spec to an empty string, while the
            // key is taken as given. Both constructors format Label as "Name [Storage; Origin
            // Identity]".
            Key = key; Name = TurkishText.ToUnicode(name, true); Storage = storage ?? "String"; Spec = spec ?? string.Empty;
            Label = $"{Name} [{Storage}; {Key.Origin} {Key.Identity}]";
        }

        public override string ToString() => Label;
    }
}
