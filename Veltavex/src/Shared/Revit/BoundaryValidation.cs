/*
 * Checks that Revit curve loops are closed, planar and horizontal, testing each loop locally
 * before handing the whole list to Revit's own horizontal-boundary check.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Veltavex.Shared.Revit
{
    public static class BoundaryValidation
    {
        public static bool IsHorizontalLoop(CurveLoop curveLoop, double normalTolerance = 0.999)
        {
            if (curveLoop == null || curveLoop.IsOpen())
                return false;

            // Any exception from the plane queries counts as not horizontal instead of propagating
            // to the caller.
            try
            {
                if (!curveLoop.HasPlane())
                    return false;

                using (var plane = curveLoop.GetPlane())
                {
                    // Accepts a normal pointing straight up or down, so |Z| must reach normalTolerance.
                    return Math.Abs(plane.Normal.Z) >= normalTolerance;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool IsValidHorizontalBoundary(IList<CurveLoop> curveLoops, double normalTolerance = 0.999)
        {
            // A null or empty list is rejected.
            if (curveLoops == null || curveLoops.Count == 0)
                return false;

            foreach (var loop in curveLoops)
            {
                if (!IsHorizontalLoop(loop, normalTolerance))
                    return false;
            }

            // The global:: qualifier is needed because this class shares the name
            // BoundaryValidation, so an unqualified call would recurse into itself.
            return global::Autodesk.Revit.DB.BoundaryValidation.IsValidHorizontalBoundary(curveLoops);
        }
    }
}
