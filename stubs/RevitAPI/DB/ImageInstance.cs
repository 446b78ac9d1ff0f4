// Stand-in for Revit's API (Autodesk.Revit.DB.ImageType, ImageInstance, BoxPlacement): a raster image type read from a file, and its placed instances in a view.
namespace Autodesk.Revit.DB;

public enum BoxPlacement
{
    TopLeft = 0,
    TopRight = 1,
    BottomLeft = 2,
    BottomRight = 3,
    Center = 4,
}

public class ImageType : ElementType
{
    public ImageType(Document document, string path, int widthInPixels, int heightInPixels)
        : base(document, BuiltInCategory.OST_RasterImages, System.IO.Path.GetFileName(path))
    {
        Path = path;
        WidthInPixels = widthInPixels;
        HeightInPixels = heightInPixels;
    }

    public string Path { get; }
    public int WidthInPixels { get; }
    public int HeightInPixels { get; }

    // No GDI+ here: the caller falls back to the image file at Path.
    public System.Drawing.Bitmap? GetImage() => null;
}

public class ImageInstance : Element
{
    private XYZ center;

    public ImageInstance(Document document, View view, ImageType type, XYZ center, double width, double height) : base(document, BuiltInCategory.OST_RasterImages)
    {
        OwnerViewId = view.Id;
        SetTypeIdOnCreate(type.Id);
        this.center = center;
        Width = width;
        Height = height;
    }

    public double Width { get; }
    public double Height { get; }

    public XYZ GetLocation(BoxPlacement placement) => placement switch
    {
        BoxPlacement.TopLeft => new XYZ(center.X - Width / 2, center.Y + Height / 2, center.Z),
        BoxPlacement.TopRight => new XYZ(center.X + Width / 2, center.Y + Height / 2, center.Z),
        BoxPlacement.BottomLeft => new XYZ(center.X - Width / 2, center.Y - Height / 2, center.Z),
        BoxPlacement.BottomRight => new XYZ(center.X + Width / 2, center.Y - Height / 2, center.Z),
        _ => center,
    };
}
