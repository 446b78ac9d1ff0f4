/*
 * Finds raster images in a Revit document and in its editable title block families, and lists them
 * as logo candidates with a thumbnail, pixel size, placed size in millimetres and a description of
 * their host. It also turns the vectorized colour layers of a chosen candidate into solid
 * FilledRegions. Each candidate key records where its image lives: "doc:<instance id>" for an
 * image in the current document, and "tb:<family id>:<instance id>" for an image inside a title
 * block family. TryLoadCandidateImageBytes, ComputeDryRunImpact and ApplyVectorToRevit all branch
 * on these prefixes. Title block images are reached by opening the family with EditFamily.
 * Applying to one edits that family document and then loads it back into the project, while the
 * placement helpers create one FilledRegionType per layer colour and build each region inside its
 * own SubTransaction.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Veltavex.Tools.LogoToVector
{
    public static partial class LogoToVectorService
    {
        /// <summary>
        /// Revit stores lengths internally in feet, and this factor converts them to and from
        /// millimetres: an instance width of 0.5 ft becomes 152.4 mm. The 609.6 used further down
        /// is twice this value, so dividing a size in mm by it gives half that size in feet.
        /// </summary>
        private const double MmPerFoot = 304.8;

        /// <summary>Belge için kimlik anahtarı (CreationGUID|yol|başlık).</summary>
        public static string GetDocumentKey(Document doc)
        {
            // Null or closed documents get an empty key. Each property is read inside its own try,
            // so a failing read becomes an empty part and the two separators always stay. An
            // unsaved document therefore yields "guid||Title".
            if (doc == null || !doc.IsValidObject)
                return string.Empty;
            string worksharing = string.Empty;
            try { worksharing = doc.CreationGUID.ToString("D", CultureInfo.InvariantCulture); } catch { }
            string path = string.Empty;
            try { path = doc.PathName ?? string.Empty; } catch { }
            string title = string.Empty;
            try { title = doc.Title ?? string.Empty; } catch { }
            return worksharing + "|" + path + "|" + title;
        }

        /// <summary>
        /// Collects candidates from the document itself first. Only for project documents does it
        /// then scan each distinct editable title block family used by title block instances.
        /// Cancellation escapes as OperationCanceledException, but failures while reading the
        /// selection or opening one family are swallowed, so one bad family does not stop the whole
        /// scan.
        /// </summary>
        public static List<LogoRasterCandidate> ScanDocumentImages(UIDocument uiDoc, Document doc, Action<int, int, string> progress = null, Func<bool> isCancelled = null)
        {
            ThrowIfCancelled(isCancelled);
            var list = new List<LogoRasterCandidate>();
            if (doc == null || !doc.IsValidObject) return list;

            // Holds the integer ids of the current UI selection. Only candidates from the main
            // document can be marked selected, because the title block pass hands null instead of
            // this set.
            var selectedIds = new HashSet<long>();
            try
            {
                if (uiDoc != null)
                {
                    foreach (ElementId id in uiDoc.Selection.GetElementIds())
                    {
                        long v = id.SafeValue(-1L);
                        // Ids that do not convert to a positive value are ignored.
                        if (v > 0) selectedIds.Add(v);
                    }
                }
            }
            catch { }

            // The first report uses 3 as its total, but the family loop later uses 1 plus the
            // family count (at least 2). With five families the later reports run from 2/6 to 6/6.
            if (progress != null)
                progress(1, 3, "Belge içindeki raster imajlar taranıyor...");

            ThrowIfCancelled(isCancelled);
            // Passing null as the family makes these candidates "doc:" keys whose host comes from
            // their owner view.
            CollectImageInstancesFromDoc(doc, list, selectedIds, null, isCancelled);

            // Antet (TitleBlock) aileleri, sayfaların değil family dokümanlarının içindeki ImageInstance'lar olarak saklanır.
            // Bu sebeple proje tarafındaki OST_TitleBlocks kategorisinden editlenebilir family'leri topluyoruz, her bir family için EditFamily
            // ile geçici bir belge açıp aynı tarayıcıyı family dokümanı üzerinde çalıştırıyoruz.
            if (!doc.IsFamilyDocument)
            {
                ThrowIfCancelled(isCancelled);
                // Keying by family id removes duplicates: ten sheets that share one title block
                // family still lead to a single EditFamily call.
                var titleBlockFamilies = new Dictionary<long, Family>();
                var tbCollector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType();
                foreach (var fi in tbCollector.OfType<FamilyInstance>())
                {
                    ThrowIfCancelled(isCancelled);
                    // Instances without a symbol or family are skipped, as are families that
                    // cannot be opened for editing.
                    Family fam = fi.Symbol == null ? null : fi.Symbol.Family;
                    if (fam == null || !fam.IsValidObject) continue;
                    if (!fam.IsEditable) continue;
                    long famId = fam.Id.SafeValue(-1L);
                    if (famId <= 0 || titleBlockFamilies.ContainsKey(famId)) continue;
                    titleBlockFamilies[famId] = fam;
                }

                // Sorting by name keeps the scan order and the progress messages stable from run
                // to run.
                List<Family> orderedFams = titleBlockFamilies.Values.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
                // Math.Max keeps the total at least 2 even when no title block family was found.
                int total = 1 + Math.Max(1, orderedFams.Count);

                for (int i = 0; i < orderedFams.Count; i++)
                {
                    ThrowIfCancelled(isCancelled);
                    Family fam = orderedFams[i];
                    if (progress != null)
                        progress(i + 2, total, string.Format("Antet taranıyor ({0}/{1}): {2}", i + 1, orderedFams.Count, fam.Name));

                    ThrowIfCancelled(isCancelled);
                    Document famDoc = null;
                    try
                    {
                        // EditFamily opens a separate family document. The finally block closes it
                        // without saving, whether collection succeeds, fails or is cancelled.
                        famDoc = doc.EditFamily(fam);
                        if (famDoc == null || !famDoc.IsValidObject) continue;
                        CollectImageInstancesFromDoc(famDoc, list, null, fam, isCancelled);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { }
                    finally
                    {
                        try { famDoc?.Close(false); } catch { }
                    }
                }
            }

            // Ordering by a descending bool puts selected candidates first. Ties then sort by host
            // kind, host name and image name, all ignoring case.
            return list
                .OrderByDescending(c => c.IsSelected)
                .ThenBy(c => c.HostKind, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.HostName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Hedef belgeden (veya family dokümanından) imaj örneklerini toplar. titleBlockFamily verilirse
        /// adaylar "Antet" raster'ı kabul edilerek TitleBlockFamily bilgisi ile işaretlenir.
        /// </summary>
        private static void CollectImageInstancesFromDoc(Document targetDoc, List<LogoRasterCandidate> results, HashSet<long> selectedIds, Family titleBlockFamily, Func<bool> isCancelled = null)
        {
            // Appends one candidate to results for each image instance whose pixels can be read.
            // When titleBlockFamily is set, the candidates are tagged as title block images and
            // given "tb:" keys.
            ThrowIfCancelled(isCancelled);
            // Views and image types are indexed by id once, so each instance can look up its owner
            // view and its type without repeated element lookups.
            var viewById = new Dictionary<long, View>();
            foreach (View v in new FilteredElementCollector(targetDoc).OfClass(typeof(View)).Cast<View>())
            {
                long vid = v.Id.SafeValue(-1L);
                if (vid > 0) viewById[vid] = v;
            }

            var imageTypeById = new Dictionary<long, ImageType>();
            foreach (ImageType it in new FilteredElementCollector(targetDoc).OfClass(typeof(ImageType)).Cast<ImageType>())
            {
                long itId = it.Id.SafeValue(-1L);
                if (itId > 0) imageTypeById[itId] = it;
            }

            foreach (ImageInstance inst in new FilteredElementCollector(targetDoc).OfClass(typeof(ImageInstance)).WhereElementIsNotElementType().Cast<ImageInstance>())
            {
                ThrowIfCancelled(isCancelled);
                long instId = inst.Id.SafeValue(-1L);
                long imgTypeId = inst.GetTypeId().SafeValue(-1L);
                ImageType imgType;
                // Instances with an unusable id, or whose type is not among the collected
                // ImageTypes, are skipped.
                if (instId <= 0 || imgTypeId <= 0 || !imageTypeById.TryGetValue(imgTypeId, out imgType)) continue;

                byte[] pngBytes = ExtractImageTypePngBytes(imgType);
                // Images whose pixels can be read neither from the bitmap nor from the file on
                // disk produce no candidate.
                if (pngBytes.Length == 0) continue;

                string thumb = LogoToVectorRules.CreateThumbnailDataUri(pngBytes, 140);
                int w = imgType.WidthInPixels;
                int h = imgType.HeightInPixels;
                // When the ImageType reports no pixel size, the PNG is decoded only to get its
                // dimensions and the pixel buffer is thrown away. If decoding throws, w and h keep
                // their non-positive values.
                if (w <= 0 || h <= 0)
                {
                    try
                    {
                        byte[] dummy;
                        LogoToVectorRules.DecodeBgra32(pngBytes, out w, out h, out dummy);
                    }
                    catch { }
                }

                string hostKind;
                string hostName;
                long ownerViewId = 0L;
                // Host rules: inside a title block family the host is "TitleBlock" with the family
                // name. In another family document it is "FamilyDoc" with the document title. In a
                // project it is derived from the owner view, and an image without a known owner
                // view falls back to "View" with the document title.
                if (titleBlockFamily != null)
                {
                    hostKind = "TitleBlock";
                    hostName = titleBlockFamily.Name ?? "Antet";
                }
                else if (targetDoc.IsFamilyDocument)
                {
                    hostKind = "FamilyDoc";
                    hostName = targetDoc.Title ?? "Family";
                    long iov = inst.OwnerViewId.SafeValue(-1L);
                    if (iov > 0) ownerViewId = iov;
                }
                else
                {
                    long iovView = inst.OwnerViewId.SafeValue(-1L);
                    View owner;
                    if (iovView > 0 && viewById.TryGetValue(iovView, out owner))
                    {
                        ownerViewId = iovView;
                        hostKind = owner is ViewSheet ? "Sheet" : (owner is ViewDrafting ? "DraftingView" : "View");
                        var sheet = owner as ViewSheet;
                        // The sheet label is "number - name". Trim strips spaces and dashes at the
                        // ends when one part is empty, so an empty number with the name "Plan"
                        // gives "Plan" instead of " - Plan".
                        hostName = sheet != null ? (sheet.SheetNumber + " - " + sheet.Name).Trim(' ', '-') : (owner.Name ?? "View");
                    }
                    else
                    {
                        hostKind = "View";
                        hostName = targetDoc.Title ?? "Project";
                    }
                }

                XYZ loc = XYZ.Zero;
                // If the location cannot be read, the origin stays at zero.
                try { loc = inst.GetLocation(BoxPlacement.Center); } catch { }

                // Feet are converted to mm, floored at 1 mm and rounded to two decimals. 0.25 ft
                // gives 76.2 mm, while 0.001 ft (0.3048 mm) is raised to 1.0.
                double widthMm = Math.Round(Math.Max(1.0, inst.Width * MmPerFoot), 2);
                double heightMm = Math.Round(Math.Max(1.0, inst.Height * MmPerFoot), 2);

                string fmt = DetectFormatHint(imgType.Path);

                // Title block keys carry both the family id and the instance id, e.g.
                // "tb:12345:678". The instance id alone only makes sense inside that family
                // document.
                string candKey;
                if (titleBlockFamily != null)
                    candKey = "tb:" + Ids.Value(titleBlockFamily.Id) + ":" + instId;
                else
                    candKey = "doc:" + instId;

                results.Add(new LogoRasterCandidate
                {
                    Key = candKey,
                    ElementId = instId,
                    ImageTypeId = imgTypeId,
                    Name = string.IsNullOrWhiteSpace(imgType.Name) ? ("Image_" + instId) : imgType.Name,
                    HostKind = hostKind,
                    HostName = hostName,
                    OwnerViewId = ownerViewId,
                    TitleBlockFamilyId = titleBlockFamily != null ? Ids.Value(titleBlockFamily.Id) : 0,
                    TitleBlockFamilyName = (titleBlockFamily != null ? titleBlockFamily.Name : null) ?? string.Empty,
                    PixelWidth = w,
                    PixelHeight = h,
                    WidthMm = widthMm,
                    HeightMm = heightMm,
                    OriginXMm = Math.Round(loc.X * MmPerFoot, 2),
                    OriginYMm = Math.Round(loc.Y * MmPerFoot, 2),
                    ThumbnailDataUri = thumb,
                    FormatHint = fmt,
                    IsSelected = selectedIds != null && selectedIds.Contains(instId),
                });
            }
        }

        /// <summary>
        /// Aday anahtarına göre imajın PNG byte'larını ve boyutlarını yükler.
        /// "tb:" anahtarlarında imaj, antet family dokümanından okunur.
        /// </summary>
        public static bool TryLoadCandidateImageBytes(Document doc, string candidateKey, out byte[] pngBytes, out double widthMm, out double heightMm)
        {
            // These defaults are what the caller receives whenever the key cannot be resolved: an
            // empty array, 60 mm width and zero height.
            pngBytes = System.Array.Empty<byte>();
            widthMm = 60.0;
            heightMm = 0;
            if (doc == null || !doc.IsValidObject || string.IsNullOrWhiteSpace(candidateKey))
                return false;

            // The text after the four-character "doc:" prefix is the instance id. It is resolved
            // directly in doc.
            if (candidateKey.StartsWith("doc:", StringComparison.OrdinalIgnoreCase))
            {
                long instId = candidateKey.Substring(4).SafeValue(-1L);
                if (instId <= 0) return false;
                ImageInstance inst = doc.GetElement(instId.Create()) as ImageInstance;
                if (inst == null) return false;
                ImageType type = doc.GetElement(inst.GetTypeId()) as ImageType;
                if (type == null) return false;
                pngBytes = ExtractImageTypePngBytes(type);
                widthMm = Math.Round(Math.Max(1.0, inst.Width * MmPerFoot), 2);
                heightMm = Math.Round(Math.Max(1.0, inst.Height * MmPerFoot), 2);
                return pngBytes.Length > 0;
            }

            // parts[1] is the title block family id in the project and parts[2] is the image
            // instance id inside the family document. That is why the family has to be reopened on
            // every call.
            if (candidateKey.StartsWith("tb:", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = candidateKey.Split(':');
                if (parts.Length < 3) return false;
                long tbFamId = parts[1].SafeValue(-1L);
                long instId = parts[2].SafeValue(-1L);
                if (tbFamId <= 0 || instId <= 0) return false;

                Family fam = doc.GetElement(tbFamId.Create()) as Family;
                if (fam == null || !fam.IsValidObject || !fam.IsEditable) return false;

                Document famDoc = null;
                try
                {
                    // The finally block closes the family document without saving on every exit
                    // path, including the early returns.
                    famDoc = doc.EditFamily(fam);
                    if (famDoc == null || !famDoc.IsValidObject) return false;

                    ImageInstance inst = famDoc.GetElement(instId.Create()) as ImageInstance;
                    if (inst == null) return false;
                    ImageType type = famDoc.GetElement(inst.GetTypeId()) as ImageType;
                    if (type == null) return false;
                    pngBytes = ExtractImageTypePngBytes(type);
                    widthMm = Math.Round(Math.Max(1.0, inst.Width * MmPerFoot), 2);
                    heightMm = Math.Round(Math.Max(1.0, inst.Height * MmPerFoot), 2);
                    return pngBytes.Length > 0;
                }
                finally
                {
                    try { famDoc?.Close(false); } catch { }
                }
            }

            // Keys with any other prefix are rejected.
            return false;
        }

        /// <summary>
        /// ImageType görüntüsünü (GetImage().Save ile) PNG olarak döndürür.
        /// Bu başarısız olursa dosya yolundaki ham byte'lar okunur.
        /// </summary>
        public static byte[] ExtractImageTypePngBytes(ImageType imgType)
        {
            // Returns an empty array, never null, on failure, so callers can simply test Length.
            if (imgType == null || !imgType.IsValidObject)
                return System.Array.Empty<byte>();
            try
            {
                // Revit GetImage() bitmap döndürür, dispose yapıyoruz.
                using (System.Drawing.Bitmap bmp = imgType.GetImage())
                {
                    // The in-memory bitmap is re-encoded as PNG, whatever format the source image
                    // had.
                    if (bmp != null)
                    {
                        using (var ms = new System.IO.MemoryStream())
                        {
                            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            return ms.ToArray();
                        }
                    }
                }
            }
            catch { }

            // Fallback: the file at the image's path is returned as it is stored, so these bytes
            // are PNG only when that file is.
            try
            {
                string p = imgType.Path;
                if (!string.IsNullOrWhiteSpace(p) && System.IO.File.Exists(p))
                    return System.IO.File.ReadAllBytes(p);
            }
            catch { }
            return System.Array.Empty<byte>();
        }

        /// <summary>
        /// Revit standart Anotasyon family şablonunun (.rft) tam yolunu çözümler. Olası standart dizinlerde
        /// "Metric Generic Annotation.rft" veya "Generic Annotation.rft" dosyalarını dener.
        /// Bulunamazsa null döner.
        /// </summary>
        public static string ResolveGenericAnnotationRftPath(Autodesk.Revit.ApplicationServices.Application app)
        {
            // Collects every existing matching template, in search order, and returns the first
            // one. Null means none was found.
            var candidates = new List<string>();
            string familyTemplatesDir = string.Empty;
            string rvtVersion = string.Empty;
            try
            {
                // The application's own family template folder is added first, so it is searched
                // before the version-based folders.
                familyTemplatesDir = app.FamilyTemplatePath ?? string.Empty;
                rvtVersion = app.VersionNumber ?? string.Empty;
            }
            catch { }

            var baseDirs = new List<string>();
            if (!string.IsNullOrWhiteSpace(familyTemplatesDir))
                baseDirs.Add(familyTemplatesDir);
            // Folders are built from the Revit version number, including the English and
            // English-Imperial subfolders.
            if (!string.IsNullOrWhiteSpace(rvtVersion))
            {
                baseDirs.Add(@"C:\ProgramData\Autodesk\RVT " + rvtVersion + @"\Family Templates");
                baseDirs.Add(@"C:\ProgramData\Autodesk\RVT " + rvtVersion + @"\Family Templates\English");
                baseDirs.Add(@"C:\ProgramData\Autodesk\RVT " + rvtVersion + @"\Family Templates\English-Imperial");
            }

            // Metric names come before the imperial ones, so within a folder a metric template
            // wins.
            var namesToTry = new[]
            {
                Path.Combine("Annotations", "Metric Generic Annotation.rft"),
                "Metric Generic Annotation.rft",
                Path.Combine("English", "Annotations", "Metric Generic Annotation.rft"),
                Path.Combine("Annotations", "Generic Annotation.rft"),
                "Generic Annotation.rft",
                Path.Combine("English-Imperial", "Annotations", "Generic Annotation.rft"),
            };

            // Distinct ignores case, so a template folder that equals one of the version folders
            // is searched only once.
            foreach (string dir in baseDirs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
                foreach (string rel in namesToTry)
                {
                    string p = Path.Combine(dir, rel);
                    if (File.Exists(p))
                        candidates.Add(p);
                }

                try
                {
                    // The recursive search adds any other matching template below the folder.
                    // Errors such as denied access are swallowed and the candidates already found
                    // are kept.
                    foreach (string any in Directory.EnumerateFiles(dir, "*Generic Annotation*.rft", SearchOption.AllDirectories))
                    {
                        if (!candidates.Contains(any, StringComparer.OrdinalIgnoreCase))
                            candidates.Add(any);
                    }
                }
                catch { }
            }

            // Within each folder the fixed names come before the recursive matches, and earlier
            // folders come before later ones.
            return candidates.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Works out, by reading only, where an apply would put the logo and what the document
        /// already contains, then passes this to BuildDryRunPlan. The host is chosen in the same
        /// order as ResolveTargetViewForPlacement: the source image's owner view, then a suitable
        /// active view, then a new drafting view in projects.
        /// </summary>
        public static LogoDryRunPlan ComputeDryRunImpact(UIApplication uiApp, Document doc, LogoVectorDocument vectorDoc, LogoToVectorOptions opts, string candidateKey = null, string sourceName = "", string lang = "tr", Func<bool> isCancelled = null)
        {
            ThrowIfCancelled(isCancelled);
            if (uiApp == null) throw new ArgumentNullException("uiApp");
            if (doc == null || !doc.IsValidObject) throw new InvalidOperationException("Gecerli bir Revit belgesi bulunamadi.");

            // The plan records whether a Generic Annotation family template could be found.
            bool hasGenericAnnoFamily = !string.IsNullOrEmpty(ResolveGenericAnnotationRftPath(uiApp.Application));
            bool isTitleBlockTarget = !string.IsNullOrWhiteSpace(candidateKey) && candidateKey.StartsWith("tb:", StringComparison.OrdinalIgnoreCase);

            // Defaults: "FamilyDoc" or "View", named after the active view. They remain whenever
            // no better host is found below.
            string hostKindDesc = doc.IsFamilyDocument ? "FamilyDoc" : "View";
            string hostNameDesc = doc.ActiveView?.Name ?? string.Empty;
            long ownerViewIdDesc = doc.ActiveView != null ? doc.ActiveView.Id.SafeValue(0L) : 0L;
            bool willCreateView = false;
            string tbNameDesc = string.Empty;
            var existingFilledRegionTypeNames = new List<string>();

            // For title block targets the host name is the family name, or "TitleBlock" when the
            // key does not resolve. The list of existing filled region type names stays empty on
            // this branch.
            if (isTitleBlockTarget)
            {
                hostKindDesc = "TitleBlock";
                string[] parts = candidateKey.Split(':');
                long tbId = parts.Length >= 2 ? parts[1].SafeValue(-1L) : -1;
                Family fam = tbId > 0 ? doc.GetElement(tbId.Create()) as Family : null;
                if (fam != null && fam.IsValidObject)
                {
                    tbNameDesc = fam.Name ?? "TitleBlock";
                    hostNameDesc = tbNameDesc;
                }
                else
                {
                    tbNameDesc = "TitleBlock";
                    hostNameDesc = tbNameDesc;
                }
            }
            else
            {
                ImageInstance sourceInst = null;
                if (!string.IsNullOrWhiteSpace(candidateKey) && candidateKey.StartsWith("doc:", StringComparison.OrdinalIgnoreCase))
                {
                    long instIdDesc = candidateKey.Substring(4).SafeValue(-1L);
                    if (instIdDesc > 0)
                        sourceInst = doc.GetElement(instIdDesc.Create()) as ImageInstance;
                }

                // The owner view is used only when it exists and is not a template. Otherwise the
                // defaults stand.
                if (sourceInst != null && sourceInst.IsValidObject)
                {
                    long iov = sourceInst.OwnerViewId.SafeValue(-1L);
                    if (iov > 0)
                    {
                        View owner = doc.GetElement(iov.Create()) as View;
                        if (owner != null && !owner.IsTemplate)
                        {
                            ownerViewIdDesc = iov;
                            hostKindDesc = owner is ViewSheet ? "Sheet" : (owner is ViewDrafting ? "DraftingView" : "View");
                            var sheet = owner as ViewSheet;
                            hostNameDesc = sheet != null ? (sheet.SheetNumber + " - " + sheet.Name).Trim(' ', '-') : (owner.Name ?? "View");
                        }
                    }
                }
                else
                {
                    // With no usable source image, the active view is used only if its type
                    // supports filled regions.
                    if (doc.ActiveView != null && !doc.ActiveView.IsTemplate && IsViewValidForFilledRegion(doc.ActiveView))
                    {
                        View act = doc.ActiveView;
                        ownerViewIdDesc = act.Id.SafeValue(0L);
                        hostKindDesc = act is ViewSheet ? "Sheet" : (act is ViewDrafting ? "DraftingView" : "View");
                        var sheet = act as ViewSheet;
                        hostNameDesc = sheet != null ? (sheet.SheetNumber + " - " + sheet.Name).Trim(' ', '-') : (act.Name ?? "View");
                    }
                    else if (!doc.IsFamilyDocument)
                    {
                        willCreateView = true;
                        hostKindDesc = "DraftingView";
                        ownerViewIdDesc = 0L;
                        hostNameDesc = "PRMT_Logo_<New DraftingView>";
                    }
                }

                // Every non-blank FilledRegionType name in the document is passed to the plan
                // builder.
                foreach (FilledRegionType all in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>())
                {
                    ThrowIfCancelled(isCancelled);
                    if (!string.IsNullOrWhiteSpace(all.Name))
                        existingFilledRegionTypeNames.Add(all.Name);
                }
            }

            return LogoToVectorRules.BuildDryRunPlan(vectorDoc, opts, sourceName, doc.Title ?? "Revit BIM Model",
                hostKindDesc, hostNameDesc, ownerViewIdDesc, willCreateView, isTitleBlockTarget,
                tbNameDesc, existingFilledRegionTypeNames, hasGenericAnnoFamily, lang);
        }

        /// <summary>Listeden dogrudan secilen bir hedef gorunumu (ve opsiyonel olarak ait oldugu elementi) aksiyona gerek bulmadan aktif yapar.</summary>
        public static string OpenCandidateViewDirect(UIDocument uiDoc, long viewId, long elementId = 0, string lang = "tr")
        {
            // Only "en" (trimmed, case-insensitive) switches messages to English. Any other value,
            // including null, gives Turkish.
            bool en = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            if (uiDoc?.Document == null || !uiDoc.Document.IsValidObject)
                throw new InvalidOperationException(en ? "No active Revit document." : "Aktif Revit belgesi yok.");
            Document doc = uiDoc.Document;

            View targetView = null;
            ElementId hitElemId = null;

            // A given element takes precedence over viewId. If the element is a non-template view
            // it is opened itself; otherwise its owner view is used.
            if (elementId > 0)
            {
                Element elem = doc.GetElement(elementId.Create());
                if (elem != null && elem.IsValidObject)
                {
                    hitElemId = elem.Id;
                    View ev = elem as View;
                    if (ev != null && !ev.IsTemplate)
                    {
                        targetView = ev;
                    }
                    else
                    {
                        long ownerVid = elem.OwnerViewId.SafeValue(-1L);
                        if (ownerVid > 0)
                        {
                            var ow = doc.GetElement(ownerVid.Create()) as View;
                            if (ow != null && ow.IsValidObject && !ow.IsTemplate)
                                targetView = ow;
                        }
                    }
                }
            }

            // viewId is used only when the element did not lead to a usable view.
            if (targetView == null && viewId > 0)
            {
                View v2 = doc.GetElement(viewId.Create()) as View;
                if (v2 != null && v2.IsValidObject && !v2.IsTemplate)
                    targetView = v2;
            }

            // Throws when neither id resolves to a non-template view in this document, instead of
            // leaving the active view silently unchanged.
            if (targetView == null)
            {
                throw new InvalidOperationException(en
                    ? "Target view could not be opened (Title Block candidates live inside .rfa families)."
                    : "Hedef görünüm açılamadı (Antet adayları .rfa family içinde yer alır).");
            }

            uiDoc.ActiveView = targetView;

            // After the view is switched, the element is selected and zoomed to. Failures here are
            // ignored because the view change already happened.
            if (hitElemId != null && hitElemId != ElementId.InvalidElementId)
            {
                if (doc.GetElement(hitElemId) != null)
                {
                    try
                    {
                        var ids = new List<ElementId> { hitElemId };
                        uiDoc.Selection.SetElementIds(ids);
                        uiDoc.ShowElements(ids);
                    }
                    catch { }
                }
            }

            string display;
            if (targetView is ViewSheet sheetX)
                display = (sheetX.SheetNumber + " - " + sheetX.Name).Trim(' ', '-');
            else
                display = targetView.Name ?? "View";

            if (!en)
                return "Görünüm açıldı: " + display;
            return "Opened view: " + display;
        }

        public static LogoApplyResultDto ApplyVectorToRevit(UIApplication uiApp, Document doc, LogoVectorDocument vectorDoc, LogoToVectorOptions opts, string candidateKey = null,
            Action<int, int, string> progress = null, Func<bool> isCancelled = null)
        {
            // Rejects a missing document or empty layers before anything changes, then dispatches.
            // "tb:" keys go through the family edit and reload path; everything else is applied to
            // doc itself. One stopwatch is shared, so the elapsed time covers the whole operation.
            ThrowIfCancelled(isCancelled);
            if (uiApp == null) throw new ArgumentNullException("uiApp");
            if (doc == null || !doc.IsValidObject) throw new InvalidOperationException("Gecerli bir Revit belgesi bulunamadi.");
            if (vectorDoc == null || vectorDoc.Layers.Count == 0)
                throw new InvalidOperationException("Vektore donusturulecek geometri katmani bulunamadi (tum katmanlar bos veya filtrelenmis).");

            var sw = Stopwatch.StartNew();
            if (progress != null)
                progress(5, 100, "Hedef belge ve vektör katmanları hazırlanıyor...");

            ThrowIfCancelled(isCancelled);

            bool isTitleBlockTarget = !string.IsNullOrWhiteSpace(candidateKey) && candidateKey.StartsWith("tb:", StringComparison.OrdinalIgnoreCase);
            if (isTitleBlockTarget)
            {
                // Title block keys need a project document as host, because the edited family is
                // loaded back into it.
                if (doc.IsFamilyDocument)
                    throw new InvalidOperationException("Antet family duzenleme yalnizca proje (.rvt) belgesi uzerinden yapilabilir.");
                return ApplyInsideTitleBlockAndReload(uiApp, doc, vectorDoc, opts, candidateKey, sw, progress, isCancelled);
            }

            return ApplyIntoTargetDocument(uiApp, doc, vectorDoc, opts, candidateKey, string.Empty, false, sw, progress, isCancelled);
        }

        /// <summary>
        /// Hedef TitleBlock family'sini editleyip içinde vektör region'lar oluşturur, ardından family'i tekrar proje belgesine yükler.
        /// Böylece tüm sayfalardaki antet örnekleri yeni versiyonla güncellenir.
        /// </summary>
        private static LogoApplyResultDto ApplyInsideTitleBlockAndReload(UIApplication uiApp, Document hostDoc, LogoVectorDocument vectorDoc, LogoToVectorOptions opts, string candidateKey, Stopwatch sw, Action<int, int, string> progress, Func<bool> isCancelled)
        {
            // Edits the title block family named by the key, applies the vector there as if the
            // image were an ordinary element of that family, and then loads the family back into
            // hostDoc.
            ThrowIfCancelled(isCancelled);
            string[] parts = candidateKey.Split(':');
            if (parts.Length < 3) throw new InvalidOperationException("Gecersiz antet ogesi anahtari.");
            long tbFamId = parts[1].SafeValue(-1L);
            long instId = parts[2].SafeValue(-1L);
            if (tbFamId <= 0 || instId <= 0) throw new InvalidOperationException("Gecersiz antet family veya imaj kimligi.");

            // The family id is resolved in the project, where it was recorded during the scan.
            Family tbFamInHost = hostDoc.GetElement(tbFamId.Create()) as Family;
            if (tbFamInHost == null || !tbFamInHost.IsValidObject)
                throw new InvalidOperationException("Secili Title Block family projede bulunamadi.");

            if (!tbFamInHost.IsEditable)
                throw new InvalidOperationException("'" + tbFamInHost.Name + "' antet family duzenlenebilir degil.");

            string tbName = tbFamInHost.Name ?? "Antet";
            Document famDoc = null;
            try
            {
                if (progress != null)
                    progress(10, 100, "Antet family belgesi açılıyor (" + tbName + ")...");
                ThrowIfCancelled(isCancelled);
                famDoc = hostDoc.EditFamily(tbFamInHost);
                if (famDoc == null || !famDoc.IsValidObject)
                    throw new InvalidOperationException("'" + tbName + "' family belgesi acilamadi.");

                // The key is rewritten as "doc:<instance id>" because inside famDoc the image is a
                // plain element. The family name is passed along to the inner apply.
                LogoApplyResultDto r = ApplyIntoTargetDocument(uiApp, famDoc, vectorDoc, opts, "doc:" + instId, tbName, false, sw, progress, isCancelled);
                ThrowIfCancelled(isCancelled);
                if (progress != null)
                    progress(92, 100, "Güncellenen antet (" + tbName + ") projeye yeniden yükleniyor...");

                // LoadFamily pushes the edited family back into the host. The family document is
                // then closed unsaved and famDoc is nulled, so the finally block does not close it
                // a second time.
                famDoc.LoadFamily(hostDoc, new LogoFamilyLoadOptions(true));
                famDoc.Close(false);
                famDoc = null;

                r.ReloadedTitleBlock = true;
                r.TitleBlockName = tbName;
                r.TargetDocTitle = hostDoc.Title ?? tbName;
                r.ElapsedMs = sw.ElapsedMilliseconds;
                r.Message = r.Message + " | Antet '" + tbName + "' basariyla guncellendi ve projeye yuklendi.";
                return r;
            }
            finally
            {
                // When anything above throws, the family document is closed and its edits are
                // discarded, so this method leaves the host untouched.
                try { famDoc?.Close(false); } catch { }
            }
        }

        /// <summary>
        /// Creates one FilledRegion per VectorRegion of every layer in targetView, using one type
        /// per layer colour. Returns the created ids, the number of new types and the number of
        /// regions that could not be built. It duplicates types and starts SubTransactions, so an
        /// enclosing Transaction must already be open.
        /// </summary>
        private static (List<ElementId> Placed, int TypesCreated, int SkippedTiny) PlaceFilledRegionsInView(Document targetDoc, View targetView, LogoVectorDocument vectorDoc, XYZ originXyz,
            LogoToVectorOptions opts, List<string> warnings, Action<int, int, string> progress = null, Func<bool> isCancelled = null)
        {
            ThrowIfCancelled(isCancelled);
            // Throws when the document has no solid fill pattern, before any type or region is
            // created.
            ElementId solidPatternId = FindSolidFillPatternId(targetDoc);
            ElementId boundaryLineStyleId = ResolveBoundaryLineStyleId(targetDoc, opts.LineStyleMode);
            // The view axes are normalized; when one is missing or of zero length, world X or Y is
            // used instead.
            XYZ rightDir = SafeUnitVector(targetView.RightDirection, XYZ.BasisX);
            XYZ upDir = SafeUnitVector(targetView.UpDirection, XYZ.BasisY);

            // The cache lives for this call only and is keyed by type name, so layers that share a
            // colour also share a type.
            var typeCache = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            var placed = new List<ElementId>();
            int typeCount = 0;
            int skipped = 0;

            // Keeping the total at least 1 prevents a division by zero in the percentage.
            int totalItems = Math.Max(1, vectorDoc.Layers.Sum(l => l.Regions.Count));
            int itemIdx = 0;

            foreach (VectorColorLayer L in vectorDoc.Layers)
            {
                ThrowIfCancelled(isCancelled);
                if (L.Regions.Count == 0) continue;
                ElementId typeId = GetOrCreateFilledRegionTypeId(targetDoc, L.HexColor, L.R, L.G, L.B, solidPatternId, opts.IsMasking, typeCache, ref typeCount);

                foreach (VectorRegion R in L.Regions)
                {
                    ThrowIfCancelled(isCancelled);
                    itemIdx++;
                    // Progress runs from 15 to 85. With 20 regions, the 10th reports 15 + 35 = 50
                    // and the last reports 85; Min keeps rounding from going past 85.
                    int pct = 15 + (int)Math.Round(itemIdx * 70.0 / totalItems);
                    if (progress != null)
                        progress(Math.Min(85, pct), 100, string.Format("FilledRegion oluşturuluyor ({0}/{1})...", itemIdx, totalItems));

                    ThrowIfCancelled(isCancelled);
                    // The application's short-curve tolerance, in feet, governs which edges are
                    // too short.
                    ElementId newId = TryCreateSingleFilledRegion(targetDoc, targetView, typeId, boundaryLineStyleId, R, originXyz, rightDir, upDir, targetDoc.Application.ShortCurveTolerance);
                    if (newId != null && newId != ElementId.InvalidElementId)
                        placed.Add(newId);
                    else
                        skipped++;
                }
            }

            // Each new region is brought to the front in creation order, so regions created later
            // end up on top of earlier ones and of existing detail items.
            if (placed.Count > 0)
            {
                foreach (ElementId eid in placed)
                {
                    try { DetailElementOrderUtils.BringToFront(targetDoc, targetView, eid); }
                    catch { }
                }
            }

            // One warning reports how many regions were skipped; nothing is reported per region.
            if (skipped > 0)
                warnings.Add(string.Format("{0} adet kucuk veya kendi kendini kesen FilledRegion adasi Revit geometrik dogrulamasi tarafindan atlandi.", skipped));

            return (placed, typeCount, skipped);
        }

        private static ElementId TryCreateSingleFilledRegion(Document doc, View view, ElementId typeId, ElementId boundaryLineStyleId, VectorRegion regionModel, XYZ originXyz, XYZ rightDir, XYZ upDir, double shortCurveTolFt)
        {
            // First tries true curves (lines and cubic splines). If that fails, it retries with a
            // straight-line polygon sampled from the same segments. Null means both attempts
            // failed.
            ElementId res = AttemptCreateFilledRegionWithCurveBuilder(doc, view, typeId, boundaryLineStyleId, regionModel, originXyz, rightDir, upDir, shortCurveTolFt, forcePolyline: false);
            if (res != null)
                return res;

            res = AttemptCreateFilledRegionWithCurveBuilder(doc, view, typeId, boundaryLineStyleId, regionModel, originXyz, rightDir, upDir, shortCurveTolFt, forcePolyline: true);
            return res;
        }

        private static ElementId AttemptCreateFilledRegionWithCurveBuilder(Document doc, View view, ElementId typeId, ElementId boundaryLineStyleId, VectorRegion regionModel, XYZ originXyz, XYZ rightDir, XYZ upDir, double shortCurveTolFt, bool forcePolyline)
        {
            // Each region gets its own SubTransaction, so a region that Revit rejects is rolled
            // back alone and the earlier ones stay.
            using (var closing = new SubTransaction(doc))
            {
                try
                {
                    // Null when the SubTransaction does not start, for example when no Transaction
                    // is open.
                    if (closing.Start() != TransactionStatus.Started)
                        return null;

                    var loops = new List<CurveLoop>();
                    CurveLoop outer = BuildRevitCurveLoop(regionModel.OuterLoop, originXyz, rightDir, upDir, shortCurveTolFt, forcePolyline);
                    // Without an outer loop there is no region. Hole loops that fail to build are
                    // dropped, so the region is then created without that hole.
                    if (outer == null) { closing.RollBack(); return null; }
                    loops.Add(outer);

                    foreach (VectorLoop h in regionModel.HoleLoops)
                    {
                        CurveLoop hc = BuildRevitCurveLoop(h, originXyz, rightDir, upDir, shortCurveTolFt, forcePolyline);
                        if (hc != null) loops.Add(hc);
                    }

                    // FilledRegion.Create checks the loops and throws on invalid ones. The catch
                    // below rolls back and returns null.
                    FilledRegion fill = FilledRegion.Create(doc, typeId, view.Id, loops);
                    if (fill == null || !fill.IsValidObject) { closing.RollBack(); return null; }

                    // Setting the boundary line style is best effort; a failure keeps the type's
                    // default boundary.
                    if (boundaryLineStyleId != null && boundaryLineStyleId != ElementId.InvalidElementId)
                    {
                        try { fill.SetLineStyleId(boundaryLineStyleId); } catch { }
                    }

                    closing.Commit();
                    return fill.Id;
                }
                catch
                {
                    // The rollback sits in its own try so that a failing rollback still lets the
                    // method return null.
                    try
                    {
                        if (closing.HasStarted())
                            closing.RollBack();
                    }
                    catch { }
                    return null;
                }
            }
        }

        private static CurveLoop BuildRevitCurveLoop(VectorLoop loop, XYZ origin, XYZ rightDir, XYZ upDir, double shortCurveTolFt, bool forcePolyline)
        {
            // Fewer than two segments cannot close a loop.
            if (loop == null || loop.Segments.Count < 2)
                return null;

            // An edge must be at least 1.15 times the short-curve tolerance and never under 0.0028
            // ft, which is about 0.85 mm.
            double minEdgeFt = Math.Max(shortCurveTolFt * 1.15, 0.0028);
            try
            {
                var cl = new CurveLoop();

                if (forcePolyline)
                {
                    // Polyline mode replaces the curves with points sampled along them.
                    var pts = LogoToVectorRules.SampleLoopPoints(loop.Segments, 4);
                    var plistEst = new List<Vec2>();
                    foreach (Vec2 p in pts)
                    {
                        // Points are in mm, so the distance is divided by MmPerFoot to compare in
                        // feet. Two points 0.5 mm apart (0.00164 ft) are closer than 0.0028 ft, so
                        // the second one is dropped.
                        if (plistEst.Count > 0 && plistEst[plistEst.Count - 1].DistanceTo(p) / MmPerFoot < minEdgeFt)
                            continue;
                        plistEst.Add(p);
                    }
                    // Trailing points too close to the first point are removed, so the closing
                    // edge is not too short.
                    while (plistEst.Count > 2 && plistEst[plistEst.Count - 1].DistanceTo(plistEst[0]) / MmPerFoot < minEdgeFt)
                        plistEst.RemoveAt(plistEst.Count - 1);

                    // At least three points are needed to form an area.
                    if (plistEst.Count < 3) return null;
                    for (int i = 0; i < plistEst.Count; i++)
                    {
                        XYZ a = ToRevitXyz(plistEst[i], origin, rightDir, upDir);
                        XYZ b = ToRevitXyz(plistEst[(i + 1) % plistEst.Count], origin, rightDir, upDir);
                        // Any edge shorter than 1.05 times the tolerance rejects the whole loop,
                        // and the caller then gives up on this region.
                        if (a.DistanceTo(b) < shortCurveTolFt * 1.05) return null;
                        cl.Append(Line.CreateBound(a, b));
                    }
                    return cl;
                }

                foreach (VectorSegment s in loop.Segments)
                {
                    XYZ a = ToRevitXyz(s.P0, origin, rightDir, upDir);
                    XYZ b = ToRevitXyz(s.P3, origin, rightDir, upDir);
                    // In curve mode, too short a chord between a segment's endpoints likewise
                    // rejects the whole loop.
                    if (a.DistanceTo(b) < shortCurveTolFt * 1.05) return null;

                    Curve seg = null;
                    if (s.IsCubic)
                    {
                        XYZ h1 = ToRevitXyz(s.P1, origin, rightDir, upDir);
                        XYZ h2 = ToRevitXyz(s.P2, origin, rightDir, upDir);
                        try
                        {
                            // Clamped knots (four zeros and four ones) with unit weights make this
                            // NURBS the cubic Bézier through control points P0 to P3.
                            var knots = new List<double> { 0, 0, 0, 0, 1, 1, 1, 1 };
                            var pts = new List<XYZ> { a, h1, h2, b };
                            var weights = new List<double> { 1, 1, 1, 1 };
                            seg = NurbSpline.CreateCurve(3, knots, pts, weights);
                            // When the spline fails or comes out too short, a straight line
                            // between the endpoints is used instead.
                            if (seg == null || seg.Length < shortCurveTolFt * 1.05)
                                seg = null;
                        }
                        catch
                        {
                            seg = null;
                        }
                    }

                    if (seg == null)
                        seg = Line.CreateBound(a, b);

                    // Append throws if a segment does not start where the previous one ended. The
                    // outer catch turns that into null.
                    cl.Append(seg);
                }
                return cl;
            }
            catch { return null; }
        }

        private static XYZ ToRevitXyz(Vec2 mmPt, XYZ origin, XYZ rightDir, XYZ upDir)
        {
            // The mm coordinates become feet offsets along the view axes: (304.8, 152.4) maps to
            // origin + right × 1 + up × 0.5.
            double xFt = mmPt.X / MmPerFoot;
            double yFt = mmPt.Y / MmPerFoot;
            return origin + rightDir * xFt + upDir * yFt;
        }

        /// <summary>
        /// Returns the id of a solid fill pattern element, preferring drafting patterns. Patterns
        /// whose definition cannot be read are skipped.
        /// </summary>
        private static ElementId FindSolidFillPatternId(Document doc)
        {
            // 1) Drafting target ile solid fill (FillPattern.IsSolidFill == true) ilk once.
            foreach (FillPatternElement fpe in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
            {
                try
                {
                    FillPattern fp = fpe.GetFillPattern();
                    if (fp != null && fp.IsSolidFill && fp.Target == FillPatternTarget.Drafting)
                        return fpe.Id;
                }
                catch { }
            }
            // 2) Herhangi bir target icin solid fill varsa onu kullan.
            foreach (FillPatternElement fpe in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
            {
                try
                {
                    FillPattern fp = fpe.GetFillPattern();
                    if (fp != null && fp.IsSolidFill)
                        return fpe.Id;
                }
                catch { }
            }
            throw new InvalidOperationException("Belgede Solid Fill tarama deseni (FillPattern) bulunamadi.");
        }

        private static ElementId ResolveBoundaryLineStyleId(Document doc, string lineStyleMode)
        {
            // A null mode counts as "invisible". "none" returns null, so no boundary line style is
            // set on the regions.
            string mode = (lineStyleMode ?? "invisible").Trim().ToLowerInvariant();
            if (mode == "none") return null;

            ICollection<ElementId> valid;
            // If the valid line styles cannot be read, null is returned and regions keep their
            // default boundary.
            try { valid = FilledRegion.GetValidLineStyleIdsForFilledRegion(doc); }
            catch { return null; }

            GraphicsStyle invisible = null, thin = null;
            foreach (ElementId lsId in valid)
            {
                var gs = doc.GetElement(lsId) as GraphicsStyle;
                if (gs == null) continue;
                string nm = (gs.Name ?? string.Empty).Trim();
                // Styles are matched by name fragments in several languages, and the first match
                // for each kind is kept.
                if (invisible == null && (nm.IndexOf("Invisible", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("Görünmez", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("Unsichtbar", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("Invisib", StringComparison.OrdinalIgnoreCase) >= 0))
                    invisible = gs;
                if (thin == null && (nm.IndexOf("Thin", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("İnce", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("Thin Lines", StringComparison.OrdinalIgnoreCase) >= 0))
                    thin = gs;
            }

            // "thin" gives the thin style or null. Any other mode gives the invisible style,
            // otherwise the thin one, otherwise null.
            if (mode == "thin")
            {
                if (thin == null) return null;
                return thin.Id;
            }
            return invisible?.Id ?? thin?.Id;
        }

        private static ElementId GetOrCreateFilledRegionTypeId(Document doc, string hexColor, byte r, byte g, byte b, ElementId solidPatternId, bool isMasking, Dictionary<string, ElementId> cache, ref int createdTypeCount)
        {
            // The colour "#1a2b3c" becomes "PRMT_Logo_1A2B3C" when masking, and
            // "PRMT_Logo_1A2B3C_NM" otherwise.
            string typeName = "PRMT_Logo_" + hexColor.TrimStart('#').ToUpperInvariant() + (isMasking ? "" : "_NM");
            ElementId cached;
            if (cache.TryGetValue(typeName, out cached) && cached != null)
                return cached;

            var all = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
            FilledRegionType existing = all.FirstOrDefault(t => string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase));
            // An existing type with this name is reused and reset to a solid fill in the layer
            // colour. If that reset fails it keeps its old settings. Reused types are not counted
            // as created.
            if (existing != null)
            {
                try
                {
                    existing.ForegroundPatternId = solidPatternId;
                    existing.ForegroundPatternColor = new Color(r, g, b);
                    existing.BackgroundPatternId = ElementId.InvalidElementId;
                    existing.IsMasking = isMasking;
                }
                catch { }
                cache[typeName] = existing.Id;
                return existing.Id;
            }

            // A new type is a duplicate of the first FilledRegionType found. The method throws
            // when the document has none to copy.
            FilledRegionType baseType = all.FirstOrDefault() ?? throw new InvalidOperationException("Belgede baz alinacacak hic FilledRegionType bulunamadi.");
            Element dupEl = baseType.Duplicate(typeName);
            FilledRegionType created = dupEl as FilledRegionType;
            if (created == null)
                throw new InvalidOperationException("FilledRegionType '" + typeName + "' olusturulamadi.");

            // Pattern and colour are set without a guard, so a failure there propagates.
            // Background and masking are best effort.
            created.ForegroundPatternId = solidPatternId;
            created.ForegroundPatternColor = new Color(r, g, b);
            try { created.BackgroundPatternId = ElementId.InvalidElementId; } catch { }
            try { created.IsMasking = isMasking; } catch { }

            createdTypeCount++;
            cache[typeName] = created.Id;
            return created.Id;
        }

        /// <summary>Kaynak imajın sahibi olan görünümü, yoksa uygun aktif görünümü, o da yoksa yeni bir Drafting görünümünü döndürür.</summary>
        private static View ResolveTargetViewForPlacement(Document targetDoc, ImageInstance sourceInst)
        {
            // The source image's owner view is returned as long as it is not a template, whatever
            // its view type.
            if (sourceInst != null && sourceInst.IsValidObject)
            {
                long iov = sourceInst.OwnerViewId.SafeValue(-1L);
                if (iov > 0)
                {
                    View ow = targetDoc.GetElement(iov.Create()) as View;
                    if (ow != null && !ow.IsTemplate)
                        return ow;
                }
            }
            // Next comes the active view, but only when its type supports filled regions.
            View active = targetDoc.ActiveView;
            if (active != null && !active.IsTemplate && IsViewValidForFilledRegion(active))
                return active;

            // Family dokümanında yeni görünüm oluşturulmaz; mevcut 2B görünümlerden biri seçilir.
            if (targetDoc.IsFamilyDocument)
                return ResolveDetailViewForFamily(targetDoc);

            // In a project, a new drafting view is created from the first drafting view type. The
            // method throws when no such type exists.
            ViewFamilyType draftingType = new FilteredElementCollector(targetDoc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(vft => vft.ViewFamily == ViewFamily.Drafting);
            if (draftingType == null)
                throw new InvalidOperationException("Aktif gorunum 2B FilledRegion desteklemiyor ve Drafting View tipi bulunamadi.");

            // The new view gets scale 1 and a name stamped with the time of day, made unique among
            // existing views. If renaming fails, Revit's default name stays.
            ViewDrafting fakeView = ViewDrafting.Create(targetDoc, draftingType.Id);
            fakeView.Scale = 1;
            string baseName = "PRMT_Logo_" + DateTime.Now.ToString("HHmmss");
            try { fakeView.Name = MakeUniqueViewName(targetDoc, baseName); } catch { }
            return fakeView;
        }

        private static View ResolveDetailViewForFamily(Document famDoc)
        {
            // FamilyEditor icinde uygunsa mevcut gorunumu kullan.
            if (famDoc.ActiveView != null && !famDoc.ActiveView.IsTemplate && IsViewValidForFilledRegion(famDoc.ActiveView))
                return famDoc.ActiveView;

            // The family's active view is preferred. After that the search order is floor plan,
            // then sheet, then any other view type that supports filled regions, and it throws
            // when none exists.
            var views2d = new FilteredElementCollector(famDoc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && IsViewValidForFilledRegion(v))
                .ToList();
            View plan = views2d.FirstOrDefault(v => v.ViewType == ViewType.FloorPlan);
            if (plan == null)
                plan = views2d.FirstOrDefault(v => v.ViewType == ViewType.DrawingSheet);
            if (plan == null)
                plan = views2d.FirstOrDefault();
            if (plan == null)
                throw new InvalidOperationException("Family icinde uygun 2B gorunum bulunamadi.");
            return plan;
        }

        private static bool IsViewValidForFilledRegion(View view)
        {
            // Only these view types count as able to hold filled regions; 3D views, schedules and
            // every other type return false.
            switch (view.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.Elevation:
                case ViewType.DrawingSheet:
                case ViewType.DraftingView:
                case ViewType.Legend:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                case ViewType.Section:
                case ViewType.Detail:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Vektör logosunun hedef görünümde yerleşeceği başlangıç noktasını belirler.
        /// </summary>
        private static XYZ ResolvePlacementOrigin(Document targetDoc, View targetView, ImageInstance sourceInst, LogoVectorDocument vectorDoc)
        {
            // Raster bilgisini orijinal bir ImageInstance'dan aktarmak daha gercekci konum saglar.
            if (sourceInst != null && sourceInst.IsValidObject)
            {
                try
                {
                    // When the source image can still be read, the logo is centred on it: the same
                    // half-size shift as the branches below, along the view's right and up directions.
                    return sourceInst.GetLocation(BoxPlacement.Center) - SafeUnitVector(targetView.RightDirection, XYZ.BasisX) * (vectorDoc.TargetWidthMm / 609.6)
                        - SafeUnitVector(targetView.UpDirection, XYZ.BasisY) * (vectorDoc.TargetHeightMm / 609.6);
                }
                catch { }
            }

            // On a sheet, the logo is centred on the bounding box of the first title block, using
            // world X and Y at z 0. For a box centre of (1.0, 0.7) ft and a 120 × 60 mm logo, that
            // gives (1.0 − 0.197, 0.7 − 0.098).
            if (targetView is ViewSheet sheet)
            {
                var fi = new FilteredElementCollector(targetDoc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().OfType<FamilyInstance>().FirstOrDefault();
                BoundingBoxXYZ bb = fi?.get_BoundingBox(sheet);
                if (bb != null)
                {
                    double cx = (bb.Min.X + bb.Max.X) * 0.5 - vectorDoc.TargetWidthMm / 609.6;
                    double cy = (bb.Min.Y + bb.Max.Y) * 0.5 - vectorDoc.TargetHeightMm / 609.6;
                    return new XYZ(cx, cy, 0);
                }
            }

            // Family documents place the logo's corner at the origin, with no half-size shift.
            if (targetDoc.IsFamilyDocument)
            {
                return XYZ.Zero;
            }

            // Otherwise the view origin is shifted back by half the logo size, so the logo is
            // centred on it.
            XYZ origin = targetView.Origin ?? XYZ.Zero;
            XYZ right = SafeUnitVector(targetView.RightDirection, XYZ.BasisX);
            XYZ up = SafeUnitVector(targetView.UpDirection, XYZ.BasisY);
            return origin - right * (vectorDoc.TargetWidthMm / 609.6) - up * (vectorDoc.TargetHeightMm / 609.6);
        }

        private static XYZ SafeUnitVector(XYZ v, XYZ fallback)
        {
            // Vectors shorter than 1e-6 are treated as missing.
            if (v == null || v.GetLength() < 1e-6)
                return fallback;
            return v.Normalize();
        }

        private static string MakeUniqueViewName(Document doc, string baseName)
        {
            // Names are compared ignoring case. Candidates run from baseName_2 to baseName_998,
            // and after that a random four-character hex suffix is used.
            var taken = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name ?? ""), StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(baseName)) return baseName;
            for (int k = 2; k < 999; k++)
            {
                string cand = baseName + "_" + k;
                if (!taken.Contains(cand)) return cand;
            }
            return baseName + "_" + Guid.NewGuid().ToString("N").Substring(0, 4);
        }

        private static string MakeUniqueGroupName(Document doc, string baseName)
        {
            // Works the same way as MakeUniqueViewName, but checks against the names of existing
            // group types.
            var taken = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(GroupType)).Cast<GroupType>().Select(g => g.Name ?? ""), StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(baseName)) return baseName;
            for (int k = 2; k < 999; k++)
            {
                string cand = baseName + "_" + k;
                if (!taken.Contains(cand)) return cand;
            }
            return baseName + "_" + Guid.NewGuid().ToString("N").Substring(0, 4);
        }

        private static void ThrowIfCancelled(Func<bool> isCancelled)
        {
            // Does nothing without a callback. Otherwise it throws OperationCanceledException,
            // which the scan and apply loops let through.
            if (isCancelled != null && isCancelled())
                throw new OperationCanceledException("İşlem kullanıcı tarafından durduruldu.");
        }

        private static string DetectFormatHint(string path)
        {
            // Images with no path, or a path without an extension, are reported as "Embedded".
            // "logo.png" gives "PNG".
            if (string.IsNullOrWhiteSpace(path)) return "Embedded";
            string ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
            return string.IsNullOrEmpty(ext) ? "Embedded" : ext;
        }
    }
}
