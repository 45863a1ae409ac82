using System;

using Autodesk.Revit.DB;

namespace BendingDetails
{
    /// <summary>
    /// Miscellaneous math utilities contains methods extending Revit APIs objects.
    /// </summary>
    public static class MathUtils
    {
        /// <summary>
        /// angle epsilon. Two angles are considered to be equal if their difference
        /// is less than this value. To be used to solve the numerical error in the angle computation.
        /// </summary>
        public const double ANGLE_EPS = Math.PI / 180.0;

        /// <summary>
        /// A base epsilon for doubles.
        /// </summary>
        public const double DOUBLE_EPS = 1.0e-9;

        /// <summary>
        /// Used against squared lengths and dot products so no square root is needed.
        /// </summary>
        public const double DOUBLE_EPS_SQUARE = DOUBLE_EPS * DOUBLE_EPS;

        /// <summary>
        /// Shorter than Math.PI; VecAngle uses Math.PI, so the two can differ in the last digits.
        /// </summary>
        public const double PI = 3.14159265358979;

        public const double DOUBLE_PI = 6.28318530717958; // 2 * PI;

        /// <summary>
        /// A constant used to check if the curve is too short if its length less than this value. 
        /// if a curve has length less than this value, it is too short, 
        /// we should probably consider discarding it in our processing, otherwise, 
        /// small numerical error could result in undesirable situation and unexpected behavior (such as endless loop). 
        /// </summary>
        public const double tooShortCurve = 0.0025602645572916664;

        #region transform

        /// <summary>
        /// Find the transformation to be applied to the after-instance.
        /// after * F = before
        /// </summary>
        public static Transform findTransformTo(this Transform before, Transform after)
        {
            // The result is after composed with the inverse of before, so applying it to
            // before.OfPoint(p) yields after.OfPoint(p).
            Transform a = before.Inverse;
            return after.Multiply(a);
        }

        /// <summary>
        /// Transform a curve by a transform.
        /// </summary>
        public static Curve TransformCurve(this Curve curve, Transform trf)
        {
            if (trf.IsConformal)
            {
                return curve.CreateTransformed(trf);
            }
            else
            {
                // non-conformal transformation is not supported by the curve.CreateTransformed API (scaling included)
                Line ln = curve as Line;
                // Only bound lines survive a non-conformal transform; any other curve yields null,
                // so callers must check the result.
                if (ln == null || !ln.IsBound) return null;
                var pntStart = trf.OfPoint(ln.GetEndPoint(0));
                var pntEnd = trf.OfPoint(ln.GetEndPoint(1));

                return Line.CreateBound(pntStart, pntEnd);
            }
        }

        #endregion

        #region vector

        /// <summary>
        /// Test if two vectors are orthoganal using an angle epsilon to deal with 
        /// possible numerical error.
        /// </summary>
        public static bool IsOrthogonalTo(this XYZ a, XYZ b)
        {
            double dot = a.DotProduct(b);
            double dot0 = a.DotProduct(a);
            double dot1 = b.DotProduct(b);

            // Compares squared values to avoid square roots: |cos| must be below ANGLE_EPS (about
            // 0.01745). If either vector is zero, 0 < 0 fails and the result is false.
            if (dot * dot < dot0 * ANGLE_EPS * dot1 * ANGLE_EPS)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Test if two vectors are angular parallel using an angle epsilon to deal with 
        /// possible numerical error, that's to say, up to two vectors' opposite, p
        /// araleness is also included.
        /// </summary>
        public static bool IsParallelTo(this XYZ a, XYZ b)
        {
            double dot0 = a.DotProduct(a);
            double dot1 = b.DotProduct(b);
            double dot = a.DotProduct(b);

            // Squared lengths are compared, so a vector shorter than DOUBLE_EPS counts as null.
            if (dot0 < DOUBLE_EPS_SQUARE || dot1 < DOUBLE_EPS_SQUARE)
            {
                // null vector
                return false;
            }

            // Dividing by each squared length separately keeps the intermediate value small; this
            // is the squared cosine, so opposite vectors also pass.
            double csa = dot / dot0 * (dot / dot1);
            return csa >= 0.9999969538258021;
        }



        /// <summary>
        /// when two vectors are approximately parallel, they might be in approximately opposite directions.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns> return 0 if the vectors are not approximately parallel or either of them is a null vector,
        /// return 1 if they point approximately in the same direction,
        /// and return -1 if they point approximately in opposite directions.</returns>
        public static int IsParallelApproxTo(this XYZ a, XYZ b)
        {
            double dot0 = a.DotProduct(a);
            double dot1 = b.DotProduct(b);

            if (dot0 < DOUBLE_EPS_SQUARE || dot1 < DOUBLE_EPS_SQUARE)
            {
                // null vector
                return 0;
            }

            double dot = a.DotProduct(b);
            // Same squared-cosine threshold as IsParallelTo, written as a product; the sign of dot
            // then separates same from opposite direction.
            if (dot * dot < 0.9999969538258021 * dot0 * dot1) return 0;

            if (dot > 0) return 1;
            return -1;
        }

        #endregion

        #region double

        /// <summary>
        /// test if two double values are almost equal using relative criterion
        /// </summary>
        /// <param name="aa"></param>
        /// <param name="bb"></param>
        /// <returns></returns>
        public static bool AlmostEqual(this double aa, double bb)
        {
            double epsilon = Math.Abs(aa) + Math.Abs(bb);
            // Both values near zero are equal outright, since a relative test would shrink to
            // nothing.
            if (epsilon < DOUBLE_EPS)
            {
                return true;
            }
            // Tolerance scales with magnitude. Example: 1000 and 1000.000001 give epsilon 2000,
            // allowed difference 2e-6, actual 1e-6, so they are equal.
            return Math.Abs(aa - bb) <= epsilon * DOUBLE_EPS;
        }

        /// <summary>
        /// whether aa is greater than or almost equal to bb
        /// </summary>
        /// <param name="aa"></param>
        /// <param name="bb"></param>
        /// <returns></returns>
        public static bool isGreaterThanOrAlmostEqual(this double aa, double bb)
        {
            return aa > bb || aa.AlmostEqual(bb);
        }

        /// <summary>
        /// Whether aa is strictly greater than bb, but not almost equal to, using relative criterion
        /// </summary>
        /// <param name="aa"></param>
        /// <param name="bb"></param>
        /// <returns></returns>
        public static bool isStrictlyGreatherThan(this double aa, double bb)
        {
            return aa > bb && !aa.AlmostEqual(bb);
        }

        /// <summary>
        /// Whether aa is less than or almost equal to bb.
        /// </summary>
        /// <param name="aa"></param>
        /// <param name="bb"></param>
        /// <returns></returns>
        public static bool isLessOrAlmostEqualThan(this double aa, double bb)
        {
            return aa < bb || aa.AlmostEqual(bb);
        }

        /// <summary>
        /// Whether aa is strictly less than bb, but not almost equal to, using relative criterion
        /// </summary>
        /// <param name="aa"></param>
        /// <param name="bb"></param>
        /// <returns></returns>
        public static bool isStrictlyLessThan(this double aa, double bb)
        {
            return aa < bb && !aa.AlmostEqual(bb);
        }

        #endregion

        #region outline

        public static double getHeightInXY(this Outline outline)
        {
            return outline.MaximumPoint.Y - outline.MinimumPoint.Y;
        }

        public static double getWidthInXY(this Outline outline)
        {
            return outline.MaximumPoint.X - outline.MinimumPoint.X;
        }

        // outline operations (Revit API is missing a transform method of object Outline)
        public static void Transform(this Outline outline, Transform trf)
        {
            // 0) empty transform
            if (trf.IsIdentity) return;

            // 1) compute all 8 points of the outline corresponding to the computation of the bounding box
            // of the our tranformation (trf) applied to our cube from "Outline.MinimumPoint" to "Outline.MaximumPoint".
            XYZ[] pntCubeBound = new XYZ[2];
            pntCubeBound[0] = outline.MinimumPoint;
            pntCubeBound[1] = outline.MaximumPoint;

            XYZ[] cubeBoundTrfBound = new XYZ[2];
            int nCount = 0;
            // The three nested 0/1 indices pick min or max per axis, visiting all 8 corners; the
            // result is the axis-aligned box of the transformed corners, which can be larger than
            // the true transformed box under rotation.
            for (int ii = 0; ii < 2; ++ii)
            {
                for (int jj = 0; jj < 2; ++jj)
                {
                    for (int kk = 0; kk < 2; ++kk)
                    {
                        // 1.1) compute the point
                        XYZ pnt = new XYZ(pntCubeBound[ii][0], pntCubeBound[jj][1], pntCubeBound[kk][2]);
                        pnt = trf.OfPoint(pnt);

                        // 1.2) initialize the transformed bound
                        if (nCount == 0)
                        {
                            cubeBoundTrfBound[0] = pnt;
                            cubeBoundTrfBound[1] = pnt;
                        }
                        else
                        {
                            // 1.3) compute the AABB bottom left corner
                            // update on x,y and z dimension 
                            for (int dim = 0; dim < 3; ++dim)
                            {
                                // XYZ components are only read through the indexer here, so a
                                // fresh XYZ is built to change one coordinate while keeping the
                                // other two.
                                bool dimX = dim == 0, dimY = dim == 1, dimZ = dim == 2;
                                if (cubeBoundTrfBound[0][dim] > pnt[dim])
                                {
                                    cubeBoundTrfBound[0] = new XYZ(dimX ? pnt[dim] : cubeBoundTrfBound[0][0],
                                                                    dimY ? pnt[dim] : cubeBoundTrfBound[0][1], dimZ ? pnt[dim] : cubeBoundTrfBound[0][2]);
                                }

                                // 1.4) compute the AABB top right corner
                                // update on x,y and z dimension 
                                if (cubeBoundTrfBound[1][dim] < pnt[dim])
                                {
                                    cubeBoundTrfBound[1] = new XYZ(dimX ? pnt[dim] : cubeBoundTrfBound[1][0],
                                                                    dimY ? pnt[dim] : cubeBoundTrfBound[1][1], dimZ ? pnt[dim] : cubeBoundTrfBound[1][2]);
                                }
                            }
                        }

                        // 1.5) next point
                        ++nCount;
                    }
                }
            }

            // 2) transform the outline by the bounding box computed previously
            outline.MinimumPoint = cubeBoundTrfBound[0];
            // The outline is changed in place; callers holding it see the new bounds.
            outline.MaximumPoint = cubeBoundTrfBound[1];
        }

        #endregion
        /// <summary>
        /// Find the projection vector of vec on plane
        /// </summary>
        /// <param name="vec"></param>
        /// <param name="planeNorm"></param>
        /// <param name="planeOrigin"></param>
        /// <returns></returns>
        public static XYZ projectVectorOnPlane(this XYZ vec, XYZ planeNorm, XYZ planeOrigin)
        {
            // A vector already orthogonal to the normal lies in the plane within tolerance and is
            // returned as is; a zero vector fails that test and projects to zero.
            if (IsOrthogonalTo(planeNorm, vec))
            {
                return vec;
            }

            Plane plane = Plane.CreateByNormalAndOrigin(planeNorm, planeOrigin);
            XYZ start = new XYZ();
            XYZ end = start + vec;

            UV p0 = new UV();
            UV p1 = new UV();
            double distance = 0;
            plane.Project(start, out p0, out distance);
            plane.Project(end, out p1, out distance);
            XYZ startXYZ = plane.evaluate(p0);
            XYZ endXYZ = plane.evaluate(p1);

            // Both ends are projected and mapped back, so planeOrigin cancels and only the normal
            // matters.
            return endXYZ - startXYZ;
        }

        /// <summary>
        /// Returns the point for UV on the plane
        /// </summary>
        /// <param name="plane"></param>
        /// <param name="uv"></param>
        /// <returns></returns>
        public static XYZ evaluate(this Plane plane, UV uv)
        {
            // Maps plane coordinates back to model space via the plane's own axes; ProjectPoint
            // relies on it to undo Project.
            XYZ pnt = (uv.U) * plane.XVec + (uv.V) * plane.YVec;
            pnt += plane.Origin;

            return pnt;
        }

        /// <summary>
        /// return the angle between 0 and 2π.
        /// </summary>
        /// <param name="vec1"></param>
        /// <param name="vec2"></param>
        /// <param name="norm"></param>
        /// <returns></returns>
        public static double VecAngle(XYZ vec1, XYZ vec2, XYZ norm)
        {
            double angle = vec1.DotProduct(vec2);
            if (norm != null)
            {
                double perpendicular1 = vec1.DotProduct(norm);
                double perpendicular2 = vec2.DotProduct(norm);
                // Subtracting the normal parts projects the dot product onto the plane; this is
                // exact only when norm has unit length.
                angle -= (perpendicular1 * perpendicular2);
            }
            XYZ vecCross = vec1.CrossProduct(vec2);
            // Without norm the cross length is never negative, so the result stays in [0, π] and
            // direction is lost.
            double area = norm != null ? vecCross.DotProduct(norm) : vecCross.GetLength();
            // Atan2 returns (-π, π]; negative values are shifted into [0, 2π). Example: vec1 = X,
            // vec2 = -Y, norm = Z gives Atan2(-1, 0) = -π/2, returned as 3π/2.
            double retAngle = Math.Atan2(area, angle);
            if (retAngle < 0.0)
            {
                retAngle += 2.0 * Math.PI;
            }
            return retAngle;
        }

        /// <summary>
        /// Get the center point of a collection of curves
        /// </summary>
        /// <param name="curves"></param>
        /// <returns></returns>
        public static XYZ CurvesCenter(this System.Collections.Generic.IList<Curve> curves)
        {
            // An empty list yields the origin rather than failing.
            if (curves.Count <= 0)
            {
                return XYZ.Zero;
            }
            // Every curve adds both endpoints, so shared endpoints count twice and arcs are
            // treated by their ends only. Example: one line (0,0,0)-(2,0,0) gives (1,0,0).
            XYZ sum = curves[0].GetEndPoint(0) + curves[0].GetEndPoint(1);
            for (int ii = 1; ii < curves.Count; ++ii)
            {
                sum += curves[ii].GetEndPoint(0);
                sum += curves[ii].GetEndPoint(1);
            }

            return sum / (curves.Count * 2.0);
        }

        /// <summary>
        /// Get outline of a set of curves in sd instance view
        /// </summary>
        /// <param name="curves"></param>
        /// <param name="view"></param>
        /// <returns></returns>
        public static Outline GetCurvesOutline(this System.Collections.Generic.IList<Curve> curves, View view = null)
        {
            System.Collections.Generic.IList<GeometryObject> toListGeObj = new System.Collections.Generic.List<GeometryObject>();
            foreach (Curve cur in curves)
            {
                toListGeObj.Add(cur);
            }
            return GetNodesOutline(toListGeObj, view);
        }

        /// <summary>
        /// Get outline of nodes
        /// </summary>
        /// <param name="nodes"></param>
        /// <param name="view"></param>
        /// <returns></returns>
        public static Outline GetNodesOutline(this System.Collections.Generic.IEnumerable<GeometryObject> nodes, View view)
        {
            Outline myOutlineRes = null;

            foreach (GeometryObject myNodeGeoObj in nodes)
            {
                if (myOutlineRes == null)
                {
                    // The first node's outline seeds the result as returned; later outlines are
                    // merged through their corners only when non-null and non-empty. An empty
                    // sequence returns null.
                    myOutlineRes = ReinforcementUtilities.BendingDetailInternals.ComputeOutlineInView(myNodeGeoObj, view);
                    continue;
                }

                Outline other = ReinforcementUtilities.BendingDetailInternals.ComputeOutlineInView(myNodeGeoObj, view);
                if (other != null && !other.IsEmpty)
                {
                    // AddPoint grows the seed outline, which is the object returned for the first
                    // node.
                    myOutlineRes.AddPoint(other.MinimumPoint);
                    myOutlineRes.AddPoint(other.MaximumPoint);
                }
            }
            return myOutlineRes;
        }

        /// <summary>
        /// create a bound line safely.
        /// </summary>
        /// <param name="pntStart">start point</param>
        /// <param name="pntEnd">end point</param>
        /// <returns></returns>
        public static Line CreateSafeBoundLine(XYZ pntStart, XYZ pntEnd)
        {
            // Lengths at or within tolerance of tooShortCurve give null instead of a line, so
            // callers must check for null.
            if ((pntStart - pntEnd).GetLength().isLessOrAlmostEqualThan(tooShortCurve))
            {
                return null;
            }
            else
            {
                return Line.CreateBound(pntStart, pntEnd);
            }
        }

        /// <summary>
        /// Project a point vertically on flat planar geometry
        /// </summary>
        /// <param name="plane"></param>
        /// <param name="pntToProject"></param>
        /// <returns></returns>
        public static XYZ ProjectPoint(this Plane plane, XYZ pntToProject)
        {
            // project the point on the plane
            UV uvOnPlane;
            double distance;
            plane.Project(pntToProject, out uvOnPlane, out distance);

            // transform back on plane
            return plane.evaluate(uvOnPlane);
        }

        /// <summary>
        /// The component of vec perpendicular to another; a zero vector if another is a null vector.
        /// </summary>
        internal static XYZ vecDecompose(XYZ vec, XYZ another)
        {
            XYZ baseComp = new XYZ();
            double normSq = another.DotProduct(another);
            // The squared norm is compared with DOUBLE_EPS itself, so another shorter than about
            // 3.2e-5 is treated as null.
            if (normSq > DOUBLE_EPS)
            {
                // Example: vec (1,1,0), another (2,0,0): normSq 4, dot 2, base (1,0,0), result
                // (0,1,0).
                baseComp = vec.DotProduct(another) / normSq * another;
            }
            else
            {
                return new XYZ();
            }
            return vec - baseComp;
        }
    }
}
