/*
 * These tests check the graphics the custom field server draws for a schedule cell of 60 by 20 mm,
 * looking at the curves of the bar body, the texts inside graphics groups, and the overall extent.
 * A helper stores property changes through the server before each drawing. The tests cover curve
 * order and continuity, hooks and cranks, the standard, unfolded and offset segment
 * representations, fitting every drawing kind into the cell, the content of dimension texts, and
 * rows of several bars that differ in values or in kind.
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
    public class ScheduleGraphicsTests
    {
        /// <summary>
        /// Cell size in millimetres; every size assertion below is a fraction of these values.
        /// </summary>
        const double CellWidth = 60, CellHeight = 20; // mm

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own model and field.
        /// The helpers below share this per-test state.
        /// </summary>
        readonly Model m = new Model();
        readonly ScheduleField field;

        public ScheduleGraphicsTests()
        {
            // Uses the name the server reports rather than a literal, so the field matches
            // whatever the server declares.
            field = new ViewSchedule(m.Doc).AddField(m.Host.FieldServer.GetCustomFieldInformation().FieldName, Host.FieldServerId);
            m.Host.FieldServer.InitializeCustomFieldData(field);
        }

        /// <summary>
        /// Reads, changes and writes back the stored properties, so the next Draw uses the change.
        /// </summary>
        void Props(Action<BendingDetailCustomFieldProperties> change)
        {
            var props = (BendingDetailCustomFieldProperties)m.Host.FieldServer.GetCustomFieldProperties(field);
            change(props);
            m.Host.FieldServer.SetCustomFieldProperties(props, field);
        }

        /// <summary>
        /// Draws one row holding all the given bars at the cell size and returns that row's
        /// graphics.
        /// </summary>
        CustomFieldGraphics Draw(params Element[] bars) => m.Host.FieldServer.GetCustomFieldGraphics(new[]
        {
            new CustomFieldOneRowData(bars.Select(b => new ScheduleItem(b.Id)).ToList(), Model.Mm(CellWidth), Model.Mm(CellHeight)),
        }, field)[0];

        /// <summary>
        /// Body keeps only the bare curves. Texts collects the text contents found inside graphics
        /// groups, in drawing order.
        /// </summary>
        static List<Curve> Body(CustomFieldGraphics g) => g.GetComputedGraphics().OfType<Curve>().ToList();
        static List<string> Texts(CustomFieldGraphics g) => g.GetComputedGraphics().OfType<GraphicsGroup>().SelectMany(d => d.GetTexts()).Select(t => t.Content).ToList();

        /// <summary>The width and height (mm) of everything drawn, texts included.</summary>
        static (double, double) Size(CustomFieldGraphics g)
        {
            // Outlines are computed with a null view, and objects without an outline are dropped.
            // The min and max corners of the rest give the extent. Multiplying by 304.8 converts
            // feet to millimetres, so a 0.1 ft extent reads as 30.48 mm.
            var points = g.GetComputedGraphics().Select(o => BendingDetailInternals.ComputeOutlineInView(o, null)).Where(o => o != null)
                .SelectMany(o => new[] { o.MinimumPoint, o.MaximumPoint }).ToList();
            return ((points.Max(p => p.X) - points.Min(p => p.X)) * 304.8, (points.Max(p => p.Y) - points.Min(p => p.Y)) * 304.8);
        }

        static void AssertChain(IList<Curve> curves)
        {
            // Each curve must start where the previous one ends. Starting at index 1 lets an empty
            // list or a single curve pass trivially.
            for (int i = 1; i < curves.Count; i++)
                Assert.True(curves[i - 1].GetEndPoint(1).IsAlmostEqualTo(curves[i].GetEndPoint(0)), $"curve {i} does not start where curve {i - 1} ends");
        }

        [Fact]
        public void ARowOfOneBarIsDrawnInItsCellWithItsSegmentValues()
        {
            CustomFieldGraphics graphics = Draw(m.Bar(1500, 600));

            Assert.False(graphics.Varies);
            List<Curve> body = Body(graphics);
            // The L bar draws as segment A, the bend arc, then segment B.
            Assert.Collection(body, c => Assert.IsType<Line>(c), c => Assert.IsType<Arc>(c), c => Assert.IsType<Line>(c));
            AssertChain(body);
            // 1500 is 2.5 times 600, so the drawing is expected to keep at least a 2 to 1 ratio:
            // 1500 > 2 × 600 = 1200.
            Assert.True(body[0].Length > 2 * body[2].Length, "the 1500 segment is drawn longer than the 600 one");
            Assert.Equal(new[] { "1500", "600" }, Texts(graphics));
            var (width, height) = Size(graphics);
            // The drawing must fill at least half of the cell: 30 to 60 mm wide and 10 to 20 mm
            // tall.
            Assert.InRange(width, CellWidth / 2, CellWidth);
            Assert.InRange(height, CellHeight / 2, CellHeight);
        }

        [Fact]
        public void HooksAndCranksAddTheirCurvesOnce()
        {
            Rebar hooked = m.Bar();
            // A 90° hook on end 1 adds a bend arc and a hook line to the three body curves, giving
            // 5. The hook's arc lands at index 3.
            hooked.HookTypeIds[1] = new RebarHookType(m.Doc, Math.PI / 2, 12).Id;
            List<Curve> body = Body(Draw(hooked));
            Assert.Equal(5, body.Count);
            Assert.IsType<Arc>(body[3]);
            AssertChain(body);

            // A single straight segment with a crank at its start. The bar is 2000 long and its B
            // value is 0.
            RebarShape straight = m.Shape("I", (new UV(1, 0), m.A));
            straight.HasCrankAtStart = true;
            Rebar cranked = m.Bar(2000, 0, straight);
            cranked.CrankTypeIds[0] = new RebarCrankType(m.Doc, Model.Mm(300), Model.Mm(50), Math.PI / 4).Id;
            body = Body(Draw(cranked));
            // The crank turns the one line into line, arc, line, arc, line.
            Assert.Equal(new[] { typeof(Line), typeof(Arc), typeof(Line), typeof(Arc), typeof(Line) }, body.Select(c => c.GetType()));
            AssertChain(body);
        }

        /// <summary>A stirrup-like bar (400 x 300) whose last segment (E) runs back along its first one.</summary>
        Rebar Stirrup(double e)
        {
            // C and D repeat A and B (400 and 300), so the fourth segment ends back at the start
            // point and E, heading +x, lies on top of A.
            var c = new ParameterElement(m.Doc, "C", SpecTypeId.ReinforcementLength);
            var d = new ParameterElement(m.Doc, "D", SpecTypeId.ReinforcementLength);
            var last = new ParameterElement(m.Doc, "E", SpecTypeId.ReinforcementLength);
            RebarShape shape = m.Shape("Stirrup", (new UV(1, 0), m.A), (new UV(0, 1), m.B), (new UV(-1, 0), c), (new UV(0, -1), d), (new UV(1, 0), last));
            Rebar bar = m.Bar(400, 300, shape);
            bar.SetParameterValue(c.Id, Model.Mm(400));
            bar.SetParameterValue(d.Id, Model.Mm(300));
            bar.SetParameterValue(last.Id, Model.Mm(e));
            return bar;
        }

        [Theory]
        [InlineData(BendingDetailSegmentsRepresentation.Standard)]
        [InlineData(BendingDetailSegmentsRepresentation.Unfolded)]
        [InlineData(BendingDetailSegmentsRepresentation.Offset)]
        public void UnfoldAndOffsetSeparateTheSegmentsThatOverlap(BendingDetailSegmentsRepresentation representation)
        {
            Props(p => p.SegmentsRepresentation = representation);
            List<Curve> body = Body(Draw(Stirrup(30)));

            // Five segments and four bend arcs give nine curves.
            Assert.Equal(9, body.Count);
            AssertChain(body);
            var first = (Line)body[0];
            var last = (Line)body[8];
            // Parallel means the cross product of the first and last directions is zero. apart is
            // the distance from E's midpoint (normalized parameter 0.5) to the unbounded line
            // through A.
            bool parallel = first.Direction.CrossProduct(last.Direction).IsZeroLength();
            double apart = Line.CreateUnbound(first.Origin, first.Direction).Project(last.Evaluate(0.5, true)).Distance;
            // Only the unfolded representation turns E out of line with A. The offset
            // representation keeps E parallel but moves it away, and only the standard one leaves
            // it on top of A.
            Assert.Equal(representation != BendingDetailSegmentsRepresentation.Unfolded, parallel);
            Assert.Equal(representation == BendingDetailSegmentsRepresentation.Standard, apart < 1e-6);

            // a last segment (E) that runs back over the whole first one (A) is moved off it by the offset representation
            var c = new ParameterElement(m.Doc, "C", SpecTypeId.ReinforcementLength);
            var e = new ParameterElement(m.Doc, "E", SpecTypeId.ReinforcementLength);
            // A runs +x for 100, B and C go up and back down diagonally (300 each) to the level of
            // A, and E runs −x for 900.
            Rebar back = m.Bar(100, 300, m.Shape("Back", (new UV(1, 0), m.A), (new UV(1, 1), m.B), (new UV(1, -1), c), (new UV(-1, 0), e)));
            back.SetParameterValue(c.Id, Model.Mm(300));
            back.SetParameterValue(e.Id, Model.Mm(900));
            body = Body(Draw(back));
            first = (Line)body[0];
            apart = Line.CreateUnbound(first.Origin, first.Direction).Project(body.Last().Evaluate(0.5, true)).Distance;
            // Unfolded is skipped here, because the assertion only compares the standard and
            // offset results.
            if (representation != BendingDetailSegmentsRepresentation.Unfolded)
                Assert.Equal(representation == BendingDetailSegmentsRepresentation.Offset, apart > 1e-6);
        }

        [Theory]
        [InlineData("lines")]
        [InlineData("hooks")]
        [InlineData("offset")]
        [InlineData("spiral")]
        [InlineData("isometric")]
        public void EveryDrawingFitsItsCell(string kind)
        {
            Element bar = m.Bar();
            switch (kind)
            {
                case "lines":
                    Props(p =>
                    {
                        p.SegmentLengthsDisplayOption = BendingDetailSegmentLengthsDisplayOptions.ShowSegmentsLengthsAsDimensions;
                        p.AngularDimensionsEnabled = true;
                        p.AngularDimensionsDisplayOption = BendingDetailAngularDimensionsDisplayOptions.ShowAll;
                    });
                    break;
                case "hooks":
                    ((Rebar)bar).HookTypeIds[0] = new RebarHookType(m.Doc, Math.PI, 4).Id;
                    ((Rebar)bar).HookTypeIds[1] = new RebarHookType(m.Doc, 3 * Math.PI / 4, 6).Id;
                    Props(p => p.BendDiameterDimensionsEnabled = p.BendDiameterDimensionsForHooksEnabled = p.AngularDimensionsEnabled = true);
                    break;
                case "offset":
                    bar = Stirrup(100);
                    Props(p => p.SegmentsRepresentation = BendingDetailSegmentsRepresentation.Offset);
                    break;
                case "spiral":
                    // Builds a spiral shape whose formula parameters are bound to its diameter,
                    // pitch and height. The bar is given 400 mm diameter, 100 mm pitch and 1000 mm
                    // height.
                    var definition = new RebarShapeDefinitionByArc(RebarShapeDefinitionByArcType.Spiral);
                    var diameter = new ParameterElement(m.Doc, "D", SpecTypeId.ReinforcementLength);
                    var pitch = new ParameterElement(m.Doc, "P", SpecTypeId.ReinforcementLength);
                    var height = new ParameterElement(m.Doc, "H", SpecTypeId.ReinforcementLength);
                    definition.Constraints.Add(new RebarShapeConstraintDiameter(diameter.Id));
                    var spiral = new RebarShape(m.Doc, definition) { Name = "Spiral" };
                    spiral.FormulaParameters[RebarShapeFormula.SpiralDiameter] = new List<ElementId> { diameter.Id };
                    spiral.FormulaParameters[RebarShapeFormula.SpiralPitch] = new List<ElementId> { pitch.Id };
                    spiral.FormulaParameters[RebarShapeFormula.SpiralHeight] = new List<ElementId> { height.Id };
                    var spiralBar = new Rebar(m.Doc, m.BarType, spiral, Transform.Identity);
                    spiralBar.SetParameterValue(diameter.Id, Model.Mm(400));
                    spiralBar.SetParameterValue(pitch.Id, Model.Mm(100));
                    spiralBar.SetParameterValue(height.Id, Model.Mm(1000));
                    bar = spiralBar;
                    break;
                case "isometric":
                    bar = m.Bar(1000, 500);
                    ((Rebar)bar).FreeForm = true;
                    ((Rebar)bar).FreeFormPath = new List<XYZ> { XYZ.Zero, new XYZ(Model.Mm(1000), 0, 0), new XYZ(Model.Mm(1000), Model.Mm(500), 0), new XYZ(Model.Mm(1000), Model.Mm(500), Model.Mm(400)) };
                    Props(p => p.RepresentaionOf3DShapes = BendingDetailFor3DShapesOptions.AsIsometricView);
                    break;
            }

            CustomFieldGraphics graphics = Draw(bar);

            Assert.NotEmpty(Body(graphics));
            Assert.NotEmpty(Texts(graphics));
            var (width, tall) = Size(graphics);
            Assert.InRange(width, CellWidth / 4, CellWidth);
            Assert.InRange(tall, CellHeight / 4, CellHeight);
        }

        [Theory]
        [InlineData("centimetres", "150", "60")]
        [InlineData("names", "A", "B")]
        [InlineData("inside", "1500", "600", "135°")]
        [InlineData("outside", "1500", "600", "45°")]
        [InlineData("diameter", "1500", "600", "⌀ 24")]
        [InlineData("radius", "1500", "600", "R 30")]
        public void DimensionTextsShowTheBarsValuesAsThePropertiesChoose(string option, params string[] texts)
        {
            RebarShape v = m.Shape("V", (new UV(1, 0), m.A), (new UV(1, 1), m.B));
            Props(p =>
            {
                p.ParametersDisplayOption = option == "names" ? BendingDetailDisplayParametersOptions.ByRebarShape : BendingDetailDisplayParametersOptions.ByRebarInstance;
                p.AngularDimensionsEnabled = option == "inside" || option == "outside" || option == "names";
                p.AngularDimensionsMeasurementOptions = option == "outside" ? BendingDetailAngularDimensionsMeasurementOptions.MeasureOutside : BendingDetailAngularDimensionsMeasurementOptions.MeasureInside;
                p.BendDiameterDimensionsEnabled = p.BendDiameterDimensionsForSegmentsEnabled = option == "diameter" || option == "radius";
                p.BendDiameterDimensionType = option == "radius" ? BendingDetailBendDiameterDimensionType.Radial : BendingDetailBendDiameterDimensionType.Diameter;
            });
            // Only the linear dimension type's units change; every other option resets to default
            // format options.
            m.Linear.SetUnitsFormatOptions(option == "centimetres" ? new FormatOptions(UnitTypeId.Centimeters) : new FormatOptions());
            // small bars: their bend arcs are drawn below the short curve tolerance
            m.BarType.BarModelDiameter = m.BarType.BarNominalDiameter = Model.Mm(option == "diameter" ? 6 : 12);
            // The "diameter" case uses a bend diameter of 24 mm with a 6 mm bar, and every other
            // case uses 60 mm with a 12 mm bar.
            m.BarType.StandardBendDiameter = Model.Mm(option == "diameter" ? 24 : 60);

            Assert.Equal(texts, Texts(Draw(m.Bar(1500, 600, v))));
        }

        [Fact]
        public void ARowOfBarsWithDifferentValuesShowsMinMaxOrVariesAndUnlikeBarsVary()
        {
            // A values of 1500 and 1600 are shown as the min ... max range, while the shared B
            // value of 600 shows once.
            Assert.Equal(new[] { "1500 ... 1600", "600" }, Texts(Draw(m.Bar(1500), m.Bar(1600))));

            // With the indicator option on, the field's custom multiple-values text replaces the
            // range.
            Props(p => p.MultipleValuesIndicatorOption = BendingDetailCustomFieldMultipleValuesIndicatorOptions.ShowMultipleValuesIndicator);
            field.MultipleValuesDisplayType = ScheduleFieldMultipleValuesDisplayType.UseCustomText;
            field.MultipleValuesCustomText = "var.";
            Assert.Equal(new[] { "var.", "600" }, Texts(Draw(m.Bar(1500), m.Bar(1600))));

            Rebar hooked = m.Bar();
            hooked.HookTypeIds[1] = new RebarHookType(m.Doc, Math.PI / 2, 12).Id;
            // A hooked bar next to a plain one makes the row vary, and nothing is drawn for it.
            CustomFieldGraphics unlike = Draw(m.Bar(), hooked);
            Assert.True(unlike.Varies);
            Assert.Empty(unlike.GetComputedGraphics());
        }
    }
}
