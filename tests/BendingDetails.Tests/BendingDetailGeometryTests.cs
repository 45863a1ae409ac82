/*
 * Exercises the bending detail drawing through the add-in's geometry augmentation server, with a
 * tag in a plan view at 1:50. Each test builds a Model and attaches a RebarBendingDetailType to an
 * IndependentTag. It then redraws through a local Draw function after each change to the tag, its
 * type or its stored drag transforms, so every redraw sees the latest state. The schematic test
 * covers fitting, rotation, placement beside a tag box and the multiple-values text. The realistic
 * test covers segment lengths, centring, annotation id ranges and how stored drags move
 * annotations. Ends and Near compare curve end points in order, within XYZ.IsAlmostEqualTo
 * tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;
using Xunit;

namespace BendingDetails.Tests
{
    public class BendingDetailGeometryTests
    {
        /// <summary>
        /// Geometry id 0 holds the drawn bar itself; annotations get other ids, which is why the
        /// realistic test filters this one out before counting them.
        /// </summary>
        static readonly ExternalGeometryId Body = new ExternalGeometryId("0");

        /// <summary>
        /// Flattens curves into start, end, start, end in drawing order; the cast throws if a
        /// non-curve such as a TextNode is in the list, so it is only fed bar bodies.
        /// </summary>
        static IEnumerable<XYZ> Ends(IEnumerable<GeometryObject> curves) => curves.Cast<Curve>().SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) });

        static void Near(XYZ expected, XYZ actual) => Assert.True(expected.IsAlmostEqualTo(actual), $"expected {expected}, got {actual}");

        /// <summary>
        /// Counts must match first, then points are paired by position, so both sequences must come
        /// in the same order.
        /// </summary>
        static void Near(IEnumerable<XYZ> expected, IEnumerable<XYZ> actual)
        {
            Assert.Equal(expected.Count(), actual.Count());
            foreach (var (e, a) in expected.Zip(actual, (e, a) => (e, a))) Near(e, a);
        }

        [Fact]
        public void SchematicDetailFitsTheBarInItsBoxAtTheTagHeadTurnsWithTheTagAndSaysVariesForUnlikeBars()
        {
            var m = new Model();
            var view = new ViewPlan(m.Doc) { Scale = 50 };
            var type = new RebarBendingDetailType(m.Doc) { SegmentLengthDimensionTypeId = m.Linear.Id, SegmentLengthDimensionsEnabled = true };
            var head = new XYZ(10, 3, 0);
            // The tag sits at head and points at one L bar with A = 1500 mm and B = 600 mm.
            var tag = new IndependentTag(m.Doc, view, new[] { new Reference(m.Bar(1500, 600), 0) }, head) { TypeId = type.Id };
            // Redraws from scratch on each call, so it reflects whatever the tag and type hold at
            // that moment.
            IList<GeometryObject> Draw() => m.Host.AugmentationServer.AugmentGeometry(m.Doc, view.Id, tag.Id).GetGeometry(Body);

            // The L bar (A along the view's right, B up) within the 40 x 20 mm box (at 1:50) around the tag head.
            IList<GeometryObject> bar = Draw();
            Assert.Equal(new[] { typeof(Line), typeof(Arc), typeof(Line) }, bar.Select(g => g.GetType()));
            Assert.True(((Line)bar[0]).Direction.IsAlmostEqualTo(XYZ.BasisX) && ((Line)bar[2]).Direction.IsAlmostEqualTo(XYZ.BasisY));
            // The 40 x 20 mm paper box at 1:50 is 2000 x 1000 mm in the model, so every end must
            // lie within half of that of the head, 1000 mm across and 500 mm up, and flat at Z =
            // 0.
            Assert.All(Ends(bar), p => Assert.True(Math.Abs(p.X - head.X) <= Model.Mm(1000) && Math.Abs(p.Y - head.Y) <= Model.Mm(500) && p.Z == 0, $"{p}"));

            // Turning the tag by 90 degrees must give the first drawing turned by 90 degrees about
            // the head, end for end in the same order.
            tag.RotationAngle = Math.PI / 2;
            var turn = Transform.CreateRotationAtPoint(XYZ.BasisZ, Math.PI / 2, head);
            Near(Ends(bar).Select(turn.OfPoint), Ends(Draw()));
            // Back to unrotated so the side checks below compare against axis-aligned sides.
            tag.RotationAngle = 0;

            // With a tag type, the drawing moves beside the tag's box, on the side of the tag's position option.
            type.TagTypeId = m.Linear.Id;
            foreach (var (position, side) in new[] { (BendingDetailPositionOptions.Top, XYZ.BasisY), (BendingDetailPositionOptions.Bottom, -XYZ.BasisY),
                (BendingDetailPositionOptions.Left, -XYZ.BasisX), (BendingDetailPositionOptions.Right, XYZ.BasisX) })
            {
                tag.BendingDetailPositionOption = position;
                // The box edge on that side is the farthest tag box middle point along the side
                // direction; for Left the side is -X, so the edge is the smallest X and every
                // drawn end must have a smaller X.
                double boxEdge = tag.GetTagBoxMiddlePoints(view).Max(p => p.DotProduct(side));
                Assert.All(Ends(Draw()), p => Assert.True(p.DotProduct(side) > boxEdge, $"{position}: {p}"));
            }

            // Without a tag type and with a second, one-segment bar of other lengths, the bars no
            // longer agree, so the drawing shrinks to one text node at the head.
            type.TagTypeId = ElementId.InvalidElementId;
            tag.AddReferences(new[] { new Reference(m.Bar(800, 0, m.Shape("I", (new UV(1, 0), m.A))), 0) });
            var varies = Assert.IsType<TextNode>(Assert.Single(Draw()));
            // The text is the document's multiple values indication, read from its settings rather
            // than a fixed string.
            Assert.Equal(MultipleValuesIndicationSettings.GetMultipleValuesIndicationSettings(m.Doc).Value, varies.Content);
            Near(head, varies.Position);
        }

        [Theory]
        [InlineData(BendingDetailBendDiameterDimensionType.Diameter, "Diameter")]
        [InlineData(BendingDetailBendDiameterDimensionType.Radial, "Radial")]
        public void RealisticDetailBringsTheBarToTheTagHeadWithItsAnnotationsAndTheirDragOffsets(BendingDetailBendDiameterDimensionType diameterType, string drawn)
        {
            var m = new Model();
            var view = new ViewPlan(m.Doc) { Scale = 50, DetailLevel = ViewDetailLevel.Coarse };
            var c = new ParameterElement(m.Doc, "C", SpecTypeId.ReinforcementLength);
            // A up, B across, C down at 45 degrees; the bar stands in a vertical plane away from the view's plane.
            var shape = m.Shape("Z", (new UV(0, 1), m.A), (new UV(1, 0), m.B), (new UV(1, -1), c));
            // The shape lies in its own XY plane; turning it 90 degrees about X stands it upright
            // and the translation lifts it off the view plane, so the drawing must flatten and
            // move it.
            var bar = new Rebar(m.Doc, m.BarType, shape, Transform.CreateTranslation(new XYZ(1, 2, 3)) * Transform.CreateRotation(XYZ.BasisX, Math.PI / 2));
            bar.SetParameterValue(m.A.Id, Model.Mm(1000));
            bar.SetParameterValue(m.B.Id, Model.Mm(600));
            bar.SetParameterValue(c.Id, Model.Mm(800));
            var type = new RebarBendingDetailType(m.Doc)
            {
                DisplayMode = BendingDetailDisplayMode.Realistic, SegmentLengthDimensionTypeId = m.Linear.Id, SegmentLengthDimensionsEnabled = true,
                AngularDimensionTypeId = m.Angular.Id, AngularDimensionsEnabled = true,
                RadialDimensionTypeId = m.Radial.Id, DiameterDimensionTypeId = m.Diameter.Id, BendDiameterDimensionType = diameterType,
                BendDiameterDimensionsEnabled = true, BendDiameterDimensionsForSegmentsEnabled = true,
            };
            var head = new XYZ(10, 3, 0);
            var tag = new IndependentTag(m.Doc, view, new[] { new Reference(bar, 0) }, head) { TypeId = type.Id };
            ExternallyTaggedNonBReps Draw() => m.Host.AugmentationServer.AugmentGeometry(m.Doc, view.Id, tag.Id);
            // This first drawing is kept as the reference that the later dragged drawings are
            // compared with.
            ExternallyTaggedNonBReps result = Draw();

            // The body (coarse: the centerlines) keeps the segment lengths between the corners, in the view's plane around the tag head.
            var lines = result.GetGeometry(Body).OfType<Line>().ToList();
            // Extends each pair of neighbouring centerlines and intersects them, giving the sharp
            // corners the bends round off; with the first start and last end added, three segments
            // give four points.
            var corners = lines.Zip(lines.Skip(1), (l1, l2) =>
            {
                Line.CreateUnbound(l1.Origin, l1.Direction).Intersect(Line.CreateUnbound(l2.Origin, l2.Direction), out IntersectionResultArray r);
                return r[0].XYZPoint;
            }).Prepend(lines[0].GetEndPoint(0)).Append(lines.Last().GetEndPoint(1)).ToList();
            // Distances are in feet, so times 304.8 gives mm, rounded to 3 places: A 1000, B 600
            // and C 800, the last even though C runs at 45 degrees.
            Assert.Equal(new[] { 1000.0, 600, 800 }, corners.Zip(corners.Skip(1), (p, q) => Math.Round(p.DistanceTo(q) * 304.8, 3)));
            Assert.All(Ends(result.GetGeometry(Body)), p => Assert.Equal(0, p.Z, 9));
            // The box around the corners must be centred on the tag head.
            var box = new Outline(corners[0], corners[0]);
            corners.ForEach(box.AddPoint);
            Near(head, (box.MinimumPoint + box.MaximumPoint) / 2);

            // Each annotation has its own id in its category's range: segment labels, angular dimensions, bend diameter dimensions.
            var ids = result.GetExternalGeometryIds().Where(id => id.Id != Body.Id).ToList();
            // Each annotation id carries exactly one node.
            Assert.All(ids, id => Assert.Single(result.GetGeometry(id)));
            // Takes ids that parse as integers in [first, first + 214); for first = 2355 that is
            // 2355 through 2568, kept in the order the server lists them.
            List<DimensionNode> Within(ExternallyTaggedNonBReps r, int first) => r.GetExternalGeometryIds().Where(id => int.TryParse(id.Id, out int i) && i >= first && i < first + 214)
                .SelectMany(r.GetGeometry).Cast<DimensionNode>().ToList();
            Assert.Equal(new[] { "1000", "600", "800" }, Within(result, 1).Select(d => d.Text.Content));
            // The square angle between A and B, then the 45 degree angle between B and C.
            Assert.Equal(new[] { "90°", "45°" }, Within(result, 2355).Select(d => d.Text.Content));
            // Both bend diameter dimensions use the kind chosen by the test's data.
            Assert.Equal(new[] { drawn, drawn }, Within(result, 2783).Select(d => d.Kind.ToString()));
            // 3 segment labels, 2 angular and 2 bend diameter dimensions.
            Assert.Equal(7, ids.Count);

            // A drag stored for the label of B moves that label by the drag, and nothing else.
            XYZ TextAt(ExternallyTaggedNonBReps r, ExternalGeometryId id) => ((DimensionNode)r.GetGeometry(id).Single()).Text.Position;
            var labelOfB = ids.Single(id => ((DimensionNode)result.GetGeometry(id)[0]).Text.Content == "600");
            var drag = new XYZ(0.3, 1, 0);
            // Stored drag transforms are in the detail's coordinate system, so a world translation
            // is brought into it through cs.Inverse before it is stored.
            Transform cs = BendingDetailInternals.GetAugmentedGeometryCoordinateSystem(tag, Host.AugmentationServerId);
            BendingDetailInternals.SetAugmentedGeometryTransform(tag, Host.AugmentationServerId, labelOfB, cs.Inverse * Transform.CreateTranslation(drag));
            ExternallyTaggedNonBReps dragged = Draw();
            // Every text stays where it was except the label of B, which moves by exactly drag.
            Near(ids.Select(id => TextAt(result, id) + (id.Id == labelOfB.Id ? drag : XYZ.Zero)), ids.Select(id => TextAt(dragged, id)));
            // The bar body is unchanged by a label drag.
            Near(Ends(result.GetGeometry(Body)), Ends(dragged.GetGeometry(Body)));

            // A dragged bend diameter dimension turns about the bend's centre, and its text turns with its line.
            var bendDimension = ids.First(id => int.Parse(id.Id) >= 2783);
            // Gives the text's offset from the middle of the dimension line in the line's own
            // frame, along the line and across it; if the line turns and the text turns with it,
            // this pair stays the same.
            XYZ TextFromLine(ExternallyTaggedNonBReps r)
            {
                var dimension = (DimensionNode)r.GetGeometry(bendDimension).Single();
                var line = (Line)dimension.DimensionLine;
                XYZ v = dimension.Text.Position - line.Evaluate(0.5, true);
                return new XYZ(v.DotProduct(line.Direction), v.CrossProduct(line.Direction).Z, 0);
            }
            // Drags the first bend dimension 10 mm right and 10 mm up, in world terms.
            BendingDetailInternals.SetAugmentedGeometryTransform(tag, Host.AugmentationServerId, bendDimension, cs.Inverse * Transform.CreateTranslation(new XYZ(Model.Mm(10), Model.Mm(10), 0)));
            ExternallyTaggedNonBReps turned = Draw();
            // The line's end has moved, so the dimension really turned.
            Assert.False(((DimensionNode)turned.GetGeometry(bendDimension).Single()).DimensionLine.GetEndPoint(1).IsAlmostEqualTo(((DimensionNode)result.GetGeometry(bendDimension).Single()).DimensionLine.GetEndPoint(1)));
            Near(TextFromLine(result), TextFromLine(turned));
        }
    }
}
