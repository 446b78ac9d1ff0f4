/*
 * Turns Revit curve profiles, writable parameter values and solid geometry into nested lists of
 * numbers, type names and ids, for hashing with Digest. Every number goes through
 * RoomShapeFingerprintMath.Number and every collection level through
 * RoomShapeFingerprintMath.Sorted. The rounding, ordering and hashing themselves live in that
 * class; this class only chooses which values are collected and how they nest.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Tools.RoomTo3D;

namespace Veltavex.Shared.Revit
{
    internal static class NativeFingerprints
    {
        internal static double Number(double value) => RoomShapeFingerprintMath.Number(value);

        internal static string Digest(object state) => RoomShapeFingerprintMath.Digest(state);

        private static System.Collections.Generic.List<double> Point(XYZ p)
        {
            return new System.Collections.Generic.List<double> { Number(p.X), Number(p.Y), Number(p.Z) };
        }

        /// <summary>
        /// Each curve is encoded from its runtime type name, its length and its tessellated points.
        /// Curves are grouped per loop and loops per profile, with Sorted applied at both levels.
        /// </summary>
        internal static System.Collections.Generic.List<object> Profile(System.Collections.Generic.IEnumerable<CurveLoop> profile)
        {
            return RoomShapeFingerprintMath.Sorted(profile.Select(loop => RoomShapeFingerprintMath.Sorted(loop.Select(curve => RoomShapeFingerprintMath.Curve(curve.GetType().FullName, curve.Length, curve.Tessellate().Select(p => Point(p)))))));
        }

        /// <summary>
        /// Read-only parameters are left out, and so are storage types other than Double, Integer,
        /// ElementId and String. Each entry is [parameter id, storage type name, value]. OrderBy is
        /// stable, so sorting by id fixes the output order except among entries that share an id.
        /// </summary>
        internal static System.Collections.Generic.List<object> Parameters(Element element)
        {
            var values = new System.Collections.Generic.List<(long key, object value)>();
            foreach (Parameter parameter in element.Parameters)
            {
                if (parameter.IsReadOnly) continue;
                object storage;
                switch (parameter.StorageType)
                {
                    case StorageType.Double: storage = Number(parameter.AsDouble()); break;
                    case StorageType.Integer: storage = parameter.AsInteger(); break;
                    // SignedValue keeps negative ids, which the positive-only Value parser would
                    // reject.
                    case StorageType.ElementId: storage = Ids.SignedValue(parameter.AsElementId()); break;
                    case StorageType.String: storage = parameter.AsString(); break;
                    default: continue;
                }
                long key = Ids.SignedValue(parameter.Id);
                values.Add((key, new object[] { key, parameter.StorageType.ToString(), storage }));
            }
            return values.OrderBy(e => e.key).Select(e => e.value).ToList();
        }

        /// <summary>
        /// Non-solid objects and solids with zero or negative volume are skipped. Without recurse,
        /// GeometryInstance objects fall into that skip; with it, their instance geometry is
        /// flattened into the same list. Each solid becomes [volume, faces], each face becomes
        /// [material id, triangles], and each triangle becomes its three vertices, with every list
        /// passed through Sorted.
        /// </summary>
        internal static System.Collections.Generic.List<object> Solids(GeometryElement geometry, bool recurse = false)
        {
            var values = new System.Collections.Generic.List<object>();
            foreach (GeometryObject geometryObject in geometry)
            {
                if (recurse && geometryObject is GeometryInstance instance)
                {
                    // The child GeometryElement here and each Mesh below are disposed as soon as
                    // they have been read.
                    using (GeometryElement child = instance.GetInstanceGeometry())
                    {
                        if (child != null) values.AddRange(Solids(child, true));
                    }
                    continue;
                }
                if (!(geometryObject is Solid solid) || solid.Volume <= 0) continue;
                var faces = new System.Collections.Generic.List<object>();
                foreach (Face abstractFace in solid.Faces)
                {
                    using (Mesh mesh = abstractFace.Triangulate())
                    {
                        var triangles = new System.Collections.Generic.List<object>();
                        for (int i = 0; i < mesh.NumTriangles; i++)
                        {
                            MeshTriangle triangle = mesh.get_Triangle(i);
                            triangles.Add(RoomShapeFingerprintMath.Sorted(Enumerable.Range(0, 3).Select(v => Point(triangle.get_Vertex(v)))));
                        }
                        faces.Add(new object[] { Ids.SignedValue(abstractFace.MaterialElementId), RoomShapeFingerprintMath.Sorted(triangles) });
                    }
                }
                values.Add(new object[] { Number(solid.Volume), RoomShapeFingerprintMath.Sorted(faces) });
            }
            return RoomShapeFingerprintMath.Sorted(values);
        }
    }
}
