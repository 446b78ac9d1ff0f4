/*
 * Builds the HTML fragments for the wall elevation dialog from the current selections held on
 * DialogBuildState. Each option builder emits one <option> and marks it selected when its value
 * equals the matching current field. The pill builders emit checkbox labels that call
 * onWeMultiItemChange on change, and a separate check decides which candidate rows stay checked.
 */
using System.Collections.Generic;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.WallElevations
{
    public static partial class WallElevationRules
    {
        private sealed partial class DialogBuildState
        {
            /// <summary>
            /// Item1 is the submitted value, compared ordinally with curDisplayStyle. Item2 is the
            /// visible label, XML-escaped.
            /// </summary>
            internal string BuildDisplayStyleOption((string, string) option)
            {
                return $"<option value='{option.Item1}'{(curDisplayStyle == option.Item1 ? " selected='selected'" : string.Empty)}>{PyText.XmlEscape(option.Item2)}</option>";
            }

            internal string BuildPlanSheetModeOption((string, string) option)
            {
                return $"<option value='{option.Item1}'{(curPlanSheetMode == option.Item1 ? " selected='selected'" : string.Empty)}>{PyText.XmlEscape(option.Item2)}</option>";
            }

            internal string BuildLevelPill(string levelName)
            {
                // lvlNone unchecks every level. Otherwise a null selectedLevelSet means no filter,
                // so all levels start checked, while a set checks only its members.
                bool isChecked = !lvlNone && (selectedLevelSet == null || selectedLevelSet.Contains(levelName));
                return $"<label class='pill'><input type='checkbox' class='we-lvl-chk' data-prm-multi='levels' value='{TurkishText.HtmlAttrEscape(levelName)}' {(isChecked ? "checked='checked'" : string.Empty)} onchange='onWeMultiItemChange()'/> <span>{PyText.XmlEscape(levelName)}</span></label>";
            }

            /// <summary>
            /// Same check rule as the level pill, using wtNone and selectedTypeSet. The type name
            /// is also stored in data-wtype on the label.
            /// </summary>
            internal string BuildWallTypePill(string wallTypeName)
            {
                bool isChecked = !wtNone && (selectedTypeSet == null || selectedTypeSet.Contains(wallTypeName));
                return $"<label class='pill we-wtype-item' data-wtype='{TurkishText.HtmlAttrEscape(wallTypeName)}'><input type='checkbox' class='we-wtype-chk' data-prm-multi='wall_types' value='{TurkishText.HtmlAttrEscape(wallTypeName)}' {(isChecked ? "checked='checked'" : string.Empty)} onchange='onWeMultiItemChange()'/> <span>{PyText.XmlEscape(wallTypeName)}</span></label>";
            }

            internal bool IsPreservedCheckedCandidate(IDictionary<string, object> row)
            {
                string status = WallElevationRules.EffectiveCandidateStatus(row);
                object wallId;
                // A row without "wall_id" formats an empty string, so its match depends only on
                // what preservedCheckedIdSet holds.
                string idText = WallElevationRules.FormatElementIdText(row.TryGetValue("wall_id", out wallId) ? wallId : string.Empty);
                // Rows whose status is "Invalid Geometry" or "Excluded by Exception" are never
                // kept checked, even if their id was saved.
                return status != "Invalid Geometry" && status != "Excluded by Exception" && preservedCheckedIdSet.Contains(idText);
            }

            internal string BuildExclusionModeOption((string, string) option)
            {
                return $"<option value='{option.Item1}'{(curExcMode == option.Item1 ? " selected='selected'" : string.Empty)}>{PyText.XmlEscape(option.Item2)}</option>";
            }

            internal string BuildScopeOption((string, string) scope)
            {
                return $"<option value='{scope.Item1}'{(curScope == scope.Item1 ? " selected='selected'" : string.Empty)}>{PyText.XmlEscape(scope.Item2)}</option>";
            }
        }
    }
}
