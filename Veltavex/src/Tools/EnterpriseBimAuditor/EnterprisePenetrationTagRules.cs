/*
 * Derives one clearance tag per opening id from an audit dictionary and appends it to existing
 * comment text without repeating it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Veltavex.Shared.Core;
namespace Veltavex.Tools.EnterpriseBimAuditor;
public static class EnterprisePenetrationTagRules
{
 internal static object? Get(IDictionary<string,object?> row,string key,object? fallback=null)=>row.TryGetValue(key,out object? value)?value:fallback;
 /// <summary>
 /// Strings, null and other non-enumerables yield no items, so a missing key reads as an empty
 /// list.
 /// </summary>
 internal static IEnumerable<object?> Items(object? value){return value is IEnumerable values&&value is not string?values.Cast<object?>():Array.Empty<object?>();}
 public static Dictionary<long,string> Tags(IDictionary<string,object?> audit)
 {var tags=new Dictionary<long,string>();
  foreach(var cluster in Items(Get(audit,"merge_clusters")).OfType<IDictionary<string,object?>>())
  {string tag=PyText.Format("ACI318-MERGE:{count}_OPENINGS->{w:.0f}x{h:.0f}MM",new Dictionary<string,object?>{{"count",Get(cluster,"member_count",0)},{"w",Get(cluster,"merged_width_mm",0.0)},{"h",Get(cluster,"merged_height_mm",0.0)}});
   // An id listed in several clusters keeps the last cluster's tag.
   foreach(object? id in Items(Get(cluster,"member_ids"))) tags[Convert.ToInt64(id)]=tag;}
  // Findings tag only openings that no merge cluster tagged; a missing status reads as CHECK.
  foreach(var finding in Items(Get(audit,"findings")).OfType<IDictionary<string,object?>>())
  {object? id=Get(finding,"opening_id");if(id!=null){long value=Convert.ToInt64(id);if(!tags.ContainsKey(value))tags[value]="ACI318-CLEARANCE:"+PyText.Str(Get(finding,"status","CHECK"));}}
  return tags;
 }
 /// <summary>
 /// An empty original gives "TAG" once the separator is trimmed, and "A" gives "A | TAG"; text
 /// already containing the tag comes back untrimmed.
 /// </summary>
 public static string Append(string? original,string tag){string value=(original??"").Trim();return value.Contains(tag)?original??"":(value+" | "+tag).Trim(' ','|');}
}
