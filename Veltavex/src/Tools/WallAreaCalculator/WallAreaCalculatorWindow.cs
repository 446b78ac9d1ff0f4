/*
 * Wraps a level element and a metric key in small display objects whose ToString returns their
 * Label, so lists bound to them show the label. LevelChoice reads the level's name, id and numeric
 * id once, in its constructor. MetricOption pairs a shown label with a lookup key.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Veltavex.Shared.Ui;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.WallAreaCalculator;


    public sealed class LevelChoice
    {
        public Element Level {  get; }
        public string Name {  get;  }
        public ElementId Id { get; }
        public long IdValue { get; }
        public string Label { get; set; }

        public LevelChoice(Element level, string? label = null)
        {
            // A null level throws at once, so every LevelChoice holds a real element.
            this.Level = level ?? throw new ArgumentNullException(nameof(level));
            // Blank names show as "<Unnamed Level>" and other names are trimmed, e.g. "  Level 1 "
            // becomes "Level 1".
            this.Name = string.IsNullOrWhiteSpace(level.Name) ? "<Unnamed Level>" :  level.Name.Trim();
            this.Id = level.Id;
            this.IdValue = Ids.SignedOr(level.Id, -1L);
            // A blank label falls back to the trimmed name. Label stays settable, and ToString
            // follows later changes.
            this.Label = string.IsNullOrWhiteSpace(label) ? this.Name : label;
        }

        public override string ToString() => this.Label;
    }

    public sealed class MetricOption
    {
        public string Label { get; }
        public string Key { get; }

        public MetricOption(string label, string key)
        {
            this.Label = label;
            this.Key = key;
        }

        public override string ToString() => this.Label;
    }
