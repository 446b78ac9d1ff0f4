// Stand-in for Revit's API (Autodesk.Revit.DB.Transform): an affine transform (origin and three basis vectors).
namespace Autodesk.Revit.DB;

public class Transform : APIObject
{
    public Transform(Transform source)
    {
        Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
    }

    private Transform() { }

    public static Transform Identity => new() { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };
    public static Transform CreateTranslation(XYZ vector) { Transform t = Identity; t.Origin = vector; return t; }

    public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
    {
        XYZ k = axis.Normalize();
        XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
        var t = new Transform { BasisX = Rotate(XYZ.BasisX), BasisY = Rotate(XYZ.BasisY), BasisZ = Rotate(XYZ.BasisZ), Origin = XYZ.Zero };
        t.Origin = origin - t.OfVector(origin);
        return t;
    }

    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;
    public double Scale => BasisX.GetLength();
    public double Determinant => BasisX.TripleProduct(BasisY, BasisZ);
    public bool HasReflection => Determinant < 0;
    public bool IsConformal => Math.Abs(BasisX.DotProduct(BasisY)) < 1e-9 && Math.Abs(BasisY.DotProduct(BasisZ)) < 1e-9 && Math.Abs(BasisX.DotProduct(BasisZ)) < 1e-9
        && Math.Abs(BasisX.GetLength() - BasisY.GetLength()) < 1e-9 && Math.Abs(BasisY.GetLength() - BasisZ.GetLength()) < 1e-9;
    public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

    public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;
    public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

    public Transform Multiply(Transform right) => new()
    {
        Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ),
    };

    public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

    public Transform Inverse
    {
        get
        {
            double det = Determinant;
            if (Math.Abs(det) < 1e-12) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform is not invertible.");
            // Rows of the inverse matrix are the cross products of the columns divided by the determinant.
            XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
            var inv = new Transform
            {
                BasisX = new XYZ(r0.X, r1.X, r2.X), BasisY = new XYZ(r0.Y, r1.Y, r2.Y), BasisZ = new XYZ(r0.Z, r1.Z, r2.Z), Origin = XYZ.Zero,
            };
            inv.Origin = -inv.OfVector(Origin);
            return inv;
        }
    }
}
