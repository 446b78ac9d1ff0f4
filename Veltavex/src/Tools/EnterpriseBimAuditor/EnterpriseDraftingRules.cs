/*
 * Audits drafting data supplied as loosely typed dictionaries and returns report dictionaries.
 * TypographyRecord counts and replaces fixed substring pairs in a text note, normalizes line
 * endings and whitespace, and compares the result with a case-mapped proposal; Typography runs it
 * over every row and scores the batch. DimensionRecord sorts the segment lengths of a dimension
 * chain into issue buckets, and Dimensions aggregates them the same way. WarningRoots indexes
 * warnings by the element ids they name, reports elements shared by several warnings and groups
 * warnings into connected clusters. The methods share no mutable state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;
using Veltavex.Tools.Capitalizer;
namespace Veltavex.Tools.EnterpriseBimAuditor;

public static class EnterpriseDraftingRules
    {
        /// <summary>
        /// Fixed needle/replacement pairs, processed in array order. Each occurrence of a needle
        /// counts as one artifact before the needle is replaced.
        /// </summary>
        private static readonly (string Needle, string Replacement)[] Mojibake = new[]
        {
            ("\u00c3\u00bc","\u00fc"),("\u00c3\u00b6","\u00f6"),("\u00c3\u00a7","\u00e7"),("\u00c4\u00b1","\u0131"),("\u00c4\u00b0","\u0130"),
            ("\u00c5\u009f","\u015f"),("\u00c4\u009f","\u011f"),("\u00c3\u009c","\u00dc"),("\u00c3\u0096","\u00d6"),("\u00c3\u0087","\u00c7"),
            ("\u00c5\u009e","\u015e"),("\u00c4\u009e","\u011e")
        };
        private static List<object> List(object value)
        {
            // Null and non-enumerable values give an empty list. Strings are excluded so that a
            // text value is never split into single characters.
            if (!(value is IEnumerable enumerable) || value is string) return new List<object>();
            return enumerable.Cast<object>().ToList();
        }
        /// <summary>
        /// Returns the ids of rows whose flag passes B. Rows with a null id are skipped, so the
        /// list can be shorter than the number of flagged rows.
        /// </summary>
        private static List<object> FlagIds(IEnumerable<Dictionary<string, object>> rows, string flag, string id)
            => rows.Where(r => EnterpriseRoomMaterialRules.B(r[flag]) && r[id] != null).Select(r => r[id]).ToList();
        /// <summary>
        /// Cuts display text to at most 80 characters for warning messages. No ellipsis is added.
        /// </summary>
        internal static string Clip(object value)
        {
            var text = EnterpriseRoomMaterialRules.S(value);
            if (text.Length <= 80) return text;
            return text.Substring(0, 80);
        }
        public static Dictionary<string, object> TypographyRecord(IDictionary<string, object> row, string mode = "all_caps", string culture = "tr-TR")
        {
            // A missing or null "text" entry is audited as an empty string.
            var original = EnterpriseRoomMaterialRules.G(row, "text", null) == null ? "" : EnterpriseRoomMaterialRules.S(row["text"]);
            var working = original;
            int artifacts = 0;
            foreach (var pair in Mojibake)
            {
                int offset=0; int idx;
                // Counts non-overlapping occurrences by resuming the search just past each match.
                while ((idx=working.IndexOf(pair.Needle,offset,StringComparison.Ordinal))>=0){ artifacts++; offset=idx+pair.Needle.Length; }
                if(working.IndexOf(pair.Needle,StringComparison.Ordinal)>=0) working=working.Replace(pair.Needle,pair.Replacement);
            }
            // Line endings are unified before the whitespace comparison, so a CRLF alone never
            // flags a whitespace issue.
            var normalized=working.Replace("\r\n","\n").Replace("\r","\n");
            // On each line, runs of two or more spaces or tabs collapse to one space and the ends
            // are trimmed; the whole text is then trimmed. For example, "A  B " becomes "A B".
            var whitespaceCollapsed=string.Join("\n",normalized.Split('\n').Select(line=>Regex.Replace(line,@"[ \t]{2,}"," ").Trim())).Trim();
            var hasWs=whitespaceCollapsed!=normalized;
            mode=string.IsNullOrWhiteSpace(mode)?"all_caps":mode.Trim();
            culture=string.IsNullOrWhiteSpace(culture)?"tr-TR":culture.Trim();
            // If case mapping throws, all_caps falls back to invariant upper-casing and every
            // other mode leaves the text unchanged.
            string proposed; try{proposed=TextCase.CaseMapping(whitespaceCollapsed,mode,culture).Item1;}catch{proposed=mode=="all_caps"?whitespaceCollapsed.ToUpperInvariant():whitespaceCollapsed;}
            var hasCase=whitespaceCollapsed!=proposed;
            var issues=new List<string>();
            var severity="OK"; var status="Typography Compliant";
            // Severity escalates only upward. Mojibake sets High, while case and whitespace issues
            // set Medium or Low only while severity is still OK. The status always names the most
            // severe issue found.
            if(artifacts>0){issues.Add("Detected "+artifacts+" encoding/mojibake artifact(s)");severity="High";status="Encoding Mojibake Detected";}
            if(hasCase){issues.Add("Does not match '"+mode+"' case standard");if(severity=="OK"){severity="Medium";status="Case Standard Mismatch";}}
            if(hasWs){issues.Add("Contains redundant or trailing whitespace");if(severity=="OK"){severity="Low";status="Whitespace Anomaly";}}
            // The preview is built from the original, uncorrected text. For example, a
            // 40-character note shows its first 33 characters plus "...", which is 36 characters
            // in total.
            var preview=original.Replace("\n"," ").Trim(); if(preview.Length>36)preview=preview.Substring(0,33)+"...";
            var noteId=EnterpriseRoomMaterialRules.G(row,"note_id",null);
            return new Dictionary<string, object>
            {
                ["element_id"]=noteId,["note_id"]=noteId,["view_id"]=EnterpriseRoomMaterialRules.G(row,"view_id",null),
                ["original_text"]=original,["proposed_text"]=proposed,["target_case_mode"]=mode,["culture_name"]=culture,
                ["has_mojibake"]=artifacts>0,["has_whitespace_issue"]=hasWs,["case_mismatch"]=hasCase,
                ["needs_action"]=issues.Count>0,["severity"]=severity,["status"]=status,
                ["label"]="TextNote ("+EnterpriseRoomMaterialRules.S(noteId)+") '"+(preview.Length>0?preview:"Empty")+"'",
                ["detail"]=issues.Count>0?string.Join("; ",issues):"Matches typography standard."
            };
        }
        public static Dictionary<string, object> Typography(IEnumerable<IDictionary<string, object>> records, string mode = "all_caps", string culture = "tr-TR")
        {
            // A null input is treated as no records. Every record gets a finding, but only those
            // needing action are returned.
            var findings=(records??new Dictionary<string,object>[0]).Select(r=>TypographyRecord(r,mode,culture)).ToList();
            var mojibake=FlagIds(findings,"has_mojibake","note_id"); var mismatch=FlagIds(findings,"case_mismatch","note_id"); var whitespace=FlagIds(findings,"has_whitespace_issue","note_id");
            return new Dictionary<string, object>{
                ["total_notes"]=findings.Count,["compliant_count"]=findings.Count(r=>!EnterpriseRoomMaterialRules.B(r["needs_action"])),
                ["target_case_mode"]=string.IsNullOrEmpty(mode)?"all_caps":mode,["culture_name"]=string.IsNullOrEmpty(culture)?"tr-TR":culture,
                ["typography_score"]=findings.Count==0?100.0:PyText.Round(Math.Max(0.0,100.0-mojibake.Count*10.0-mismatch.Count*4-whitespace.Count*2),1),
                ["mojibake_count"]=mojibake.Count,["mojibake_ids"]=mojibake,["case_mismatch_count"]=mismatch.Count,["case_mismatch_ids"]=mismatch,
                ["whitespace_issue_count"]=whitespace.Count,["whitespace_issue_ids"]=whitespace,["findings"]=findings.Where(r=>EnterpriseRoomMaterialRules.B(r["needs_action"])).ToList()
            };
        }

        public static Dictionary<string, object> DimensionRecord(IDictionary<string, object> row, double gridStep = 5.0, double tolerance = 0.15)
        {
            // A zero grid step or tolerance falls back to its default. A negative grid step
            // disables the off-grid check below.
            gridStep = gridStep==0?5.0:gridStep; tolerance=tolerance==0?0.15:tolerance;
            // A value for which B is false becomes 0, so it lands in the degenerate bucket.
            var lengths=List(EnterpriseRoomMaterialRules.G(row,"segment_lengths_mm",null)).Select(v=>Convert.ToDouble(EnterpriseRoomMaterialRules.B(v)?v:(object)0,CultureInfo.InvariantCulture)).ToList();
            var overrides=List(EnterpriseRoomMaterialRules.G(row,"override_texts",null)).Select(v=>v==null?"":EnterpriseRoomMaterialRules.S(v).Trim()).Where(t=>t.Length>0).ToList();
            // Only segments longer than 1 mm are checked. For example, 1200.3 rounds to 1200, and
            // the difference of 0.3 exceeds the tolerance of 0.15, so the segment is
            // sub-millimeter.
            var subMm=lengths.Where(v=>v>1.0 && Math.Abs(v-PyText.Round(v,0))>tolerance).Select(v=>PyText.Round(v,2)).ToList();
            // With a 5 mm grid, 1203 gives 240.6, which rounds to 241 and becomes 1205. The 2 mm
            // gap exceeds the fixed 0.25 limit, so the segment is off-grid.
            var offGrid=lengths.Where(v=>v>1.0 && gridStep>0 && Math.Abs(v-PyText.Round(v/gridStep,0)*gridStep)>0.25).Select(v=>PyText.Round(v,2)).ToList();
            // Lengths from 0 to 1 inclusive count as degenerate. Negative lengths fall into no
            // bucket.
            var degenerate=lengths.Where(v=>v>=0.0&&v<=1.0).ToList();
            var issues=new List<string>(); var severity="OK"; var status="Chain Integrity Verified";
            if(overrides.Count>0){issues.Add("Manual ValueOverride present ("+string.Join(", ",overrides.Take(3))+")");severity="High";status="Manual ValueOverride Hazard";}
            // If an override is already present, the severity stays High and the override status
            // is kept.
            if(degenerate.Count>0){issues.Add(degenerate.Count+" degenerate zero-length segment(s)");if(severity!="High"){severity="High";status="Degenerate Zero-Length Segment";}}
            if(subMm.Count>0){issues.Add(subMm.Count+" sub-millimeter segment(s): "+string.Join(", ",subMm.Take(3).Select(v=>PyText.Str(v)))+" mm");if(severity=="OK"){severity="Medium";status="Sub-Millimeter Precision Drift";}}
            // Off-grid segments become an issue only when there is no sub-millimeter drift. The
            // has_off_grid_segments flag is still set from the off-grid list alone.
            if(offGrid.Count>0 && subMm.Count==0){issues.Add(offGrid.Count+" segment(s) off "+PyText.Format("{v:.0f}",new Dictionary<string,object>{["v"]=gridStep})+" mm modular grid");if(severity=="OK"){severity="Low";status="Off Modular Grid";}}
            var name=EnterpriseRoomMaterialRules.Clean(EnterpriseRoomMaterialRules.G(row,"dimension_name",null)); if(name.Length==0)name="Dimension";
            var id=EnterpriseRoomMaterialRules.G(row,"dimension_id",null);
            return new Dictionary<string, object>{
                ["element_id"]=id,["dimension_id"]=id,["view_id"]=EnterpriseRoomMaterialRules.G(row,"view_id",null),["dimension_name"]=name,
                ["segment_count"]=lengths.Count,["total_length_mm"]=PyText.Round(lengths.Sum(),2),
                ["has_value_override"]=overrides.Count>0,["override_texts"]=overrides,
                ["has_sub_mm_drift"]=subMm.Count>0,["sub_mm_segments"]=subMm,
                ["has_off_grid_segments"]=offGrid.Count>0,["off_grid_segments"]=offGrid,
                ["has_degenerate_segments"]=degenerate.Count>0,["needs_action"]=issues.Count>0,
                ["severity"]=severity,["status"]=status,["label"]=name+" ("+EnterpriseRoomMaterialRules.S(id)+") ["+lengths.Count+" segs]",
                ["detail"]=issues.Count>0?string.Join("; ",issues):"Dimension chain meets precision & integrity rules."
            };
        }
        public static Dictionary<string, object> Dimensions(IEnumerable<IDictionary<string, object>> records, double gridStep = 5.0, double tolerance = 0.15)
        {
            var findings=(records??new Dictionary<string,object>[0]).Select(r=>DimensionRecord(r,gridStep,tolerance)).ToList();
            var overrides=FlagIds(findings,"has_value_override","dimension_id");var sub=FlagIds(findings,"has_sub_mm_drift","dimension_id");var off=FlagIds(findings,"has_off_grid_segments","dimension_id");var deg=FlagIds(findings,"has_degenerate_segments","dimension_id");
            return new Dictionary<string, object>{
                ["total_dimensions"]=findings.Count,["total_segments"]=findings.Sum(r=>EnterpriseRoomMaterialRules.I(r["segment_count"],0)),
                ["chain_integrity_score"]=findings.Count==0?100.0:PyText.Round(Math.Max(0.0,100.0-(overrides.Count*15.0)-(deg.Count*10)-(sub.Count*5)-Math.Max(0,off.Count-sub.Count)*2),1),
                ["override_count"]=overrides.Count,["override_dimension_ids"]=overrides,["sub_mm_count"]=sub.Count,["sub_mm_dimension_ids"]=sub,
                ["off_grid_count"]=off.Count,["off_grid_dimension_ids"]=off,["degenerate_count"]=deg.Count,["degenerate_dimension_ids"]=deg,
                ["findings"]=findings.Where(r=>EnterpriseRoomMaterialRules.B(r["needs_action"])).ToList()
            };
        }
        public static Dictionary<string, object> WarningRoots(IEnumerable<IDictionary<string, object>> records, int minDegree = 2)
        {
            // The minimum degree is never below 2, so a keystone always links at least two
            // warnings.
            minDegree=Math.Max(2,minDegree==0?2:minDegree);
            var warnings=new List<Dictionary<string,object>>();var elementToWarnings=new Dictionary<long,List<int>>();int autoIndex=0;
            foreach(var row in records??new Dictionary<string,object>[0])
            {
                // Rows without a warning_index use their position in the input.
                var index=EnterpriseRoomMaterialRules.I(EnterpriseRoomMaterialRules.G(row,"warning_index",autoIndex),autoIndex);
                var description=(EnterpriseRoomMaterialRules.B(EnterpriseRoomMaterialRules.G(row,"description","Revit Warning"))?EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(row,"description","Revit Warning")):"Revit Warning").Trim();
                // Ids are converted to long, non-positive ids are dropped, and duplicates are
                // removed. A warning naming an element twice therefore counts once toward its
                // degree.
                var ids=List(EnterpriseRoomMaterialRules.G(row,"element_ids",null)).Where(v=>v!=null).Select(v=>Convert.ToInt64(v,CultureInfo.InvariantCulture)).Where(v=>v>0).Distinct().OrderBy(v=>v).ToList();
                var warning=new Dictionary<string,object>{["warning_index"]=index,["description"]=description,["element_ids"]=ids};
                // The list position, not warning_index, is the node used by the index and the
                // traversal.
                int warningPosition=warnings.Count;warnings.Add(warning);
                foreach(var id in ids){if(!elementToWarnings.ContainsKey(id))elementToWarnings[id]=new List<int>();elementToWarnings[id].Add(warningPosition);}
                autoIndex++;
            }
            var pairs=new List<Dictionary<string,object>>();var cascadeCoverage=new HashSet<int>();
            foreach(var kvp in elementToWarnings)
            {
                // Every warning touching a keystone joins the coverage set. The sample description
                // comes from the first such warning in input order.
                if(kvp.Value.Count>=minDegree){cascadeCoverage.UnionWith(kvp.Value);pairs.Add(new Dictionary<string,object>{["element_id"]=kvp.Key,["warning_degree"]=kvp.Value.Count,["warning_indices"]=kvp.Value.Select(i=>warnings[i]["warning_index"]).ToList(),["sample_description"]=warnings[kvp.Value[0]]["description"]});}
            }
            pairs=pairs.OrderByDescending(r=>EnterpriseRoomMaterialRules.I(r["warning_degree"],0)).ThenBy(r=>(long)r["element_id"]).ToList();
            var visited=new HashSet<int>();var clusters=new List<Dictionary<string,object>>();
            for(int start=0;start<warnings.Count;start++)
            {
                // Breadth-first search over warnings linked through shared elements. A warning
                // with no ids forms a single-warning cluster.
                if(!visited.Add(start))continue;
                var queue=new Queue<int>();queue.Enqueue(start);var componentElements=new HashSet<long>();int componentWarningCount=0;
                while(queue.Count>0)
                {
                    int current=queue.Dequeue();componentWarningCount++;
                    foreach(long eid in (List<long>)warnings[current]["element_ids"])
                    {
                        componentElements.Add(eid);
                        // Every id here was indexed in the first loop, so the lookup always
                        // succeeds.
                        foreach(var neighbor in elementToWarnings[eid]){if(visited.Add(neighbor))queue.Enqueue(neighbor);}
                    }
                }
                // Cluster ids follow discovery order. The start is the lowest position in its
                // component, so its description is the earliest warning.
                clusters.Add(new Dictionary<string,object>{["cluster_id"]=clusters.Count+1,["warning_count"]=componentWarningCount,["element_count"]=componentElements.Count,["element_ids"]=componentElements.OrderBy(v=>v).ToList(),["primary_description"]=warnings[start]["description"]});
            }
            // Sorted by warning count, then element count, both descending; ties keep discovery
            // order.
            clusters=clusters.OrderByDescending(r=>EnterpriseRoomMaterialRules.I(r["warning_count"],0)).ThenByDescending(r=>EnterpriseRoomMaterialRules.I(r["element_count"],0)).ThenBy(r=>EnterpriseRoomMaterialRules.I(r["cluster_id"],0)).ToList();
            var findings=new List<Dictionary<string,object>>();
            foreach(var pair in pairs)
            {
                var id=pair["element_id"];int degree=EnterpriseRoomMaterialRules.I(pair["warning_degree"],0);
                // Keystones linking three or more warnings are errors, and the rest are warnings.
                findings.Add(new Dictionary<string,object>{["rule_id"]="WARNING_KEYSTONE_ROOT_CAUSE",["severity"]=degree>=3?"error":"warning",["element_id"]=id,["element_ids"]=new[]{id},["category"]="Warning Root Cause",["warning_degree"]=degree,["message"]="Keystone element #"+EnterpriseRoomMaterialRules.S(id)+" triggers "+degree+" cascading warnings (e.g. '"+Clip(pair["sample_description"])+"')."});
            }
            // Clusters with at least two warnings always share an element, so the id list below is
            // non-empty.
            foreach(var cluster in clusters.Where(r=>EnterpriseRoomMaterialRules.I(r["warning_count"],0)>=2))
            {
                var ids=(List<long>)cluster["element_ids"];
                findings.Add(new Dictionary<string,object>{["rule_id"]="WARNING_CONNECTED_CLUSTER",["severity"]="warning",["element_id"]=ids.FirstOrDefault(),["element_ids"]=ids,["category"]="Warning Cluster",["warning_count"]=cluster["warning_count"],["message"]="Connected warning cluster #"+EnterpriseRoomMaterialRules.S(cluster["cluster_id"])+": "+EnterpriseRoomMaterialRules.S(cluster["warning_count"])+" warnings linked across "+EnterpriseRoomMaterialRules.S(cluster["element_count"])+" element(s) ('"+Clip(cluster["primary_description"])+"')."});
            }
            // Status is healthy with no warnings and critical when any keystone exists. Score
            // example: 10 warnings and 2 keystones give 100-25-12 = 63. Coverage example: 3 of 4
            // warnings touched by keystones gives 75.0.
            return new Dictionary<string,object>{["status"]=warnings.Count==0?"healthy":(pairs.Count>0?"critical":"Needs Attention"),["score"]=warnings.Count>0?Math.Max(0.0,PyText.Round(100-(warnings.Count*2.5)-(pairs.Count*6),1)):100.0,["metrics"]=new Dictionary<string,object>{["total_warnings"]=warnings.Count,["unique_affected_elements"]=elementToWarnings.Count,["cluster_count"]=clusters.Count,["keystone_element_count"]=pairs.Count,["keystone_cascade_coverage_pct"]=warnings.Count>0?PyText.Round(cascadeCoverage.Count*100.0/warnings.Count,1):0.0,["finding_count"]=findings.Count},["keystone_elements"]=pairs,["clusters"]=clusters,["findings"]=findings};
        }
    }
