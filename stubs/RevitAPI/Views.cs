// Stand-in for Revit: units, views, schedules and their custom fields, dimension types and tags (Autodesk.Revit.DB).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public enum UnitSystem { Metric, Imperial }

    public class FormatOptions
    {
        ForgeTypeId m_unit;

        public FormatOptions() { UseDefault = true; m_unit = UnitTypeId.Millimeters; }
        public FormatOptions(ForgeTypeId unitTypeId, double accuracy = 1.0) { m_unit = unitTypeId; Accuracy = accuracy; }

        public bool UseDefault { get; set; }
        public double Accuracy { get; set; } = 1.0;
        public ForgeTypeId GetUnitTypeId() => m_unit;
    }

    public class FormatValueOptions
    {
        FormatOptions m_options;
        public bool AppendUnitSymbol { get; set; }
        public FormatOptions GetFormatOptions() => m_options;
        public void SetFormatOptions(FormatOptions formatOptions) => m_options = formatOptions;
    }

    public class Units
    {
        readonly Dictionary<ForgeTypeId, FormatOptions> m_options = new Dictionary<ForgeTypeId, FormatOptions>();

        public Units(UnitSystem unitSystem)
        {
            ForgeTypeId length = unitSystem == UnitSystem.Metric ? UnitTypeId.Millimeters : UnitTypeId.Inches;
            m_options[SpecTypeId.Length] = new FormatOptions(length, 1.0);
            m_options[SpecTypeId.ReinforcementLength] = new FormatOptions(length, 1.0);
            m_options[SpecTypeId.Angle] = new FormatOptions(UnitTypeId.Degrees, 1.0);
        }

        /// <summary>
        /// Only length, reinforcement length and angle get options in this stub, and any other spec
        /// falls back to feet at an accuracy of 0.01; Revit's Units instead holds format options
        /// for every spec of its unit system.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            m_options.TryGetValue(specTypeId, out var o) ? o : new FormatOptions(UnitTypeId.Feet, 0.01);

        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => m_options[specTypeId] = options;
    }

    public static class UnitUtils
    {
        /// <summary>
        /// Only millimeters, centimeters, meters, inches and degrees are converted in this stub,
        /// and every other unit gets a factor of 1, so it is treated as already internal; Revit's
        /// UnitUtils converts between any unit of a spec and the internal unit.
        /// </summary>
        static double Factor(ForgeTypeId unit)
        {
            if (unit == UnitTypeId.Millimeters) return 304.8;
            if (unit == UnitTypeId.Centimeters) return 30.48;
            if (unit == UnitTypeId.Meters) return 0.3048;
            if (unit == UnitTypeId.Inches) return 12.0;
            if (unit == UnitTypeId.Degrees) return 180.0 / Math.PI;
            return 1.0; // feet, radians: the internal units
        }

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
    }

    public static class UnitFormatUtils
    {
        /// <summary>The text of a value in internal units, in the unit and accuracy of the format options (or of the document's units).</summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions options = null)
        {
            // Always writes plain decimal text in the invariant culture and ignores forEditing.
            // For example, 1 foot in millimeters at accuracy 1 gives "305". Revit's formatting
            // also applies digit grouping, zero suppression, fractional units and the unit symbol
            // chosen in the format options.
            FormatOptions fo = options?.GetFormatOptions();
            if (fo == null || fo.UseDefault)
                fo = units.GetFormatOptions(specTypeId);
            ForgeTypeId unit = fo.GetUnitTypeId();
            double accuracy = fo.Accuracy > 0 ? fo.Accuracy : 1.0;
            double converted = UnitUtils.ConvertFromInternalUnits(value, unit);
            double rounded = Math.Round(converted / accuracy, MidpointRounding.AwayFromZero) * accuracy;
            int decimals = Math.Max(0, (int)Math.Ceiling(-Math.Log10(accuracy) - 1e-9));
            if (rounded == 0) rounded = 0; // no "-0"
            string text = rounded.ToString("F" + decimals, CultureInfo.InvariantCulture);
            if (unit == UnitTypeId.Degrees)
                text += "°";
            else if (options != null && options.AppendUnitSymbol)
                text += " " + unit.TypeId.Substring(unit.TypeId.IndexOf(':') + 1);
            return text;
        }
    }

    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DraftingView, Section, Detail }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class View : Element
    {
        public View(Document document) : base(document)
        {
            Category = Category.GetCategory(document, BuiltInCategory.OST_Views);
        }

        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public int Scale { get; set; } = 1;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public virtual ViewType ViewType { get; set; } = ViewType.FloorPlan;
    }

    public class ViewPlan : View
    {
        public ViewPlan(Document document) : base(document) { }
    }

    public class ViewSection : View
    {
        public ViewSection(Document document) : base(document) { ViewType = ViewType.Section; }
    }

    /// <summary>
    /// A field made by AddField is not kept by the schedule in this stub, unlike Revit, where
    /// fields are added through the schedule's definition and stay in it.
    /// </summary>
    public class ViewSchedule : View
    {
        public ViewSchedule(Document document) : base(document)
        {
            ViewType = ViewType.Schedule;
            Category = Category.GetCategory(document, BuiltInCategory.OST_Schedules);
        }

        /// <summary>Adds a field to the schedule; a custom field names its server.</summary>
        public ScheduleField AddField(string name, Guid customServerId = default(Guid)) => new ScheduleField(this, name, customServerId);

    }

    public enum ScheduleFieldMultipleValuesDisplayType { UseProjectSettings, UseCustomText, UseProjectSettingsText }

    public class ScheduleField
    {
        internal ScheduleField(ViewSchedule schedule, string name, Guid customServerId)
        {
            Schedule = schedule; ColumnHeading = name; CustomFieldServerId = customServerId;
        }

        public ViewSchedule Schedule { get; }
        public string ColumnHeading { get; set; }
        public Guid CustomFieldServerId { get; }
        public ScheduleFieldMultipleValuesDisplayType MultipleValuesDisplayType { get; set; }
        public string MultipleValuesCustomText { get; set; } = "";

        /// <summary>The text shown for varying values: the project's multiple values setting.</summary>
        public string MultipleValuesText
        {
            get
            {
                var s = MultipleValuesIndicationSettings.GetMultipleValuesIndicationSettings(Schedule.Document);
                return s.Custom ? s.CustomValue : s.Value;
            }
        }
    }

    public class ScheduleItem
    {
        public ScheduleItem(ElementId elementId, int subelementKey = -1, ElementId linkInstanceId = null)
        {
            ElementId = elementId;
            SubelementKey = subelementKey;
            LinkInstanceId = linkInstanceId ?? ElementId.InvalidElementId;
        }

        public ElementId ElementId { get; }
        public int SubelementKey { get; }
        public ElementId LinkInstanceId { get; }
    }

    public class CustomFieldOneRowData
    {
        readonly IList<ScheduleItem> m_items;
        public CustomFieldOneRowData(IList<ScheduleItem> items, double cellWidth, double cellHeight)
        {
            m_items = items; CellWidth = cellWidth; CellHeight = cellHeight;
        }
        public IList<ScheduleItem> GetScheduleItems() => m_items;
        public double CellWidth { get; }
        public double CellHeight { get; }
    }

    public enum CustomFieldValueComputaionResult { DoNothing, Succeeds, CannotCompute }

    public class CustomFieldValue
    {
        public string StringFieldValue { get; set; } = "";
        public CustomFieldValueComputaionResult ValueComputationResult { get; set; } = CustomFieldValueComputaionResult.DoNothing;
    }

    public class CustomFieldGraphics
    {
        readonly List<GeometryObject> m_graphics = new List<GeometryObject>();
        public bool Varies { get; set; }
        public void AddComputedGraphics(IList<GeometryObject> graphics)
        {
            if (graphics != null) m_graphics.AddRange(graphics.Where(g => g != null));
        }
        public IList<GeometryObject> GetComputedGraphics() => m_graphics;
    }

    public enum HorizontalAlignmentStyle { Left, Center, Right }
    public enum VerticalAlignmentStyle { Top, Middle, Bottom }

    public class CustomFieldInformation
    {
        IList<ElementId> m_categories = new List<ElementId>();
        public string FieldName { get; set; }
        public string FieldTooltip { get; set; }
        public StorageType StorageType { get; set; }
        public bool HasCustomGraphicRepresentationOnSheet { get; set; }
        public double DefaultRowHeightOnSheet { get; set; }
        public HorizontalAlignmentStyle DefaultHorizontalAlignmentStyle { get; set; }
        public VerticalAlignmentStyle DefaultVerticalAlignmentStyle { get; set; }
        public void SetApplicableCategories(IList<ElementId> categoryIds) => m_categories = categoryIds.ToList();
        public IList<ElementId> GetApplicableCategories() => m_categories;
    }

    public class CustomFieldNecessaryData
    {
        IList<ElementId> m_typeIds = new List<ElementId>();
        IList<ElementId> m_categoryIds = new List<ElementId>();
        IList<ForgeTypeId> m_specTypeIds = new List<ForgeTypeId>();
        public void SetNecessaryElementTypeIds(IList<ElementId> ids) => m_typeIds = ids.ToList();
        public void SetNecessaryCategoryIds(IList<ElementId> ids) => m_categoryIds = ids.ToList();
        public void SetNecessarySpecTypeIds(IList<ForgeTypeId> ids) => m_specTypeIds = ids.ToList();
        public IList<ElementId> GetNecessaryElementTypeIds() => m_typeIds;
        public IList<ElementId> GetNecessaryCategoryIds() => m_categoryIds;
        public IList<ForgeTypeId> GetNecessarySpecTypeIds() => m_specTypeIds;
    }

    /// <summary>The properties of a custom schedule field; each server has its own kind.</summary>
    public interface ICustomFieldProperties
    {
    }

    public enum DimensionStyleType { Linear, Angular, Radial, Diameter, ArcLength, SpotElevation }
    public enum AlternateUnits { None, Right, Below }

    public class DimensionType : ElementType
    {
        FormatOptions m_units = new FormatOptions();
        FormatOptions m_alternateUnits = new FormatOptions();

        public DimensionType(Document document, DimensionStyleType styleType) : base(document)
        {
            StyleType = styleType;
            Category = Category.GetCategory(document, BuiltInCategory.OST_RevitDimensions);
            SetParameter(ParameterTypeId.TextSize, 2.5 / 304.8);
            SetParameter(ParameterTypeId.TextFont, "Arial");
            SetParameter(ParameterTypeId.TextDistToLine, 1.0 / 304.8);
            SetParameter(ParameterTypeId.LineColor, 0);
            SetParameter(ParameterTypeId.TextAlignment, 1);
            SetParameter(ParameterTypeId.DimStyleSuppressSpaces, 0);
            SetParameter(ParameterTypeId.DiameterSymbolLocation, styleType == DimensionStyleType.Diameter ? 1 : 0);
            SetParameter(ParameterTypeId.DiameterSymbolText, "⌀");
            SetParameter(ParameterTypeId.RadiusSymbolLocation, styleType == DimensionStyleType.Radial ? 1 : 0);
            SetParameter(ParameterTypeId.RadiusSymbolText, "R");
        }

        public DimensionStyleType StyleType { get; }
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public AlternateUnits AlternateUnits { get; set; } = AlternateUnits.None;
        public string AlternateUnitsPrefix { get; set; } = "";
        public string AlternateUnitsSuffix { get; set; } = "";

        /// <summary>The size of tick marks, on paper.</summary>
        public double TickMarkSize { get; set; } = 2.0 / 304.8;

        public FormatOptions GetUnitsFormatOptions() => m_units;
        public void SetUnitsFormatOptions(FormatOptions options) => m_units = options;
        public FormatOptions GetAlternateUnitsFormatOptions() => m_alternateUnits;
    }

    public enum HorizontalTextAlignment { Left, Center, Right }
    public enum VerticalTextAlignment { Top, Middle, Bottom }

    public enum TagHeadAlignment { Free, Aligned }
    public enum TagHeadPositionOptions { AlwaysHorizontal, AlwaysVertical, UseBendingLine, UseHostPlane, UseUserPlane }
    public enum BendingDetailPositionOptions { Top, Bottom, Left, Right }

    public class IndependentTag : Element
    {
        readonly List<Reference> m_references = new List<Reference>();
        XYZ m_relativeOffset = XYZ.Zero;
        double m_relativeAngle;

        public IndependentTag(Document document, View ownerView, IEnumerable<Reference> references, XYZ tagHeadPosition) : base(document)
        {
            OwnerViewId = ownerView.Id;
            m_references.AddRange(references);
            TagHeadPosition = tagHeadPosition;
            // Every tag gets the rebar tag category in this stub, while a tag created in Revit
            // takes the tag category that matches the element it tags.
            Category = Category.GetCategory(document, BuiltInCategory.OST_RebarTags);
            SetParameter(BuiltInParameter.TAG_IS_DISPLAY_BENDING_LINE, 0);
            SetParameter(BuiltInParameter.TAG_RELATIVE_LEADER_OFFSET_PARAM, 0.0);
        }

        public XYZ TagHeadPosition { get; set; }
        public double RotationAngle { get; set; }
        public bool HasLeader { get; set; }
        public TagHeadAlignment HeadAlignmentOption { get; set; } = TagHeadAlignment.Aligned;
        public TagHeadPositionOptions HeadPositionOption { get; set; } = TagHeadPositionOptions.AlwaysHorizontal;
        public BendingDetailPositionOptions BendingDetailPositionOption { get; set; } = BendingDetailPositionOptions.Top;

        /// <summary>The size of the tag's label box, on paper.</summary>
        public double TagBoxWidth { get; set; } = 12.0 / 304.8;
        public double TagBoxHeight { get; set; } = 4.0 / 304.8;

        /// <summary>True while the label sits where Revit placed it.</summary>
        public bool HasDefaultTagPosition() => m_defaultPosition;
        bool m_defaultPosition = true;

        public IList<Reference> GetTaggedReferences() => m_references.ToList();
        public ICollection<ElementId> GetTaggedLocalElementIds() => m_references.Select(r => r.ElementId).Distinct().ToList();
        public void AddReferences(IList<Reference> references) => m_references.AddRange(references);
        public void RemoveReferences(IList<Reference> references)
        {
            foreach (Reference r in references) m_references.Remove(r);
        }

        public XYZ GetTagHeadRelativeOffset() => m_relativeOffset;
        public void SetTagHeadRelativeOffset(XYZ offset) { m_relativeOffset = offset; m_defaultPosition = false; }
        public double GetTagHeadRelativeAngle() => m_relativeAngle;
        public void SetTagHeadRelativeAngle(double angle) { m_relativeAngle = angle; }

        internal void ResetTagHead(XYZ offset, double angle) { m_relativeOffset = offset; m_relativeAngle = angle; m_defaultPosition = true; }

        public TagHeadPositionOptions GetHeadPositionOption() => HeadPositionOption;
        public BendingDetailPositionOptions GetBendingDetailPositionOption() => BendingDetailPositionOption;

        /// <summary>The middle points of the four edges of the tag's label box (at the tag head plus its relative offset), in the model.</summary>
        public IList<XYZ> GetTagBoxMiddlePoints(View view)
        {
            Transform rotation = Transform.CreateRotation(view.ViewDirection, RotationAngle + m_relativeAngle);
            XYZ right = rotation.OfVector(view.RightDirection), up = rotation.OfVector(view.UpDirection);
            XYZ center = TagHeadPosition + m_relativeOffset;
            double hw = TagBoxWidth * view.Scale / 2, hh = TagBoxHeight * view.Scale / 2;
            return new[] { center + up * hh, center - up * hh, center - right * hw, center + right * hw };
        }
    }
}
