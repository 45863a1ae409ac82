// Stand-in for Revit: the document and its elements (Autodesk.Revit.DB), as plain data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class ElementId : IComparable<ElementId>
    {
        public long Value { get; }
        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInParameter parameterId) { Value = (long)parameterId; }
        public ElementId(BuiltInCategory categoryId) { Value = (long)categoryId; }

        public static ElementId InvalidElementId => new ElementId(-1L);

        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other.Value);
        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, b) || (a is object && b is object && a.Value == b.Value);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public static bool operator <(ElementId a, ElementId b) => a.Value < b.Value;
        public static bool operator >(ElementId a, ElementId b) => a.Value > b.Value;
        public override string ToString() => Value.ToString();
    }

    /// <summary>An identifier of a spec, a unit or a parameter.</summary>
    public class ForgeTypeId
    {
        public string TypeId { get; }
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public bool Empty() => TypeId.Length == 0;
        public override bool Equals(object obj) => obj is ForgeTypeId other && other.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => ReferenceEquals(a, b) || (a is object && b is object && a.TypeId == b.TypeId);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        /// <summary>
        /// These specs hold short fixed id strings, whereas Revit's spec, unit and parameter type
        /// ids are longer schema strings, so code that compares an id's text sees different values
        /// here.
        /// </summary>
        public static ForgeTypeId Length => new ForgeTypeId("spec:length");
        public static ForgeTypeId ReinforcementLength => new ForgeTypeId("spec:reinforcementLength");
        public static ForgeTypeId Angle => new ForgeTypeId("spec:angle");
        public static ForgeTypeId Number => new ForgeTypeId("spec:number");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet => new ForgeTypeId("unit:feet");
        public static ForgeTypeId Inches => new ForgeTypeId("unit:inches");
        public static ForgeTypeId Millimeters => new ForgeTypeId("unit:millimeters");
        public static ForgeTypeId Centimeters => new ForgeTypeId("unit:centimeters");
        public static ForgeTypeId Meters => new ForgeTypeId("unit:meters");
        public static ForgeTypeId Degrees => new ForgeTypeId("unit:degrees");
    }

    /// <summary>Parameters of dimension types, read by their ids.</summary>
    public static class ParameterTypeId
    {
        public static ForgeTypeId TextDistToLine => new ForgeTypeId("param:textDistToLine");
        public static ForgeTypeId TextSize => new ForgeTypeId("param:textSize");
        public static ForgeTypeId TextFont => new ForgeTypeId("param:textFont");
        public static ForgeTypeId LineColor => new ForgeTypeId("param:lineColor");
        public static ForgeTypeId TextAlignment => new ForgeTypeId("param:textAlignment");
        public static ForgeTypeId DimStyleSuppressSpaces => new ForgeTypeId("param:dimStyleSuppressSpaces");
        public static ForgeTypeId DiameterSymbolLocation => new ForgeTypeId("param:diameterSymbolLocation");
        public static ForgeTypeId DiameterSymbolText => new ForgeTypeId("param:diameterSymbolText");
        public static ForgeTypeId RadiusSymbolLocation => new ForgeTypeId("param:radiusSymbolLocation");
        public static ForgeTypeId RadiusSymbolText => new ForgeTypeId("param:radiusSymbolText");
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        REBAR_PARAM_LEADER_LENGTH = -1001,
        REBAR_SHAPE_HOOK_ORIENT_PERPENDICULAR = -1002,
        REBAR_SHAPE_HOOK_ORIENT_PARALLEL = -1003,
        DIM_IS_REINFORCING_SEGMENT_DIMENSION = -1004,
        REBAR_HOST_LINE_ORIGIN_ELEM = -1005,
        TAG_IS_DISPLAY_BENDING_LINE = -1006,
        TAG_RELATIVE_LEADER_OFFSET_PARAM = -1007,
        OWNER_VIEW = -1008,
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Rebar = -2009000,
        OST_RebarShape = -2009001,
        OST_RebarTags = -2009002,
        OST_RebarBendingDetails = -2009003,
        OST_RevitDimensions = -2000020,
        OST_Lines = -2000051,
        OST_Curves = -2000053,
        OST_Views = -2000279,
        OST_Schedules = -2000573,
        OST_RvtLinks = -2001352,
        OST_GenericModel = -2000151,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Parameter
    {
        object m_value;

        public ElementId Id { get; }
        public string Name { get; }
        public StorageType StorageType { get; }

        public Parameter(ElementId id, string name, StorageType storageType, object value)
        {
            Id = id; Name = name; StorageType = storageType; m_value = value;
        }

        public double AsDouble() => m_value is double d ? d : Convert.ToDouble(m_value ?? 0.0);
        public int AsInteger() => m_value is int i ? i : Convert.ToInt32(m_value ?? 0);
        public string AsString() => m_value as string ?? m_value?.ToString() ?? "";
        /// <summary>
        /// Set takes any object, does not check it against StorageType and always returns true,
        /// whereas Revit offers typed Set overloads that are checked against the parameter's
        /// storage type.
        /// </summary>
        public bool Set(object value) { m_value = value; return true; }
    }

    /// <summary>What a change did to an element, or what a trigger waits for.</summary>
    public class ChangeType
    {
        internal enum Kind { Any, ElementType, Geometry, Parameter, Deletion }
        internal Kind ChangeKind { get; }
        internal ElementId ParameterId { get; }

        internal ChangeType(Kind kind, ElementId parameterId = null)
        {
            ChangeKind = kind; ParameterId = parameterId ?? ElementId.InvalidElementId;
        }

        /// <summary>Whether a change that happened (<paramref name="happened"/>) is one that this change type waits for.</summary>
        internal bool Matches(ChangeType happened)
        {
            if (ChangeKind == Kind.Any)
                return happened.ChangeKind != Kind.Deletion;
            if (ChangeKind != happened.ChangeKind)
                return false;
            return ChangeKind != Kind.Parameter || ParameterId == happened.ParameterId;
        }

        public override string ToString() => ChangeKind == Kind.Parameter ? $"Parameter({ParameterId})" : ChangeKind.ToString();
    }

    public class Element
    {
        readonly Dictionary<string, Parameter> m_parameters = new Dictionary<string, Parameter>();
        readonly Dictionary<Guid, Entity> m_entities = new Dictionary<Guid, Entity>();

        /// <summary>
        /// This stub gives elements a public constructor that registers them in the document, with
        /// ids from a counter starting at 100000, or InvalidElementId when the document is null.
        /// Revit's elements have no public constructors and are made through the API's creation
        /// methods.
        /// </summary>
        public Element(Document document)
        {
            Document = document;
            Id = document?.AddElement(this) ?? ElementId.InvalidElementId;
        }

        public ElementId Id { get; }
        public Document Document { get; }
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetTypeId() => TypeId;

        public Parameter GetParameter(ForgeTypeId parameterTypeId) =>
            m_parameters.TryGetValue(parameterTypeId.TypeId, out var p) ? p : null;

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            m_parameters.TryGetValue(parameterId.ToString(), out var p) ? p : null;

        /// <summary>Sets (or adds) a parameter of the element.</summary>
        public Parameter SetParameter(ForgeTypeId parameterTypeId, object value) =>
            SetParameter(parameterTypeId.TypeId, ElementId.InvalidElementId, value);

        public Parameter SetParameter(BuiltInParameter parameterId, object value) =>
            SetParameter(parameterId.ToString(), new ElementId(parameterId), value);

        /// <summary>
        /// Parameters are added on first set, with the storage type inferred from the value (a bool
        /// is stored as integer 1 or 0), and no open transaction is needed. Revit has no setter
        /// that adds parameters this way, and it rejects changes made outside a transaction.
        /// </summary>
        Parameter SetParameter(string key, ElementId id, object value)
        {
            if (m_parameters.TryGetValue(key, out var p)) { p.Set(value); return p; }
            StorageType st = value is double ? StorageType.Double : value is int || value is bool ? StorageType.Integer
                : value is ElementId ? StorageType.ElementId : StorageType.String;
            if (value is bool b) value = b ? 1 : 0;
            p = new Parameter(id, key, st, value);
            m_parameters[key] = p;
            return p;
        }

        public Entity GetEntity(Schema schema) =>
            schema != null && m_entities.TryGetValue(schema.GUID, out var e) ? e : new Entity();

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.");
            m_entities[entity.Schema.GUID] = entity;
        }

        public static ChangeType GetChangeTypeAny() => new ChangeType(ChangeType.Kind.Any);
        public static ChangeType GetChangeTypeElementType() => new ChangeType(ChangeType.Kind.ElementType);
        public static ChangeType GetChangeTypeGeometry() => new ChangeType(ChangeType.Kind.Geometry);
        public static ChangeType GetChangeTypeElementDeletion() => new ChangeType(ChangeType.Kind.Deletion);
        public static ChangeType GetChangeTypeParameter(ElementId parameterId) => new ChangeType(ChangeType.Kind.Parameter, parameterId);
        public static ChangeType GetChangeTypeParameter(Parameter parameter) => new ChangeType(ChangeType.Kind.Parameter, parameter?.Id);
    }

    public class ElementType : Element
    {
        public ElementType(Document document) : base(document) { }
    }

    public class ParameterElement : Element
    {
        readonly InternalDefinition m_definition;

        public ParameterElement(Document document, string name, ForgeTypeId specTypeId) : base(document)
        {
            Name = name;
            m_definition = new InternalDefinition(name, specTypeId);
        }

        public InternalDefinition GetDefinition() => m_definition;
    }

    public class InternalDefinition
    {
        readonly ForgeTypeId m_dataType;
        public string Name { get; }
        internal InternalDefinition(string name, ForgeTypeId dataType) { Name = name; m_dataType = dataType; }
        public ForgeTypeId GetDataType() => m_dataType ?? new ForgeTypeId();
    }

    public enum GraphicsStyleType { Projection, Cut }

    public class GraphicsStyle : Element
    {
        public GraphicsStyle(Document document, Category category, GraphicsStyleType type) : base(document)
        {
            GraphicsStyleCategory = category;
            GraphicsStyleType = type;
            Name = category.Name;
        }

        public Category GraphicsStyleCategory { get; }
        public GraphicsStyleType GraphicsStyleType { get; }
    }

    public class Category
    {
        readonly Dictionary<GraphicsStyleType, GraphicsStyle> m_styles = new Dictionary<GraphicsStyleType, GraphicsStyle>();
        readonly Document m_document;

        internal Category(Document document, ElementId id, string name, Category parent)
        {
            m_document = document; Id = id; Name = name; Parent = parent;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public Category Parent { get; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        public BuiltInCategory BuiltInCategory => Enum.IsDefined(typeof(BuiltInCategory), (int)Id.Value) ? (BuiltInCategory)(int)Id.Value : BuiltInCategory.INVALID;

        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type)
        {
            if (!m_styles.TryGetValue(type, out var style))
                m_styles[type] = style = new GraphicsStyle(m_document, this, type);
            return style;
        }

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document?.GetCategory(categoryId);

        public static Category GetCategory(Document document, ElementId categoryId) => document?.GetCategory(categoryId);
    }

    public class CategoryNameMap : IEnumerable
    {
        readonly SortedDictionary<string, Category> m_map = new SortedDictionary<string, Category>();
        public int Size => m_map.Count;
        public bool IsEmpty => m_map.Count == 0;
        public bool Contains(string name) => m_map.ContainsKey(name);
        public Category get_Item(string name) => m_map[name];
        public void Insert(string name, Category category) => m_map[name] = category;
        public CategoryNameMapIterator ForwardIterator() => new CategoryNameMapIterator(m_map.Values.ToList());
        public IEnumerator GetEnumerator() => m_map.Values.GetEnumerator();
    }

    public class CategoryNameMapIterator
    {
        readonly IList<Category> m_items;
        int m_index = -1;
        internal CategoryNameMapIterator(IList<Category> items) { m_items = items; }
        public bool MoveNext() => ++m_index < m_items.Count;
        public void Reset() => m_index = -1;
        public object Current => m_index >= 0 && m_index < m_items.Count ? m_items[m_index] : null;
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesElement(Element element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        public ElementCategoryFilter(BuiltInCategory category) { CategoryId = new ElementId(category); }
        public ElementCategoryFilter(ElementId categoryId) { CategoryId = categoryId; }
        public ElementId CategoryId { get; }
        public override bool PassesElement(Element element) => element?.Category != null && element.Category.Id == CategoryId;
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document m_document;
        readonly List<Func<Element, bool>> m_filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { m_document = document; }

        public FilteredElementCollector OfClass(Type type) { m_filters.Add(type.IsInstanceOfType); return this; }

        public IList<Element> ToElements() => this.ToList();
        /// <summary>
        /// Enumeration works with no filter at all and then yields every element, whereas Revit's
        /// collector throws InvalidOperationException when iterated before any filter is applied.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => m_document.GetAllElements().Where(e => m_filters.All(f => f(e))).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_LINEAR, REFERENCE_TYPE_SURFACE, REFERENCE_TYPE_FOREIGN, REFERENCE_TYPE_INSTANCE, REFERENCE_TYPE_CUT_EDGE, REFERENCE_TYPE_MESH, REFERENCE_TYPE_SUBELEMENT }

    public class Reference
    {
        /// <summary>A reference to a whole element.</summary>
        public Reference(Element element)
        {
            ElementId = element.Id;
            ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_NONE;
            BarIndex = -1;
        }

        /// <summary>A reference to one bar (subelement) of a reinforcement element.</summary>
        public Reference(Element element, int barIndex)
        {
            ElementId = element.Id;
            ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_SUBELEMENT;
            BarIndex = barIndex;
        }

        /// <summary>A reference to an element of a linked document, through its link instance.</summary>
        public Reference(RevitLinkInstance linkInstance, Element linkedElement)
        {
            ElementId = linkInstance.Id;
            LinkedElementId = linkedElement.Id;
            ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_NONE;
            BarIndex = -1;
        }

        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
        public ElementReferenceType ElementReferenceType { get; }
        internal int BarIndex { get; }
    }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is FailureDefinitionId other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public static class BuiltInFailures
    {
        public static class RebarBendingDetailFailures
        {
            public static FailureDefinitionId RemoveBendingDetailWithInvalidRebarElement { get; } = new FailureDefinitionId(new Guid("3A4F9D12-5E0B-4C77-8E1A-0B6C1E2F3D45"));
        }
    }

    public class FailureMessage
    {
        readonly FailureDefinitionId m_id;
        ICollection<ElementId> m_failing = new List<ElementId>();
        public FailureMessage(FailureDefinitionId id) { m_id = id; }
        public FailureDefinitionId GetFailureDefinitionId() => m_id;
        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { m_failing = ids.ToList(); return this; }
        public ICollection<ElementId> GetFailingElements() => m_failing;
    }

    /// <summary>The document: its elements, categories, units and settings; changes are committed to it by the host.</summary>
    public class Document
    {
        readonly Dictionary<ElementId, Element> m_elements = new Dictionary<ElementId, Element>();
        readonly Dictionary<ElementId, Category> m_categories = new Dictionary<ElementId, Category>();
        readonly List<FailureMessage> m_failures = new List<FailureMessage>();
        readonly Units m_units = new Units(UnitSystem.Metric);
        long m_nextId = 100000;
        internal List<ElementId> m_deletedInScope;

        /// <summary>
        /// Documents are built with a public constructor here; in Revit they come only from the
        /// application, for example by creating or opening a project.
        /// </summary>
        public Document(Application application)
        {
            Application = application;
            CreationGUID = Guid.NewGuid();
        }

        public Application Application { get; }
        public Guid CreationGUID { get; }

        internal ElementId AddElement(Element element)
        {
            var id = new ElementId(m_nextId++);
            m_elements[id] = element;
            return id;
        }

        internal IEnumerable<Element> GetAllElements() => m_elements.Values.ToList();

        public Element GetElement(ElementId id) => id != null && m_elements.TryGetValue(id, out var e) ? e : null;
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        /// <summary>
        /// Delete removes only ids that are present, returns just those and needs no transaction.
        /// Revit requires an open transaction for deletion, and its Delete also returns the ids of
        /// dependent elements it removed.
        /// </summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var deleted = new List<ElementId>();
            foreach (ElementId id in elementIds.ToList())
                if (m_elements.Remove(id))
                    deleted.Add(id);
            m_deletedInScope?.AddRange(deleted);
            return deleted;
        }

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        /// <summary>
        /// Failures are only added to a list and nothing is returned, whereas Revit's PostFailure
        /// returns a FailureMessageKey and hands the message to failure processing.
        /// </summary>
        public void PostFailure(FailureMessage message) => m_failures.Add(message);

        /// <summary>The failures posted to this document.</summary>
        public IList<FailureMessage> GetPostedFailures() => m_failures;

        public Units GetUnits() => m_units;

        internal Category GetCategory(BuiltInCategory builtInCategory) => GetCategory(new ElementId(builtInCategory));

        internal Category GetCategory(ElementId id)
        {
            if (id == null) return null;
            if (m_categories.TryGetValue(id, out var category)) return category;
            foreach (Category c in m_categories.Values)
                foreach (Category sub in c.SubCategories)
                    if (sub.Id == id) return sub;
            if (!Enum.IsDefined(typeof(BuiltInCategory), (int)id.Value) || id.Value == -1) return null;
            // Built-in categories are created on first request and named by their enum name
            // without the OST_ prefix, so OST_Rebar gives Rebar. Revit's categories exist with the
            // document and carry their own display names.
            string name = ((BuiltInCategory)(int)id.Value).ToString().Substring(4);
            return m_categories[id] = new Category(this, id, name, null);
        }

        /// <summary>Adds a subcategory (a line style, for the Lines category).</summary>
        public Category AddSubcategory(BuiltInCategory parent, string name)
        {
            Category p = GetCategory(parent);
            var sub = new Category(this, new ElementId(m_nextId++), name, p);
            p.SubCategories.Insert(name, sub);
            return sub;
        }

        /// <summary>
        /// Commits a change made by the host: the updaters whose triggers match run (and may change the document further),
        /// then DocumentChanged is raised.
        /// </summary>
        public void CommitChanges(IEnumerable<KeyValuePair<ElementId, ChangeType>> modified, ICollection<ElementId> deleted = null)
        {
            var changes = modified?.ToList() ?? new List<KeyValuePair<ElementId, ChangeType>>();
            m_deletedInScope = new List<ElementId>();
            try
            {
                if (deleted != null)
                {
                    foreach (ElementId id in deleted)
                        if (GetElement(id) is Element e)
                            changes.Add(new KeyValuePair<ElementId, ChangeType>(id, Element.GetChangeTypeElementDeletion()));
                }
                UpdaterRegistry.RunUpdaters(this, changes);
                if (deleted != null)
                    Delete(deleted);
                Application?.RaiseDocumentChanged(this, changes.Where(c => c.Value.ChangeKind != ChangeType.Kind.Deletion).Select(c => c.Key).Distinct().ToList(), m_deletedInScope.Distinct().ToList());
            }
            finally
            {
                m_deletedInScope = null;
            }
        }
    }

    public class RevitLinkInstance : Element
    {
        readonly Document m_linkDocument;
        public RevitLinkInstance(Document document, Document linkDocument) : base(document)
        {
            m_linkDocument = linkDocument;
            Category = Category.GetCategory(document, BuiltInCategory.OST_RvtLinks);
        }
        public Document GetLinkDocument() => m_linkDocument;
    }

    /// <summary>The project's setting for the text shown when a value varies.</summary>
    public class MultipleValuesIndicationSettings
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, MultipleValuesIndicationSettings> s_settings =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Document, MultipleValuesIndicationSettings>();

        public static MultipleValuesIndicationSettings GetMultipleValuesIndicationSettings(Document document) =>
            document == null ? null : s_settings.GetValue(document, d => new MultipleValuesIndicationSettings());

        public bool Custom { get; set; }
        public string CustomValue { get; set; } = "";
        public string Value { get; set; } = "<varies>";
    }
}
