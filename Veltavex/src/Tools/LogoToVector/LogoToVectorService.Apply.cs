/*
 * Writes a traced logo into Revit as filled regions. ApplyIntoTargetDocument places the regions in
 * a view of the given document inside one transaction. For a project with the generic_annotation
 * output, it hands off to ApplyIntoNewAnnotationFamily instead. That method opens a family
 * document from the template, runs ApplyIntoTargetDocument on it, then saves and loads the family.
 * Both fill one LogoApplyResultDto, with elapsed time read from the caller's stopwatch.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Veltavex.Tools.LogoToVector
{
    public static partial class LogoToVectorService
    {
        /// <summary>
        /// Places the vector layers as filled regions in one transaction: in the source image's
        /// view (or the active / a new drafting view), grouped when asked, then keeps, hides or
        /// deletes the source image. In a project with the generic_annotation output the regions
        /// go into a new Generic Annotation family instead, which is saved and loaded.
        /// </summary>
        private static LogoApplyResultDto ApplyIntoTargetDocument(UIApplication uiApp, Document doc, LogoVectorDocument vectorDoc, LogoToVectorOptions opts, string candidateKey,
            string titleBlockName, bool insideNewFamily, Stopwatch sw, Action<int, int, string> progress, Func<bool> isCancelled)
        {
            // Cancellation is checked before any document work, so a cancelled run leaves the
            // document untouched.
            ThrowIfCancelled(isCancelled);
            // The nested call from ApplyIntoNewAnnotationFamily passes insideNewFamily true and a
            // family document, so it falls through to view placement and cannot recurse. The mode
            // match ignores case.
            if (!insideNewFamily && !doc.IsFamilyDocument && string.Equals(opts.OutputMode, "generic_annotation", StringComparison.OrdinalIgnoreCase))
                return ApplyIntoNewAnnotationFamily(uiApp, doc, vectorDoc, opts, titleBlockName, sw, progress, isCancelled);

            ImageInstance sourceInst = null;
            // Only keys starting with "doc:" name an element here; the text after those four
            // characters becomes the element id. Any other key, or a lookup that is not an
            // ImageInstance, leaves sourceInst null, so there is no image to hide or delete.
            if (!string.IsNullOrWhiteSpace(candidateKey) && candidateKey.StartsWith("doc:", StringComparison.OrdinalIgnoreCase))
                sourceInst = doc.GetElement(candidateKey.Substring(4).SafeValue(-1L).Create()) as ImageInstance;

            // A copy, so placement can append warnings without changing vectorDoc.Warnings.
            var warnings = new List<string>(vectorDoc.Warnings);
            var result = new LogoApplyResultDto { OutputMode = opts.OutputMode, TargetDocTitle = doc.Title ?? string.Empty, FamilyName = opts.FamilyName, TitleBlockName = titleBlockName ?? string.Empty, Warnings = warnings };
            using (var t = new Transaction(doc, "Logo To Vector"))
            {
                t.Start();
                View view = ResolveTargetViewForPlacement(doc, sourceInst);
                XYZ origin = ResolvePlacementOrigin(doc, view, sourceInst, vectorDoc);
                var (placed, typesCreated, skipped) = PlaceFilledRegionsInView(doc, view, vectorDoc, origin, opts, warnings, progress, isCancelled);
                result.TargetViewName = view.Name ?? string.Empty;
                result.CreatedRegionCount = placed.Count;
                result.CreatedTypeCount = typesCreated;
                result.SkippedRegionCount = skipped;
                // Rolling back discards everything done in this transaction so far; Success stays
                // unset, which the family path reads as failure.
                if (placed.Count == 0)
                {
                    t.RollBack();
                    result.Message = "Hicbir FilledRegion olusturulamadi; degisiklik geri alindi.";
                    result.ElapsedMs = sw.ElapsedMilliseconds;
                    return result;
                }

                if (progress != null) progress(88, 100, "Gruplama ve orijinal imaj işlemi...");
                // A group needs at least two regions. A failed rename is swallowed, so the group
                // keeps its default type name.
                if (opts.GroupRegions && placed.Count > 1)
                {
                    Group group = doc.Create.NewGroup(placed);
                    try { group.GroupType.Name = MakeUniqueGroupName(doc, LogoToVectorRules.SanitizeName(opts.FamilyName, "PRMT_Logo_Vector")); } catch { }
                    result.GroupId = group.Id.SafeValue(0L);
                }

                // A null action counts as "keep", and values other than hide or delete change
                // nothing. The reported disposition is "keep" whenever there is no source image,
                // whatever was asked.
                string action = (opts.OriginalImageAction ?? "keep").Trim().ToLowerInvariant();
                result.OriginalImageDisposition = sourceInst == null ? "keep" : action;
                if (sourceInst != null && action == "hide")
                    view.HideElements(new List<ElementId> { sourceInst.Id });
                else if (sourceInst != null && action == "delete")
                    doc.Delete(sourceInst.Id);
                // Hiding or deleting the source image commits together with the regions, or not at
                // all.
                t.Commit();
            }
            result.Success = true;
            result.ElapsedMs = sw.ElapsedMilliseconds;
            result.Message = string.Format("{0} FilledRegion '{1}' gorunumune yerlestirildi ({2} yeni tip, {3} atlanan).", result.CreatedRegionCount, result.TargetViewName, result.CreatedTypeCount, result.SkippedRegionCount);
            return result;
        }

        /// <summary>Builds the regions in a new family from the Generic Annotation template, saves it as the .rfa and loads it into the project.</summary>
        private static LogoApplyResultDto ApplyIntoNewAnnotationFamily(UIApplication uiApp, Document doc, LogoVectorDocument vectorDoc, LogoToVectorOptions opts,
            string titleBlockName, Stopwatch sw, Action<int, int, string> progress, Func<bool> isCancelled)
        {
            string rft = ResolveGenericAnnotationRftPath(uiApp.Application);
            if (string.IsNullOrEmpty(rft))
                throw new InvalidOperationException("Generic Annotation family sablonu (.rft) bulunamadi.");
            string familyName = LogoToVectorRules.SanitizeName(opts.FamilyName, "PRMT_Logo_Vector");
            // An explicit SaveRfaPath is used as given; otherwise the file is named after the
            // sanitised family name in the user's families directory.
            string path = string.IsNullOrWhiteSpace(opts.SaveRfaPath) ? Path.Combine(UserConfig.UserDirectory("families"), familyName + ".rfa") : opts.SaveRfaPath;
            Document famDoc = uiApp.Application.NewFamilyDocument(rft);
            try
            {
                LogoApplyResultDto r = ApplyIntoTargetDocument(uiApp, famDoc, vectorDoc, opts, null, titleBlockName, true, sw, progress, isCancelled);
                // A failed placement returns at once, so nothing is saved or loaded.
                if (!r.Success) return r;
                if (progress != null) progress(92, 100, "Generic Annotation family kaydediliyor ve projeye yükleniyor...");
                famDoc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
                Family family = famDoc.LoadFamily(doc, new LogoFamilyLoadOptions(true));
                r.OutputMode = "generic_annotation";
                r.FamilyName = family?.Name ?? familyName;
                r.SavedRfaPath = path;
                r.TargetDocTitle = doc.Title ?? string.Empty;
                r.ElapsedMs = sw.ElapsedMilliseconds;
                r.Message += " | Family '" + r.FamilyName + "' kaydedildi (" + path + ") ve projeye yuklendi.";
                return r;
            }
            finally
            {
                // The family document is closed without saving in every case, including after
                // loading. Close errors are swallowed so they cannot replace the result or an
                // earlier exception.
                try { famDoc.Close(false); } catch { }
            }
        }
    }
}
