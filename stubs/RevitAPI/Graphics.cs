// Stand-in for Revit: its internal bending detail graphics (ReinforcementUtilities.BendingDetailInternals): texts and dimensions
// made of real lines, arcs and texts, their outlines and moves, and the augmented geometry data Revit keeps per element.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace ReinforcementUtilities
{
    /// <summary>A text: its content, its anchor point, its reading and up directions and its height in the model.</summary>
    public class TextNode : GeometryObject
    {
        public string Content { get; internal set; }
        public XYZ Position { get; internal set; }
        public XYZ BaseDirection { get; internal set; }
        public XYZ UpDirection { get; internal set; }
        public double Height { get; internal set; }
        public string FontName { get; internal set; }
        public HorizontalTextAlignment HorizontalAlignment { get; internal set; }
        public VerticalTextAlignment VerticalAlignment { get; internal set; }

        /// <summary>The width of the text (an average glyph is 0.6 of the height).</summary>
        public double Width => Height * 0.6 * Math.Max(1, Content?.Length ?? 0);

        /// <summary>The center of the text's box.</summary>
        public XYZ Center => GetBoundingPoints().Aggregate((a, b) => a + b) / 4;

        internal override void ApplyTransform(Transform transform)
        {
            Height *= transform.OfVector(UpDirection).GetLength();
            Position = transform.OfPoint(Position);
            BaseDirection = transform.OfVector(BaseDirection).Normalize();
            UpDirection = transform.OfVector(UpDirection).Normalize();
        }

        internal override IEnumerable<XYZ> GetBoundingPoints()
        {
            double w = Width, h = Height;
            double x0 = HorizontalAlignment == HorizontalTextAlignment.Left ? 0 : HorizontalAlignment == HorizontalTextAlignment.Center ? -w / 2 : -w;
            double y0 = VerticalAlignment == VerticalTextAlignment.Bottom ? 0 : VerticalAlignment == VerticalTextAlignment.Middle ? -h / 2 : -h;
            foreach (double x in new[] { x0, x0 + w })
                foreach (double y in new[] { y0, y0 + h })
                    yield return Position + BaseDirection * x + UpDirection * y;
        }

        public override string ToString() => $"Text \"{Content}\" at {Position}";
    }

    /// <summary>Graphics made of several pieces (a dimension, a group).</summary>
    public class GraphicsGroup : GeometryObject
    {
        internal GraphicsGroup(IEnumerable<GeometryObject> children) { Children = children.Where(c => c != null).ToList(); }

        internal List<GeometryObject> Children { get; }
        public IList<GeometryObject> GetGeometryObjects() => Children.ToList();

        /// <summary>Every text of the group, nested ones too.</summary>
        public IList<TextNode> GetTexts() => Children.SelectMany(c => c is TextNode t ? new[] { t } : c is GraphicsGroup g ? g.GetTexts().ToArray() : new TextNode[0]).ToList();

        internal override void ApplyTransform(Transform transform)
        {
            foreach (GeometryObject c in Children) c.ApplyTransform(transform);
        }

        internal override IEnumerable<XYZ> GetBoundingPoints() => Children.SelectMany(c => c.GetBoundingPoints());
    }

    public enum DimensionKind { Linear, Angular, ArcLength, Radial, Diameter }

    /// <summary>A dimension: its dimension line (or arc), its witness lines and tick marks, and its text.</summary>
    public class DimensionNode : GraphicsGroup
    {
        internal DimensionNode(DimensionKind kind, Curve dimensionLine, TextNode text, IEnumerable<GeometryObject> others)
            : base(new GeometryObject[] { dimensionLine, text }.Concat(others))
        {
            Kind = kind; DimensionLine = dimensionLine; Text = text;
        }

        public DimensionKind Kind { get; }
        public Curve DimensionLine { get; private set; }
        public TextNode Text { get; }
        public TextNode AlternateText { get; internal set; }

        internal void RemoveLines()
        {
            Children.RemoveAll(c => !(c is TextNode));
            DimensionLine = null;
        }
    }

    public static class BendingDetailInternals
    {
        public static bool IsDebugModeSet(string debugMode) => Autodesk.Revit.ApplicationServices.Application.IsDebugModeSet(debugMode);

        #region Texts and dimensions

        const double DefaultTextSize = 2.5 / 304.8;

        static double TextSize(DimensionType type) => type?.GetParameter(ParameterTypeId.TextSize)?.AsDouble() is double s && s > 0 ? s : DefaultTextSize;
        static double TextGap(DimensionType type) => type?.GetParameter(ParameterTypeId.TextDistToLine)?.AsDouble() ?? 1.0 / 304.8;

        /// <summary>A text of the given size (on paper) at a model point; <paramref name="modelToSheetScale"/> is 1 / the view scale.</summary>
        public static GeometryObject CreateTextGeometryObject(string text, Document document, ElementId textTypeId, string fontName, double textSize,
            Color color, double modelToSheetScale, XYZ position, XYZ baseDirection, XYZ upDirection,
            HorizontalTextAlignment horizontalAlignment, VerticalTextAlignment verticalAlignment)
        {
            if (text == null || position == null || baseDirection == null || upDirection == null || baseDirection.IsZeroLength() || upDirection.IsZeroLength())
                return null;
            return new TextNode
            {
                Content = text, FontName = fontName, Position = position, BaseDirection = baseDirection.Normalize(), UpDirection = upDirection.Normalize(),
                Height = (textSize > 0 ? textSize : DefaultTextSize) / (modelToSheetScale > 0 ? modelToSheetScale : 1.0),
                HorizontalAlignment = horizontalAlignment, VerticalAlignment = verticalAlignment,
            };
        }

        /// <summary>The reading direction of a text along a direction in a view: left to right, or bottom to top.</summary>
        static XYZ ReadingDirection(XYZ direction, View view)
        {
            XYZ d = direction.Normalize();
            XYZ right = view?.RightDirection ?? XYZ.BasisX, up = view?.UpDirection ?? XYZ.BasisY;
            double x = d.DotProduct(right);
            if (x < -1e-9 || (Math.Abs(x) <= 1e-9 && d.DotProduct(up) < 0)) d = -d;
            return d;
        }

        static XYZ ViewNormal(View view) => view?.ViewDirection ?? XYZ.BasisZ;

        /// <summary>A dimension's text: read along the dimension line, above it (on the side its up direction points to), whichever side the references are.</summary>
        static TextNode DimensionText(string content, View view, DimensionType type, XYZ middle, XYZ along)
        {
            XYZ baseDir = ReadingDirection(along, view);
            XYZ up = ViewNormal(view).CrossProduct(baseDir).Normalize();
            double scale = view?.Scale ?? 1;
            return new TextNode
            {
                Content = content, FontName = "Arial", Position = middle + up * (TextGap(type) * scale), BaseDirection = baseDir, UpDirection = up,
                Height = TextSize(type) * scale, HorizontalAlignment = HorizontalTextAlignment.Center, VerticalAlignment = VerticalTextAlignment.Bottom,
            };
        }

        static Line Tick(XYZ point, XYZ direction, XYZ normal, double size)
        {
            XYZ v = Transform.CreateRotation(normal, Math.PI / 4).OfVector(direction.Normalize()) * (size / 2);
            return Line.CreateBound(point - v, point + v);
        }

        static double TickSize(View view, DimensionType type) => (type?.TickMarkSize ?? 2.0 / 304.8) * (view?.Scale ?? 1);

        static string FormatLength(Document document, DimensionType type, double value)
        {
            var options = new FormatValueOptions();
            options.SetFormatOptions(type?.GetUnitsFormatOptions());
            return UnitFormatUtils.Format(document.GetUnits(), SpecTypeId.Length, value, false, options);
        }

        /// <summary>
        /// A linear dimension between two references (lines across the measured part), drawn on the line of <paramref name="dimensionLine"/>.
        /// Throws when the references do not give a length along the dimension line.
        /// </summary>
        public static GeometryObject CreateLinearDimension(View view, DimensionType dimensionType, IList<Line> references, Line dimensionLine, IList<string> segments)
        {
            if (references == null || references.Count < 2 || dimensionLine == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A linear dimension needs two references and a line.");
            var axis = Line.CreateUnbound(dimensionLine.Origin, dimensionLine.Direction);
            XYZ p0 = axis.Project(references[0].GetEndPoint(0)).XYZPoint;
            XYZ p1 = axis.Project(references[references.Count - 1].GetEndPoint(0)).XYZPoint;
            if (p0.DistanceTo(p1) < Autodesk.Revit.ApplicationServices.Application.ShortCurveToleranceValue)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The references do not give a length along the dimension line.");
            var line = Line.CreateBound(p0, p1);
            string content = segments != null && segments.Count > 0 && !string.IsNullOrEmpty(segments[0]) ? segments[0]
                : FormatLength(view.Document, dimensionType, p0.DistanceTo(p1));
            var others = new List<GeometryObject>();
            foreach (var (reference, end) in new[] { (references[0], p0), (references[references.Count - 1], p1) })
            {
                XYZ foot = reference.Project(end).XYZPoint;
                if (foot.DistanceTo(end) >= Autodesk.Revit.ApplicationServices.Application.ShortCurveToleranceValue)
                    others.Add(Line.CreateBound(foot, end));
                others.Add(Tick(end, line.Direction, ViewNormal(view), TickSize(view, dimensionType)));
            }
            TextNode text = DimensionText(content, view, dimensionType, (p0 + p1) / 2, line.Direction);
            return new DimensionNode(DimensionKind.Linear, line, text, others);
        }

        /// <summary>An angular dimension on an arc between two lines; an empty text shows the angle between the lines at the arc's ends.</summary>
        public static GeometryObject CreateAngularDimension(View view, DimensionType dimensionType, Arc arc, Line line1, Line line2, string text)
        {
            string content = text;
            if (string.IsNullOrEmpty(content))
            {
                XYZ vertex = arc.Center;
                if (Line.CreateUnbound(line1.Origin, line1.Direction).Intersect(Line.CreateUnbound(line2.Origin, line2.Direction), out IntersectionResultArray r) == SetComparisonResult.Overlap)
                    vertex = r[0].XYZPoint;
                double angle = (arc.GetEndPoint(0) - vertex).AngleTo(arc.GetEndPoint(1) - vertex);
                var options = new FormatValueOptions();
                options.SetFormatOptions(dimensionType?.GetUnitsFormatOptions());
                content = UnitFormatUtils.Format(view.Document.GetUnits(), SpecTypeId.Angle, angle, false, options);
            }
            XYZ middle = arc.Evaluate(0.5, true);
            var ticks = new GeometryObject[]
            {
                Tick(arc.GetEndPoint(0), arc.ComputeDerivatives(0, true).BasisX, arc.Normal, TickSize(view, dimensionType)),
                Tick(arc.GetEndPoint(1), arc.ComputeDerivatives(1, true).BasisX, arc.Normal, TickSize(view, dimensionType)),
            };
            TextNode node = DimensionText(content, view, dimensionType, middle, arc.ComputeDerivatives(0.5, true).BasisX);
            return new DimensionNode(DimensionKind.Angular, arc, node, ticks);
        }

        /// <summary>An arc length dimension: the dimension arc, the witness lines to the measured arc, and the text.</summary>
        public static GeometryObject CreateArcLengthDimension(View view, DimensionType dimensionType, Arc dimensionArc, Arc measuredArc, Line reference0, Line reference1, string text)
        {
            string content = string.IsNullOrEmpty(text) ? FormatLength(view.Document, dimensionType, measuredArc.Length) : text;
            XYZ middle = dimensionArc.Evaluate(0.5, true);
            TextNode node = DimensionText(content, view, dimensionType, middle, dimensionArc.ComputeDerivatives(0.5, true).BasisX);
            return new DimensionNode(DimensionKind.ArcLength, dimensionArc, node, new GeometryObject[] { reference0, reference1 });
        }

        /// <summary>A radius dimension: a line from the arc's center to the point on the arc, a tick there, and the text.</summary>
        public static GeometryObject CreateRadialDimension(View view, DimensionType dimensionType, Arc arc, XYZ point, string text)
        {
            XYZ onArc = arc.Center + (point - arc.Center).Normalize() * arc.Radius;
            var line = Line.CreateBoundWithoutTolerance(arc.Center, onArc);
            string content = string.IsNullOrEmpty(text) ? FormatLength(view.Document, dimensionType, arc.Radius) : text;
            TextNode node = DimensionText(content, view, dimensionType, (arc.Center + onArc) / 2, line.Direction);
            return new DimensionNode(DimensionKind.Radial, line, node, new GeometryObject[] { Tick(onArc, line.Direction, arc.Normal, TickSize(view, dimensionType)) });
        }

        /// <summary>A diameter dimension: a line across the arc's circle through its center, ticks at both ends, and the text.</summary>
        public static GeometryObject CreateDiameterDimension(View view, DimensionType dimensionType, Arc arc, XYZ point, string text)
        {
            XYZ dir = (point - arc.Center).Normalize();
            XYZ a = arc.Center + dir * arc.Radius, b = arc.Center - dir * arc.Radius;
            var line = Line.CreateBoundWithoutTolerance(b, a);
            string content = string.IsNullOrEmpty(text) ? FormatLength(view.Document, dimensionType, 2 * arc.Radius) : text;
            TextNode node = DimensionText(content, view, dimensionType, arc.Center, line.Direction);
            double tick = TickSize(view, dimensionType);
            return new DimensionNode(DimensionKind.Diameter, line, node, new GeometryObject[] { Tick(a, dir, arc.Normal, tick), Tick(b, dir, arc.Normal, tick) });
        }

        /// <summary>
        /// Adjusts a dimension: its text (and alternate text) content, its text put on the <paramref name="direction"/> side of
        /// <paramref name="curve"/> (when <paramref name="textOutside"/>), along the line for radial ones, and only the texts kept when
        /// <paramref name="keepOnlyText"/>.
        /// </summary>
        public static void AlterDimensionGraphics(bool textOutside, bool radialOrDiameter, Curve curve, XYZ direction, string content, string alternateContent,
            Document document, double modelToSheetScale, bool keepOnlyText, GeometryObject dimension)
        {
            if (!(dimension is DimensionNode dim)) return;
            TextNode text = dim.Text;
            if (!string.IsNullOrEmpty(content)) text.Content = content;
            if (curve != null && curve.IsBound && direction != null && !direction.IsZeroLength())
            {
                XYZ middle = curve.Evaluate(0.5, true);
                XYZ along = curve.ComputeDerivatives(0.5, true).BasisX.Normalize();
                XYZ side = (direction - along * direction.DotProduct(along)).Normalize();
                double gap = text.Height * 0.4;
                if (radialOrDiameter)
                {
                    text.Position = middle + side * gap;
                    text.BaseDirection = along;
                    text.UpDirection = side;
                }
                else if (textOutside && !side.IsZeroLength())
                {
                    text.Position = middle + side * gap;
                    text.UpDirection = side;
                    text.BaseDirection = side.CrossProduct(text.BaseDirection).IsZeroLength() ? along : text.BaseDirection;
                }
                text.VerticalAlignment = VerticalTextAlignment.Bottom;
            }
            if (!string.IsNullOrEmpty(alternateContent))
            {
                if (dim.AlternateText == null)
                {
                    dim.AlternateText = new TextNode
                    {
                        FontName = text.FontName, Height = text.Height, BaseDirection = text.BaseDirection, UpDirection = text.UpDirection,
                        HorizontalAlignment = text.HorizontalAlignment, VerticalAlignment = VerticalTextAlignment.Top,
                    };
                    dim.Children.Add(dim.AlternateText);
                }
                dim.AlternateText.Content = alternateContent;
                dim.AlternateText.Position = text.Position - text.UpDirection * (text.Height * 0.2);
            }
            if (keepOnlyText) dim.RemoveLines();
        }

        public static GeometryObject GetTickMarkGeometry(View view, XYZ point, XYZ direction, XYZ normal, DimensionType dimensionType, double modelToSheetScale, ElementId graphicsStyleId)
        {
            var tick = Tick(point, direction, normal, (dimensionType?.TickMarkSize ?? 2.0 / 304.8) / (modelToSheetScale > 0 ? modelToSheetScale : 1));
            tick.SetGraphicsStyleId(graphicsStyleId ?? ElementId.InvalidElementId);
            return tick;
        }

        public static GeometryObject GroupGeometryObjects(IList<GeometryObject> geometryObjects) => new GraphicsGroup(geometryObjects);

        #endregion

        #region Moves and outlines

        /// <summary>Moves the graphics in place.</summary>
        public static void TransformGNode(Transform transform, GeometryObject node) => node?.ApplyTransform(transform);

        static IEnumerable<TextNode> Texts(GeometryObject node) =>
            node is TextNode t ? new[] { t } : node is GraphicsGroup g ? g.GetTexts() : Enumerable.Empty<TextNode>();

        /// <summary>Moves the texts of the graphics by a vector.</summary>
        public static void MoveTextWithVec(XYZ vector, bool keepInView, GeometryObject node)
        {
            foreach (TextNode t in Texts(node)) t.Position = t.Position + vector;
        }

        /// <summary>Moves the texts of the graphics to an end of a line.</summary>
        public static void MoveTextAtTheEndOfLine(Line line, int end, GeometryObject node)
        {
            TextNode main = Texts(node).FirstOrDefault();
            if (main == null || line == null) return;
            MoveTextWithVec(line.GetEndPoint(end) - main.Position, false, node);
        }

        public static double GetTextWidth(GeometryObject node) => Texts(node).FirstOrDefault()?.Width ?? 0.0;

        /// <summary>The box around the graphics (texts included) in model coordinates; null when there is nothing.</summary>
        public static Outline ComputeOutlineInView(GeometryObject node, View view)
        {
            Outline outline = null;
            foreach (XYZ p in node?.GetBoundingPoints() ?? Enumerable.Empty<XYZ>())
            {
                if (outline == null) outline = new Outline(p, p);
                else outline.AddPoint(p);
            }
            return outline;
        }

        #endregion

        #region Shape formulas

        static ElementId FirstFormulaParameter(RebarShape shape, RebarShapeFormula formula) =>
            shape?.GetFormulaParameters(formula).FirstOrDefault() ?? ElementId.InvalidElementId;

        public static ElementId GetParamDefinedBySpiralDiameterFormula(RebarShape shape) => FirstFormulaParameter(shape, RebarShapeFormula.SpiralDiameter);
        public static ElementId GetParamDefinedBySpiralHeightFormula(RebarShape shape) => FirstFormulaParameter(shape, RebarShapeFormula.SpiralHeight);
        public static ElementId GetParamDefinedBySpiralPitchFormula(RebarShape shape) => FirstFormulaParameter(shape, RebarShapeFormula.SpiralPitch);

        public static IList<ElementId> GetParamsDefinedByCrankOffsetLengthFormulas(RebarShape shape, int end) =>
            shape?.GetFormulaParameters(end == 0 ? RebarShapeFormula.CrankOffsetLength0 : RebarShapeFormula.CrankOffsetLength1) ?? new List<ElementId>();

        public static IList<ElementId> GetParamsDefinedByCrankStraightLengthFormulas(RebarShape shape, int end) =>
            shape?.GetFormulaParameters(end == 0 ? RebarShapeFormula.CrankStraightLength0 : RebarShapeFormula.CrankStraightLength1) ?? new List<ElementId>();

        #endregion

        #region Bending details in the document

        /// <summary>The bending details (tags of a bending detail type) that tag the element, or tag bars of the shape that it is.</summary>
        public static IList<ElementId> GetAssociatedBendingDetails(Document document, ElementId elementId) =>
            new FilteredElementCollector(document).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .Where(t => RebarBendingDetail.IsBendingDetail(t) && t.GetTaggedLocalElementIds().Any(id => id == elementId || (document.GetElement(id) as RebarBarSet)?.ShapeId == elementId))
                .Select(t => t.Id).ToList();

        class AugmentedData
        {
            public readonly Dictionary<(Guid, string), Transform> Transforms = new Dictionary<(Guid, string), Transform>();
            public readonly Dictionary<Guid, Transform> CoordinateSystems = new Dictionary<Guid, Transform>();
        }

        static readonly ConditionalWeakTable<Element, AugmentedData> s_augmented = new ConditionalWeakTable<Element, AugmentedData>();

        static AugmentedData DataOf(Element element) => s_augmented.GetValue(element, e => new AugmentedData());

        /// <summary>The transform by which the user dragged a piece of an element's augmented geometry (identity when not dragged).</summary>
        public static Transform GetAugmentedGeometryTransform(Element element, Guid serverId, ExternalGeometryId geometryId) =>
            element != null && DataOf(element).Transforms.TryGetValue((serverId, geometryId.Id), out var t) ? new Transform(t) : Transform.Identity;

        public static void SetAugmentedGeometryTransform(Element element, Guid serverId, ExternalGeometryId geometryId, Transform transform)
        {
            if (element != null) DataOf(element).Transforms[(serverId, geometryId.Id)] = new Transform(transform);
        }

        public static void ResetAllAugmentedGeometryTransforms(Element element, Guid serverId)
        {
            if (element == null) return;
            foreach (var key in DataOf(element).Transforms.Keys.Where(k => k.Item1 == serverId).ToList())
                DataOf(element).Transforms.Remove(key);
        }

        /// <summary>The coordinate system kept for the element's augmented geometry: the one last set, else the one the server gives for it.</summary>
        public static Transform GetAugmentedGeometryCoordinateSystem(Element element, Guid serverId) =>
            element == null ? Transform.Identity
            : DataOf(element).CoordinateSystems.TryGetValue(serverId, out var t) ? new Transform(t)
            : (Autodesk.Revit.DB.ExternalService.ExternalServiceRegistry.GetService(Autodesk.Revit.DB.ExternalService.ExternalServices.BuiltInExternalServices.GeometryAugmentationService)
                .GetServer(serverId) as Autodesk.Revit.DB.ExternalService.IGeometryAugmentationServer)?.GetCoordinateSystem(element.Document, element.Id) ?? Transform.Identity;

        public static void SetAugmentedGeometryCoordinateSystem(Element element, Guid serverId, Transform coordinateSystem)
        {
            if (element != null) DataOf(element).CoordinateSystems[serverId] = new Transform(coordinateSystem);
        }

        /// <summary>Puts the label of a realistic bending detail at its default place: above the tagged bar's drawing, turned with the tag.</summary>
        public static void UpdateTagPositionForRealisticBendingDetail(ElementId tagId, ElementId viewId, Document document)
        {
            if (!(document.GetElement(tagId) is IndependentTag tag) || !(document.GetElement(viewId) is View view)) return;
            double halfHeight = 0.0;
            Element host = document.GetElement(tag.GetTaggedReferences().FirstOrDefault());
            if (host != null)
            {
                var curves = host.GetTransformedCenterlineCurvesAtIndex(false, false, RVTReinforcementFilletingOptions.None, MultiplanarOption.IncludeOnlyPlanarCurves, -1);
                var ups = curves.SelectMany(c => c.GetBoundingPoints()).Select(p => p.DotProduct(view.UpDirection)).ToList();
                if (ups.Count > 0) halfHeight = (ups.Max() - ups.Min()) / 2;
            }
            XYZ up = Transform.CreateRotation(view.ViewDirection, tag.RotationAngle).OfVector(view.UpDirection);
            tag.ResetTagHead(up * (halfHeight + tag.TagBoxHeight * view.Scale), 0.0);
        }

        public static void ResetLeaderOptionsForRealisticBendingDetail(IndependentTag tag)
        {
            if (tag != null) tag.HasLeader = false;
        }

        #endregion
    }
}
