/*
 * Tests the augmentation server on a realistic detail of an L bar turned 30 degrees: which
 * elements it validates, its references, coordinate system, move constraints and dependencies. It
 * then tests the three offset constraints that the annotation collector builds. Constrain drives
 * those constraint tests. It stores a drag as a transform on the tag, runs the constraint against
 * the document and reads the stored transform back, so a constraint's effect shows only through
 * what it rewrites there. Drags are given and read in world coordinates, converted through the
 * detail's coordinate system on both sides.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;
using Xunit;
using BendingDetails.Utils;
using Collector = BendingDetails.Utils.BendingDetailAnnotationGeometryCollector;

namespace BendingDetails.Tests
{
    public class BendingDetailReferencesTests
    {
        /// <summary>
        /// Unit vector of the turned bar's A segment: (cos 30°, sin 30°) ≈ (0.866, 0.5), matching
        /// the placement set in TurnedBarDetail.
        /// </summary>
        static readonly XYZ BarDirection = new XYZ(Math.Cos(Math.PI / 6), Math.Sin(Math.PI / 6), 0);

        /// <summary>A realistic bending detail, with segment length dimensions, of an L bar turned by 30 degrees in a plan view.</summary>
        static IndependentTag TurnedBarDetail(Model m, View view, ElementId tagTypeId = null)
        {
            Rebar bar = m.Bar();
            // Turns the bar by 30 degrees about Z, the same angle as BarDirection.
            bar.Placement = Transform.CreateRotation(XYZ.BasisZ, Math.PI / 6);
            // Angular, diameter and radial types are set without switching their dimensions on;
            // they still count among the appearance dependencies checked below.
            var type = new RebarBendingDetailType(m.Doc)
            {
                DisplayMode = BendingDetailDisplayMode.Realistic, SegmentLengthDimensionTypeId = m.Linear.Id, SegmentLengthDimensionsEnabled = true,
                SegmentLengthsDisplayOption = BendingDetailSegmentLengthsDisplayOptions.ShowSegmentsLengthsAsDimensions,
                AngularDimensionTypeId = m.Angular.Id, DiameterDimensionTypeId = m.Diameter.Id, RadialDimensionTypeId = m.Radial.Id, TagTypeId = tagTypeId ?? ElementId.InvalidElementId,
            };
            // The tag head is at (10, 0, 0); a null tagTypeId leaves the type without a tag type.
            return new IndependentTag(m.Doc, view, new[] { new Reference(bar, 0) }, new XYZ(10, 0, 0)) { TypeId = type.Id };
        }

        static void AssertAlmostEqual(XYZ expected, XYZ actual) => Assert.True(expected.IsAlmostEqualTo(actual), $"expected {expected}, got {actual}");

        [Fact]
        public void TheServerValidatesGivesReferencesCoordinateSystemMoveConstraintsAndDependencies()
        {
            var m = new Model();
            var view = new ViewPlan(m.Doc) { Scale = 50 };
            var tagType = new ElementType(m.Doc);
            IndependentTag detail = TurnedBarDetail(m, view, tagType.Id);
            Element bar = m.Doc.GetElement(detail.GetTaggedReferences()[0]);
            var server = m.Host.AugmentationServer;

            // Only the bending detail tag validates; the bar itself and an invalid id do not.
            Assert.True(server.ValidateElement(m.Doc, detail.Id));
            Assert.False(server.ValidateElement(m.Doc, bar.Id));
            Assert.False(server.ValidateElement(m.Doc, ElementId.InvalidElementId));

            // the body and the segment label, angular and diameter ranges (1..1001, 1002..2002, 2003..3003); only annotations move
            Assert.Equal(Enumerable.Range(0, 3004), server.GetAllUsableReferences(m.Doc, detail.Id).Select(id => int.Parse(id.Id)).OrderBy(i => i));
            // The body, id 0, is usable but not movable.
            Assert.Equal(Enumerable.Range(1, 3003), server.GetMovableReferences(m.Doc, detail.Id).Select(id => int.Parse(id.Id)).OrderBy(i => i));

            // In the plan view the X axis runs along the bar's A segment and Z along the view
            // direction.
            Transform cs = server.GetCoordinateSystem(m.Doc, detail.Id);
            AssertAlmostEqual(BarDirection, cs.BasisX);
            AssertAlmostEqual(view.ViewDirection, cs.BasisZ);
            var section = new ViewSection(m.Doc) { Scale = 50, RightDirection = XYZ.BasisX, UpDirection = XYZ.BasisZ, ViewDirection = -XYZ.BasisY };
            cs = server.GetCoordinateSystem(m.Doc, TurnedBarDetail(m, section).Id);
            // In a section looking along -Y, Z is parallel to the view direction in either sense,
            // and X lies in the view plane.
            Assert.Equal(1, Math.Abs(cs.BasisZ.DotProduct(section.ViewDirection)), 9);
            Assert.Equal(0, cs.BasisX.DotProduct(section.ViewDirection), 9);

            // dragging the dimension of segment A moves it across the segment, away from the bar
            ExternallyTaggedNonBReps geometry = server.AugmentGeometry(m.Doc, view.Id, detail.Id);
            // Segment A's dimension is found by its text, 1500, the default A length of Model.Bar.
            ExternalGeometryId dimensionA = geometry.GetExternalGeometryIds().Single(id => geometry.GetGeometry(id).OfType<DimensionNode>().Any(d => d.Text.Content == "1500"));
            var settings = new MoveConstraintSettings();
            server.GetMoveConstraints(m.Doc, view.Id, detail.Id, dimensionA, settings);
            // The move direction is BarDirection turned by -90 degrees, (0.5, -0.866, 0), across
            // segment A.
            AssertAlmostEqual(new XYZ(BarDirection.Y, -BarDirection.X, 0), settings.LineDirection);
            Assert.Equal(LineConstraintOptions.MOVE_ALONG_GIVEN_DIR, settings.LineConstraintOption);

            var type = (RebarBendingDetailType)m.Doc.GetElement(detail.GetTypeId());
            // Assert.Equal compares in order: the bending detail type, then the linear, angular,
            // diameter and radial dimension types, then the tag type.
            Assert.Equal(new[] { type.Id, m.Linear.Id, m.Angular.Id, m.Diameter.Id, m.Radial.Id, tagType.Id }, server.GetExtraAppearanceDependencies(m.Doc, detail.Id));

            // the spec types of the tagged bars' shapes, each once; an untagged shape's do not count
            var radius = new ParameterElement(m.Doc, "R", SpecTypeId.Length);
            var arcShape = new RebarShape(m.Doc, new RebarShapeDefinitionByArc(RebarShapeDefinitionByArcType.Arc) { Constraints = { new RebarShapeConstraintRadius(radius.Id) } });
            m.Shape("untagged", (new UV(1, 0), new ParameterElement(m.Doc, "N", SpecTypeId.Number)));
            // Two L bars share one shape and an arc bar adds its own; the tag head is at the
            // origin.
            var severalBars = new IndependentTag(m.Doc, view, new[] { new Reference(bar, 0), new Reference(m.Bar(), 0), new Reference(m.Bar(shape: arcShape), 0) }, XYZ.Zero) { TypeId = type.Id };
            // The L shape's lengths give ReinforcementLength once for both L bars and the arc's
            // radius gives Length; the untagged shape's Number spec does not appear.
            Assert.Equal(new[] { SpecTypeId.ReinforcementLength, SpecTypeId.Length }, server.GetExtraSpecTypeDependencies(m.Doc, severalBars.Id));

            // the dimension of a 3D bar's end hook follows a drag along its move direction
            Rebar bar3D = m.Bar(1000, 500);
            bar3D.FreeForm = true;
            // The last point rises in Z, so the path does not lie in one plane.
            bar3D.FreeFormPath = new[] { XYZ.Zero, new XYZ(3, 0, 0), new XYZ(3, 1.5, 0), new XYZ(4, 1.5, 1.3) };
            // Puts a hook on the bar's end 1.
            bar3D.HookTypeIds[1] = new RebarHookType(m.Doc, Math.PI / 2, 12).Id;
            // Ties the L shape's first hook length to a new parameter H.
            m.LShape.FormulaParameters[RebarShapeFormula.HookLength1] = new[] { new ParameterElement(m.Doc, "H", SpecTypeId.ReinforcementLength).Id };
            var hookType = new RebarBendingDetailType(m.Doc)
            {
                DisplayMode = BendingDetailDisplayMode.Realistic, SegmentLengthDimensionTypeId = m.Linear.Id, SegmentLengthDimensionsEnabled = true, SegmentLengthDimensionsForHooksEnabled = true,
                SegmentLengthsDisplayOption = BendingDetailSegmentLengthsDisplayOptions.ShowSegmentsLengthsAsDimensions, RepresentaionOf3DShapes = BendingDetailFor3DShapesOptions.Represent3DShape,
            };
            var hooked = new IndependentTag(m.Doc, view, new[] { new Reference(bar3D, 0) }, XYZ.Zero) { TypeId = hookType.Id };
            ExternallyTaggedNonBReps hookGeometry = server.AugmentGeometry(m.Doc, view.Id, hooked.Id);
            // The hook's dimension is found by its text, 192.
            ExternalGeometryId hookDimension = hookGeometry.GetExternalGeometryIds().Single(id => hookGeometry.GetGeometry(id).OfType<DimensionNode>().Any(d => d.Text.Content == "192"));
            XYZ Middle(ExternallyTaggedNonBReps r) => ((DimensionNode)r.GetGeometry(hookDimension).Single()).DimensionLine.Evaluate(0.5, true);
            // Reuses the same settings object; the LineDirection read below comes from this call.
            server.GetMoveConstraints(m.Doc, view.Id, hooked.Id, hookDimension, settings);
            Transform hookedCs = BendingDetailInternals.GetAugmentedGeometryCoordinateSystem(hooked, Host.AugmentationServerId);
            // A drag of 0.5 feet along the move direction, stored in the hooked detail's
            // coordinates.
            BendingDetailInternals.SetAugmentedGeometryTransform(hooked, Host.AugmentationServerId, hookDimension, hookedCs.Inverse * Transform.CreateTranslation(0.5 * settings.LineDirection));
            // The dimension line's middle moves by exactly that 0.5.
            Assert.Equal(0.5, Middle(server.AugmentGeometry(m.Doc, view.Id, hooked.Id)).DistanceTo(Middle(hookGeometry)), 9);
        }

        /// <summary>
        /// BarDirection turned by +90 degrees: (-0.5, 0.866, 0), perpendicular to segment A.
        /// </summary>
        static readonly XYZ Across = new XYZ(-BarDirection.Y, BarDirection.X, 0);

        /// <summary>Stores each drag of the next annotation of the category as Revit keeps it, runs the constraint, and gives back the stored offsets.</summary>
        static XYZ[] Constrain(Func<Collector, OffsetConstraintBase> create, Collector.Categories category, params XYZ[] drags)
        {
            // Each call builds its own model and detail, so the constraint tests share no stored
            // offsets.
            var m = new Model();
            IndependentTag detail = TurnedBarDetail(m, new ViewPlan(m.Doc) { Scale = 50 });
            Collector collector = Collector.CreateCollector(m.Doc, detail.Id);
            OffsetConstraintBase constraint = create(collector);
            // The drags go to the id that the collector reports as current for the category after
            // the constraint is created.
            var id = new ExternalGeometryId(collector.GetCurrentExternalId(category).ToString());
            Transform cs = BendingDetailInternals.GetAugmentedGeometryCoordinateSystem(detail, Host.AugmentationServerId); // offsets are kept in the detail's coordinates
            // Drags are applied one after another to the same id and constraint; each result is
            // the stored offset after that drag, turned back into world coordinates through cs.
            return drags.Select(drag =>
            {
                BendingDetailInternals.SetAugmentedGeometryTransform(detail, Host.AugmentationServerId, id, cs.Inverse * Transform.CreateTranslation(drag));
                constraint.Execute(m.Doc);
                return (cs * BendingDetailInternals.GetAugmentedGeometryTransform(detail, Host.AugmentationServerId, id)).Origin;
            }).ToArray();
        }

        [Fact]
        public void ARayConstraintProjectsAnOffsetOntoItsRayAndStopsItAtTheRaysStart()
        {
            // The ray starts at -0.5 Across and points along Across. The first drag loses its
            // BarDirection part and leaves 0.2 Across; the second, -2 Across, lies before the
            // start, so it stops at -0.5 Across.
            XYZ[] offsets = Constrain(c => c.CreateRayOffsetConstraint(Collector.Categories.SegmentDimension, -0.5 * Across, Across),
                Collector.Categories.SegmentDimension, 0.2 * Across + 0.4 * BarDirection, -2 * Across);
            AssertAlmostEqual(0.2 * Across, offsets[0]);
            AssertAlmostEqual(-0.5 * Across, offsets[1]);
        }

        [Fact]
        public void AnAngleConstraintTurnsAnOffsetAlongItsDirectionAndKeepsItAboveItsMinimum()
        {
            // Direction Across with minimum -0.1. The first drag, 0.3 Across + 0.4 BarDirection,
            // has length √(0.09 + 0.16) = 0.5 and is turned onto Across keeping that length; the
            // second, -0.5 Across, is below -0.1 and is raised to -0.1 Across.
            XYZ[] offsets = Constrain(c => c.CreateAngleOffsetConstraint(Collector.Categories.AngularDimension, Across, -0.1),
                Collector.Categories.AngularDimension, 0.3 * Across + 0.4 * BarDirection, -0.5 * Across);
            AssertAlmostEqual(0.5 * Across, offsets[0]);
            AssertAlmostEqual(-0.1 * Across, offsets[1]);
        }

        [Fact]
        public void ARadialConstraintBringsAnOffsetBackOntoItsArcOrToTheNearestEnd()
        {
            // a quarter arc about (10, 0, 0) from (11, 0, 0) to (10, 1, 0); the annotation stands at its start
            Arc path = Arc.Create(new XYZ(10, 0, 0), 1, 0, Math.PI / 2, XYZ.BasisX, XYZ.BasisY);
            // The first drag puts the annotation at (10.5, 0.5, 0), 45 degrees from the centre, so
            // it returns to the arc at (10 + √0.5, √0.5, 0), an offset of (√0.5 - 1, √0.5, 0). The
            // second puts it at (8, -0.5, 0), 2.5 from the end (10, 1, 0) but about 3.04 from the
            // start, so it goes to that end: offset (-1, 1, 0).
            XYZ[] offsets = Constrain(c => c.CreateRadialOffsetConstraint(Collector.Categories.DiameterDimension, path, new XYZ(11, 0, 0)),
                Collector.Categories.DiameterDimension, new XYZ(-0.5, 0.5, 0), new XYZ(-3, -0.5, 0));
            AssertAlmostEqual(new XYZ(Math.Sqrt(0.5) - 1, Math.Sqrt(0.5), 0), offsets[0]);
            AssertAlmostEqual(new XYZ(-1, 1, 0), offsets[1]);
        }
    }
}
