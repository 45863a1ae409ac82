/*
 * Marks debug positions in a Revit document by drawing model lines: either a segment between two
 * points or a small cross at one point. Each line is placed on a sketch plane from
 * NewSketchPlanePassLine, which is built through the line's start point. As with any Revit element
 * creation, callers need an open transaction.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Creation;
namespace BendingDetails
{
    public class Debug
    {
        private static SketchPlane NewSketchPlanePassLine(Document document, Line line)
        {
            var start = line.GetEndPoint(0);
            var end = line.GetEndPoint(1);
            XYZ normal = null;
            // Picks the plane normal from the end coordinates. Equal X ends put the line in an x =
            // constant plane, and equal Y ends put it in a y = constant plane. Any other line gets
            // a horizontal plane through its start point.
            if (start.X == end.X) normal = XYZ.BasisX;
            else if (start.Y == end.Y) normal = XYZ.BasisY;
            else normal = XYZ.BasisZ;
            Plane geomPlane = Plane.CreateByNormalAndOrigin(normal, start);
            return SketchPlane.Create(document, geomPlane);
        }

        public static void CreateModelLine(Document document,XYZ p, XYZ q)
        {
            // Coincident points are rejected before Line.CreateBound, which cannot build a
            // zero-length line.
            if (p.IsAlmostEqualTo(q))
            {
                throw new System.ArgumentException("Expected two different points.");
            }

            var line = Line.CreateBound(p, q);

            if (null == line)
            {
                throw new System.Exception("Geometry line creation failed.");
            }
            ItemFactoryBase creator = document.Create;
            creator.NewModelCurve(line, NewSketchPlanePassLine(document, line));
        }

        public static void CreateModelPoint(Document document, XYZ p)
        {
            // The cross is two lines, each two internal units (feet) long and centred on p, one
            // along X and one along Y. For the X line both ends share Y, so the helper gives it a
            // y = constant plane.
            Line vLine = Line.CreateBound(p - XYZ.BasisX, p + XYZ.BasisX);
            Line hLine = Line.CreateBound(p - XYZ.BasisY, p + XYZ.BasisY);
            if (null == vLine || null == hLine)
            {
                throw new System.Exception("Geometry line creation failed.");
            }

            ItemFactoryBase creator = document.Create;
            ModelLine vModelLine = creator.NewModelCurve(vLine, NewSketchPlanePassLine(document, vLine)) as ModelLine;
            ModelLine hModelLine = creator.NewModelCurve(hLine, NewSketchPlanePassLine(document, hLine)) as ModelLine;
            if (vModelLine == null || hModelLine == null)
            {
                throw new System.Exception("Unable to create model lines");
            }
        }

    }
}
