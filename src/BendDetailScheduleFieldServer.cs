/*
 * Supplies Revit's custom field service with a schedule column for rebar that draws each row's bar
 * shape, with its dimensions, as graphics in the schedule cell on sheets. Revit asks this server
 * for the field description, for the types and categories the output depends on, and for the
 * properties stored on the schedule through SchedulePropertiesUtils. For each row,
 * GetCustomFieldValue and ComputeGraphics first run ItemsAreTheSame and then
 * areItemsHavingValueOrGraphic, so a row gets text and a drawing, a varies marker, or nothing.
 * ComputeGraphics then copies the stored properties into an options object for
 * BendingDetailGraphicsComputation and puts its body and annotation geometry into the cell. The
 * class has no fields, and every setting is read back from the schedule on each call.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Structure;
using BendingDetailsScheduleProperties;
using ReinforcementUtilities;
using System.Collections.Generic;
using System.Linq;

namespace BendingDetails
{
    /// <summary>
    /// BendingDetails creates one instance at startup and adds it to the custom field service,
    /// which then calls the members below.
    /// </summary>
    internal class BendDetailScheduleFieldServer: ICustomFieldServer
    {
        public BendDetailScheduleFieldServer()
        {}

        public System.Guid GetServerId()
        {
            // The same fixed identifier is returned on every call, so the service always sees this
            // as the same server.
            return new System.Guid("2E2052D7-FD50-410F-B931-DC249F698BCF");
        }

        /// <summary>
        /// Implemented explicitly and names the built-in custom field service, the same service
        /// BendingDetails.OnStartup adds this server to.
        /// </summary>
        ExternalServiceId IExternalServer.GetServiceId()
        {
            return ExternalServices.BuiltInExternalServices.CustomFieldService;
        }

        public string GetDescription()
        {
            return Properties.Resources.string_external_server_bend_schedule_description;
        }

        public string GetName()
        {
            return Properties.Resources.string_external_server_bend_schedule_name;
        }

        public string GetVendorId()
        {
            return "ADSK";
        }

        /// <summary>
        /// Describes the column as string-valued with its own graphics on sheets, centred in both
        /// directions. The applicable categories hold only OST_Rebar, so only rebar schedules can
        /// offer this field.
        /// </summary>
        CustomFieldInformation ICustomFieldServer.GetCustomFieldInformation()
        {
            CustomFieldInformation customFieldInformation = new CustomFieldInformation();
            customFieldInformation.FieldName = Properties.Resources.string_Bending_Detail_field_name;
            customFieldInformation.StorageType = StorageType.String;
            customFieldInformation.HasCustomGraphicRepresentationOnSheet = true;
            customFieldInformation.DefaultRowHeightOnSheet = 0.05;
            customFieldInformation.DefaultHorizontalAlignmentStyle = HorizontalAlignmentStyle.Center;
            customFieldInformation.DefaultVerticalAlignmentStyle = VerticalAlignmentStyle.Middle;
            customFieldInformation.FieldTooltip = Properties.Resources.string_Bending_Detail_field_tooltip;
            IList<ElementId> idsApplicableCategories = new List<ElementId>();
            idsApplicableCategories.Add(new ElementId(BuiltInCategory.OST_Rebar));
            customFieldInformation.SetApplicableCategories(idsApplicableCategories);
            return customFieldInformation;
        }

        public void InitializeCustomFieldData(ScheduleField scheduleField)
        {
            // Loading the previously saved element selection which was removed during schedule duplication.
            SchedulePropertiesUtils.initializeESEntity(scheduleField.Schedule);
        }

        /// <summary>
        /// Lists what the drawn output depends on: the four dimension type ids and the line style
        /// category id kept in the stored properties, and the spec types taken from the rebar
        /// shapes of the schedule's document. When no properties are stored yet, an empty data
        /// object is returned and no dependencies are declared.
        /// </summary>
        public CustomFieldNecessaryData GetCustomFieldNecessaryData(ScheduleField scheduleField)
        {
            CustomFieldNecessaryData customFieldNecessaryData = new CustomFieldNecessaryData();
            BendingDetailCustomFieldProperties props = SchedulePropertiesUtils.getBendingDetailProperties(scheduleField.Schedule);
            if (props == null)
                return customFieldNecessaryData;
            IList<ElementId> necessaryElementTypeIds = new List<ElementId>();
            necessaryElementTypeIds.Add(props.SegmentLengthDimensionTypeId);
            necessaryElementTypeIds.Add(props.AngularDimensionTypeId);
            necessaryElementTypeIds.Add(props.RadialDimensionTypeId);
            necessaryElementTypeIds.Add(props.DiameterDimensionTypeId);
            customFieldNecessaryData.SetNecessaryElementTypeIds(necessaryElementTypeIds);
            IList<ElementId> necessaryCategoryIds = new List<ElementId>();
            necessaryCategoryIds.Add(props.LineStyleId);
            customFieldNecessaryData.SetNecessaryCategoryIds(necessaryCategoryIds);
            IList<ForgeTypeId> necessarySpecTypeIds = RebarUtils.getSpecTypeIdsFromRebarShapes(scheduleField.Schedule.Document);
            customFieldNecessaryData.SetNecessarySpecTypeIds(necessarySpecTypeIds);
            return customFieldNecessaryData;
        }

        public ICustomFieldProperties GetCustomFieldProperties(ScheduleField scheduleField)
        {
            // The result can be null when nothing is stored yet, the case
            // GetCustomFieldNecessaryData guards against.
            return SchedulePropertiesUtils.getBendingDetailProperties(scheduleField.Schedule);
        }

        public void SetCustomFieldProperties(ICustomFieldProperties customFieldProperties, ScheduleField scheduleField)
        {
            // The as cast gives null for any other properties type, and that null is passed on to
            // the store call as is.
            SchedulePropertiesUtils.storeBendingDetailsProperties(
                customFieldProperties as BendingDetailCustomFieldProperties,
                scheduleField.Schedule);
        }

        public string ValidateCustomFieldProperties(ICustomFieldProperties customFieldProperties,
            ScheduleField scheduleField)
        {
            // Properties of any other type are rejected here with a fixed message; otherwise the
            // result of validateBBDProperties is returned unchanged.
            BendingDetailCustomFieldProperties props = customFieldProperties as BendingDetailCustomFieldProperties;
            if (props == null)
                return "The type of the properties is invalid. customFieldProperties should be an object of BendingDetailCustomFieldProperties type.";
            string errMsg = BendingDetailPropertiesWrapper.validateBBDProperties(props,
                scheduleField.Schedule);
            return errMsg;
        }

        /// <summary>
        /// Builds exactly one value per input row, in row order. Rows whose items differ get
        /// CannotCompute, rows that are not host-document rebar get DoNothing, and the rest get the
        /// field name as text with Succeeds. For example, rows of [two matching bars, one bar from
        /// a link, two bars of different shapes] give Succeeds, DoNothing and CannotCompute.
        /// </summary>
        public IList<CustomFieldValue> GetCustomFieldValue(IList<CustomFieldOneRowData> rowsData,
            ScheduleField scheduleField)
        {
            IList<CustomFieldValue> customFieldValues = new List<CustomFieldValue>();
            foreach (CustomFieldOneRowData oneRowData in rowsData)
            {
                CustomFieldValue fieldValue = new CustomFieldValue();
                // The value is added before it is filled in, so a row that hits continue still
                // keeps its slot and the results stay aligned with rowsData.
                customFieldValues.Add(fieldValue);
                if (!ItemsAreTheSame(oneRowData.GetScheduleItems(), scheduleField.Schedule.Document))
                {
                    customFieldValues.Last().ValueComputationResult = CustomFieldValueComputaionResult.CannotCompute;
                    continue;
                }
                IList<ScheduleItem> items = oneRowData.GetScheduleItems();
                if (!areItemsHavingValueOrGraphic(items, scheduleField.Schedule.Document))
                {
                    customFieldValues.Last().ValueComputationResult = CustomFieldValueComputaionResult.DoNothing;
                    continue;
                }
                customFieldValues.Last().StringFieldValue = Properties.Resources.string_Bending_Detail_field_name;
                customFieldValues.Last().ValueComputationResult = CustomFieldValueComputaionResult.Succeeds;
            }
            return customFieldValues;
        }

        /// <summary>
        /// Decides whether every item in a row shows the same bar. A single item always matches.
        /// Otherwise each later item must resolve to an element, and it must agree with the first
        /// item on being rebar or not. Rebar items must also share the first item's link instance
        /// and then pass either a shape id check or a curve and data check, chosen by the
        /// reinforcement settings. Items that are not rebar only need to resolve.
        /// </summary>
        bool ItemsAreTheSame(IList<ScheduleItem> items, Document scheduleDoc)
        {
            if (items.Count() == 1)
                return true;

            Element elem = GetElementFromScheduleItem(items.First(), scheduleDoc);
            if (elem == null)
            {
                return false;
            }

            // Settings are read from the element's own document, which is the link document when
            // the first item comes from a link.
            bool reinfSettingRebarShapeDefinesHooks =
                ReinforcementSettings.GetReinforcementSettings(elem.Document).RebarShapeDefinesHooks;
            bool reinfSettingRebarShapeDefinesEndTreatments =
                ReinforcementSettings.GetReinforcementSettings(elem.Document).RebarShapeDefinesEndTreatments;
            bool isFirstItemRebar = RebarUtils.IsRebarOrRebarInSystem(elem);
            ElementId firstItemRebarShapeTypeId = ElementId.InvalidElementId;
            RebarShape firstItemRebarShape = null;
            ItemCompareData firstItemData = null;
            if(isFirstItemRebar)
            {
                // The subelement key is normalised by getValidSubelementKey before the shape is
                // looked up. A first item whose shape cannot be found makes the row count as
                // mixed.
                firstItemRebarShapeTypeId = ReinfUtilitiesWrapper.GetRebarShapeIdAtIndex(elem,
                    RebarUtils.getValidSubelementKey(items.First().SubelementKey, elem));
                firstItemRebarShape = elem.Document.GetElement(firstItemRebarShapeTypeId) as RebarShape;
                if (firstItemRebarShape == null)
                {
                    return false;
                }
                firstItemData = new ItemCompareData(elem, RebarUtils.getValidSubelementKey(items.First().SubelementKey, elem));
            }
            
            for (int i = 1; i < items.Count(); i++)
            {
                Element elemCompared = GetElementFromScheduleItem(items[i], scheduleDoc);
                if (elemCompared == null)
                {
                    return false;
                }
                bool isOtherItemRebar = RebarUtils.IsRebarOrRebarInSystem(elemCompared);
                if (isFirstItemRebar != isOtherItemRebar)
                {
                    return false;
                }
                if (isFirstItemRebar != isOtherItemRebar || isFirstItemRebar)
                {
                    // Linked and host items never match, even when they have the same shape.
                    if (items.First().LinkInstanceId != items.ElementAt(i).LinkInstanceId)
                    {
                        return false;
                    }
                    ElementId compareRebarShapeTypeId = ReinfUtilitiesWrapper.GetRebarShapeIdAtIndex(elemCompared,
                        RebarUtils.getValidSubelementKey(items.ElementAt(i).SubelementKey, elemCompared));
                    // When the shape defines both hooks and end treatments, equal shape ids are
                    // enough for a match. With either setting off, the first item's shape must fit
                    // the other bar's curves, and their ItemCompareData must also be equal.
                    if (reinfSettingRebarShapeDefinesHooks & reinfSettingRebarShapeDefinesEndTreatments)
                    {
                        if (firstItemRebarShapeTypeId!=compareRebarShapeTypeId)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // The lookup uses the first item's document, which is the right one
                        // because the link instances were already found equal above. The shape
                        // itself is only checked for existence.
                        RebarShape compareRebarShape = elem.Document.GetElement(compareRebarShapeTypeId) as RebarShape;
                        if (compareRebarShape == null)
                        {
                            return false;
                        }
                        bool isMatch = ReinfUtilitiesWrapper.RebarShapeMatchesCurvesOfOneBar(firstItemRebarShape, elemCompared,
                            RebarUtils.getValidSubelementKey(items.ElementAt(i).SubelementKey, elemCompared));
                        if (!isMatch)
                        {
                            return false;
                        }
                        ItemCompareData compareData = 
                            new ItemCompareData(elemCompared, RebarUtils.getValidSubelementKey(items.ElementAt(i).SubelementKey, elemCompared));
                        if (!firstItemData.EqualsTo(compareData))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns one graphics object per row, in row order, as ComputeGraphics builds them.
        /// </summary>
        public IList<CustomFieldGraphics> GetCustomFieldGraphics(IList<CustomFieldOneRowData> rowsData, ScheduleField scheduleField)
        {
            IList<CustomFieldGraphics> customGraphicsList = new List<CustomFieldGraphics>();

            for (int i = 0; i < rowsData.Count; i++)
            {
                CustomFieldGraphics customGraphics = ComputeGraphics(scheduleField, rowsData[i]);
                customGraphicsList.Add(customGraphics);
            }
            
            return customGraphicsList;
        }

        /// <summary>
        /// Turns a line style id into the id of its projection graphics style. The search starts at
        /// the Lines category and looks through its subcategories unless the id is Lines itself. If
        /// no subcategory matches, the style of the Lines category itself is returned. A null
        /// document gives InvalidElementId.
        /// </summary>
        ElementId getGStyleId(Document doc, ElementId lineStyleid)
        {
            if (doc == null)
                return ElementId.InvalidElementId;
            var gsCategory = Category.GetCategory(doc, BuiltInCategory.OST_Lines);

            if(gsCategory.Id != lineStyleid)
            {
                CategoryNameMapIterator iter = gsCategory.SubCategories.ForwardIterator();

                while (iter.MoveNext())
                {
                    Category category = iter.Current as Category;
                    if (category.Id == lineStyleid)
                    {
                        gsCategory = category;
                        break;
                    }
                }
            }            
            return gsCategory.GetGraphicsStyle(GraphicsStyleType.Projection).Id;
        }

        /// <summary>
        /// Resolves an item in the host document, or through its link instance in the linked
        /// document. It returns null when the document or the item is missing, when the link
        /// instance cannot be found, or when the link document is not loaded.
        /// </summary>
        public static Element GetElementFromScheduleItem(ScheduleItem item, Document scheduleDoc)
        {
            if (scheduleDoc == null || item == null)
                return null;
            if (item.LinkInstanceId == ElementId.InvalidElementId)
            {
                return scheduleDoc.GetElement(item.ElementId);
            }
            RevitLinkInstance linkInstance = scheduleDoc.GetElement(item.LinkInstanceId) as RevitLinkInstance;
            if (linkInstance == null || linkInstance.GetLinkDocument() == null)
                return null;
            return linkInstance.GetLinkDocument().GetElement(item.ElementId);
        }

        /// <summary>
        /// True only for a non-empty row whose first item is rebar or rebar in system in the host
        /// document. Only the first item is checked because both callers run ItemsAreTheSame
        /// beforehand, so the other items already match it.
        /// </summary>
        private bool areItemsHavingValueOrGraphic(IList<ScheduleItem> items, Document document)
        {
            if (items.Count == 0)
            {
                return false;
            }
            if (items.First().LinkInstanceId != ElementId.InvalidElementId)
            {
                return false;
            }
            Element hostElement = GetElementFromScheduleItem(items.First(), document);
            if (!RebarUtils.IsRebarOrRebarInSystem(hostElement))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pairs each element id with its subelement key and drops the link instance id. Only
        /// host-document rows get this far.
        /// </summary>
        private IList<ReinfSubelement>
            convertScheduleItemsToReinfSubelements(IList<ScheduleItem> items)
        {
            IList<ReinfSubelement> subelements = new List<ReinfSubelement>();
            foreach(ScheduleItem item in items)
            {
                ReinfSubelement subelement = new ReinfSubelement(item.ElementId, item.SubelementKey);
                subelements.Add(subelement);
            }
            return subelements;
        }

        /// <summary>
        /// Checks run in this order: mixed rows get only the Varies flag, while rows without a
        /// value and schedules without stored properties get empty graphics. After that, the cell
        /// size comes from the row, the graphics style from the stored line style, and every other
        /// option from the stored properties.
        /// </summary>
        private CustomFieldGraphics ComputeGraphics(ScheduleField scheduleField, CustomFieldOneRowData oneRowData)
        {
            CustomFieldGraphics graphics = new CustomFieldGraphics();
            graphics.Varies = false;

            IList<ScheduleItem> items = oneRowData.GetScheduleItems();
            if (!ItemsAreTheSame(items, scheduleField.Schedule.Document))
            {
                graphics.Varies = true;
                return graphics;
            }
            if (!areItemsHavingValueOrGraphic(items, scheduleField.Schedule.Document))
            {
                return graphics;
            }

            BendingDetailCustomFieldProperties props =
                SchedulePropertiesUtils.getBendingDetailProperties(scheduleField.Schedule);
            if (props == null)
                return graphics;
            
            var opt = new BendingDetailGraphicsComputation.Options
            {
                ReinfSubelements = convertScheduleItemsToReinfSubelements(items),
                Document = scheduleField.Schedule.Document,
                CellHeight = oneRowData.CellHeight,
                CellWidth = oneRowData.CellWidth,
                ParametersDisplayOption = props.ParametersDisplayOption,
                RepresentationOf3DShapes = props.RepresentaionOf3DShapes,
                MultipleValuesIndicatorOption = props.MultipleValuesIndicatorOption,
                SegmentsRepresentation = props.SegmentsRepresentation,
                GStyleId = getGStyleId(scheduleField.Schedule.Document, props.LineStyleId),
                // include drawing schedule id to activate beaming algorithm
                ScheduleFieldScheduleId = scheduleField.Schedule.Id,
                // include text Varies
                StrVaries = TextUtils.getVariesText(scheduleField),
                // Segments and Hook Dimensions Properties
                AngularDimensionsEnabled = props.AngularDimensionsEnabled,
                AngularDimensionsForHooksEnabled = props.AngularDimensionsForHooksEnabled,
                AngularDimensionsOffset = props.AngularDimensionsOffset,
                AngularDimensionTypeId = props.AngularDimensionTypeId,
                AngularDimensionsDisplayOption = props.AngularDimensionsDisplayOption,
                AngularDimensionsMeasurementOptions = props.AngularDimensionsMeasurementOptions,
                AngularDimensionTextPosition = props.AngularDimensionTextPosition,
                BendDiameterDimensionsEnabled = props.BendDiameterDimensionsEnabled,
                BendDiameterDimensionsForHooksEnabled = props.BendDiameterDimensionsForHooksEnabled,
                BendDiameterDimensionsForSegmentsEnabled = props.BendDiameterDimensionsForSegmentsEnabled,
                BendDiameterDimensionTypeId = props.DiameterDimensionTypeId,
                SegmentLengthsForArcsDisplayOption = props.SegmentLengthsForArcsDisplayOption,
                BendDiameterDimensionType = props.BendDiameterDimensionType,
                SegmentLengthDimensionsEnabled = props.SegmentLengthDimensionsEnabled,
                SegmentLengthDimensionsForHooksEnabled = props.SegmentLengthDimensionsForHooksEnabled,
                SegmentLengthDimensionsOffset = props.SegmentLengthDimensionsOffset,
                SegmentLengthDimensionTypeId = props.SegmentLengthDimensionTypeId,
                SegmentLengthsDisplayOption = props.SegmentLengthsDisplayOption,
                SegmentLengthDimensionTextPosition = props.SegmentLengthDimensionTextPosition,
                RadialDimensionTypeId = props.RadialDimensionTypeId,
                OrthogonalAndOverallDimensionsEnabled = props.OrthogonalAndOverallDimesionsEnabled,
                AngularDimensionsForCranksEnabled = props.AngularDimensionsForCranksEnabled,
            };
            // Body geometry is added before annotation geometry.
            BendingDetailGraphicsComputation.Result graphicsResult =
                BendingDetailGraphicsComputation.ComputeGraphics(opt);
            graphics.AddComputedGraphics(graphicsResult.BodyGeometry);
            graphics.AddComputedGraphics(graphicsResult.AnnotationGeometry);
            return graphics;
        }
    }
}
