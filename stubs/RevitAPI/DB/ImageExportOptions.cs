// Stand-in for Revit's API (Autodesk.Revit.DB.ImageExportOptions, PDFExportOptions and their enums): export settings; Document.ExportImage/Export use them.
namespace Autodesk.Revit.DB;

public enum ExportRange { SetOfViews = 2 }
public enum ImageFileType { BMP = 0, PNG = 4, TIFF = 6 }
public enum ImageResolution { DPI_150 = 1 }
public enum ZoomFitType { FitToPage = 0, Zoom = 1 }
public enum FitDirectionType { Horizontal = 0, Vertical = 1 }

public class ImageExportOptions : APIObject
{
    public string FilePath { get; set; } = string.Empty;
    public ExportRange ExportRange { get; set; }
    public ImageFileType HLRandWFViewsFileType { get; set; }
    public ImageFileType ShadowViewsFileType { get; set; }
    public ImageResolution ImageResolution { get; set; }
    public ZoomFitType ZoomType { get; set; }
    public FitDirectionType FitDirection { get; set; }
    public int PixelSize { get; set; } = 512;
    public IList<ElementId> ViewIds { get; private set; } = new List<ElementId>();
    public void SetViewsAndSheets(IList<ElementId> viewIds) => ViewIds = viewIds.ToList();
}

public class PDFExportOptions : APIObject
{
    public string FileName { get; set; } = string.Empty;
    public bool Combine { get; set; }
}
