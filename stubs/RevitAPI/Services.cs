// Stand-in for Revit: the application, its document events, external services and servers, updaters,
// extensible storage and Revit's exceptions.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>Curves shorter than this cannot be made.</summary>
        public const double ShortCurveToleranceValue = 0.0025602645572916664;

        /// <summary>The environment variable that lists the debug modes that are set (separated by ';' or ',').</summary>
        public const string DebugModesVariable = "REVIT_DEBUG_MODES";

        internal Application(ControlledApplication controlledApplication) { ControlledApplication = controlledApplication; }

        internal ControlledApplication ControlledApplication { get; }
        public double ShortCurveTolerance => ShortCurveToleranceValue;
        public double VertexTolerance => 0.0005233832795;

        public static bool IsDebugModeSet(string debugMode)
        {
            string modes = Environment.GetEnvironmentVariable(DebugModesVariable) ?? "";
            return modes.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Any(m => m.Trim() == debugMode);
        }

        internal void RaiseDocumentChanged(Document document, ICollection<ElementId> modified, ICollection<ElementId> deleted) =>
            ControlledApplication?.RaiseDocumentChanged(new DocumentChangedEventArgs(document, modified, deleted));
    }

    /// <summary>The application as a DB application sees it at startup: its documents' events and the add-in's id.</summary>
    public class ControlledApplication
    {
        public ControlledApplication() { Application = new Application(this); }

        internal Application Application { get; }
        public AddInId ActiveAddInId { get; set; } = new AddInId(Guid.Empty);

        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        /// <summary>Creates a new project document.</summary>
        public Document NewProjectDocument()
        {
            var document = new Document(Application);
            DocumentCreated?.Invoke(this, new DocumentCreatedEventArgs(document));
            return document;
        }

        /// <summary>Opens a document made before: the opening is announced.</summary>
        public void OpenDocument(Document document) => DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));

        public void CloseDocument(Document document) => DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));

        internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs
    {
    }

    public class DocumentCreatedEventArgs : RevitAPIEventArgs
    {
        public DocumentCreatedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class DocumentOpenedEventArgs : RevitAPIEventArgs
    {
        public DocumentOpenedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class DocumentClosingEventArgs : RevitAPIEventArgs
    {
        public DocumentClosingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        readonly Document m_document;
        readonly ICollection<ElementId> m_modified, m_deleted;

        public DocumentChangedEventArgs(Document document, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        {
            m_document = document; m_modified = modified; m_deleted = deleted;
        }

        public Document GetDocument() => m_document;
        public ICollection<ElementId> GetModifiedElementIds() => m_modified;
        public ICollection<ElementId> GetDeletedElementIds() => m_deleted;
    }
}

namespace Autodesk.Revit.DB
{
    public enum ExternalDBApplicationResult { Succeeded, Failed, Cancelled }

    public interface IExternalDBApplication
    {
        ExternalDBApplicationResult OnStartup(ApplicationServices.ControlledApplication application);
        ExternalDBApplicationResult OnShutdown(ApplicationServices.ControlledApplication application);
    }

    public class AddInId
    {
        readonly Guid m_guid;
        public AddInId(Guid guid) { m_guid = guid; }
        public Guid GetGUID() => m_guid;
        public override bool Equals(object obj) => obj is AddInId other && other.m_guid == m_guid;
        public override int GetHashCode() => m_guid.GetHashCode();
    }

    public class UpdaterId
    {
        readonly AddInId m_addInId;
        readonly Guid m_guid;
        public UpdaterId(AddInId addInId, Guid guid) { m_addInId = addInId; m_guid = guid; }
        public AddInId GetAddInId() => m_addInId;
        public Guid GetGUID() => m_guid;
        public override bool Equals(object obj) => obj is UpdaterId other && other.m_guid == m_guid && Equals(other.m_addInId, m_addInId);
        public override int GetHashCode() => m_guid.GetHashCode();
    }

    public enum ChangePriority { GridsLevelsReferencePlanes, Views, FloorsRoofsStructuralWalls, DoorsWindowsOpenings, InteriorWalls, MEPAccessoriesFittingsSegmentsWires, MEPFixtures, MEPSystems, Annotations, Structure, FabricationPart, RoomsSpacesZones }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        UpdaterId GetUpdaterId();
        string GetUpdaterName();
        string GetAdditionalInformation();
        ChangePriority GetChangePriority();
    }

    public class UpdaterData
    {
        readonly Document m_document;
        readonly ICollection<ElementId> m_modified;
        readonly IList<KeyValuePair<ElementId, ChangeType>> m_changes;

        internal UpdaterData(Document document, ICollection<ElementId> modified, IList<KeyValuePair<ElementId, ChangeType>> changes)
        {
            m_document = document; m_modified = modified; m_changes = changes;
        }

        public Document GetDocument() => m_document;
        public ICollection<ElementId> GetModifiedElementIds() => m_modified;

        /// <summary>Whether the committed change did this kind of change to the element.</summary>
        public bool IsChangeTriggered(ElementId id, ChangeType changeType) =>
            id != null && changeType != null && m_changes.Any(c => c.Key == id && changeType.Matches(c.Value));
    }

    /// <summary>The registered updaters and their triggers; committed changes run the updaters whose triggers match.</summary>
    public static class UpdaterRegistry
    {
        class Registration
        {
            public IUpdater Updater;
            public readonly List<KeyValuePair<ElementFilter, ChangeType>> Triggers = new List<KeyValuePair<ElementFilter, ChangeType>>();
        }

        static readonly List<Registration> s_registrations = new List<Registration>();

        static Registration Find(UpdaterId id) => s_registrations.FirstOrDefault(r => r.Updater.GetUpdaterId().Equals(id));

        /// <summary>Registers an updater; registering the same id again replaces the first registration and its triggers.</summary>
        public static void RegisterUpdater(IUpdater updater) => RegisterUpdater(updater, false);

        /// <summary>
        /// isOptional is ignored here, while Revit records whether the updater is optional.
        /// Registering an id that is already registered throws in Revit. Here it silently drops the
        /// old registration together with all its triggers, so they must be added again.
        /// </summary>
        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            var old = Find(updater.GetUpdaterId());
            if (old != null) s_registrations.Remove(old);
            s_registrations.Add(new Registration { Updater = updater });
        }

        public static void UnregisterUpdater(UpdaterId id)
        {
            var r = Find(id);
            if (r == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is not registered.");
            s_registrations.Remove(r);
        }

        public static bool IsUpdaterRegistered(UpdaterId id) => Find(id) != null;

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            var r = Find(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is not registered.");
            r.Triggers.Add(new KeyValuePair<ElementFilter, ChangeType>(filter, change));
        }

        /// <summary>The registered updaters.</summary>
        public static IList<IUpdater> GetRegisteredUpdaters() => s_registrations.Select(r => r.Updater).ToList();

        /// <summary>The triggers of an updater: the element filter and the change type of each.</summary>
        public static IList<KeyValuePair<ElementFilter, ChangeType>> GetTriggers(UpdaterId id) =>
            Find(id)?.Triggers.ToList() ?? new List<KeyValuePair<ElementFilter, ChangeType>>();

        internal static void RunUpdaters(Document document, IList<KeyValuePair<ElementId, ChangeType>> changes)
        {
            foreach (Registration r in s_registrations.OrderBy(x => x.Updater.GetChangePriority()).ToList())
            {
                var modified = new List<ElementId>();
                bool triggered = false;
                foreach (var change in changes)
                {
                    Element element = document.GetElement(change.Key);
                    if (element == null) continue;
                    if (!r.Triggers.Any(t => t.Key.PassesElement(element) && t.Value.Matches(change.Value))) continue;
                    triggered = true;
                    if (change.Value.ChangeKind != ChangeType.Kind.Deletion && !modified.Contains(change.Key)) modified.Add(change.Key);
                }
                if (triggered)
                    r.Updater.Execute(new UpdaterData(document, modified, changes));
            }
        }
    }

    /// <summary>The id of a piece of geometry that a server gives to Revit.</summary>
    public class ExternalGeometryId
    {
        public ExternalGeometryId(string id) { Id = id; }
        public string Id { get; }
        public override bool Equals(object obj) => obj is ExternalGeometryId other && other.Id == Id;
        public override int GetHashCode() => Id?.GetHashCode() ?? 0;
        public override string ToString() => Id;
    }

    /// <summary>Geometry (no solids) with the external id of each piece.</summary>
    public class ExternallyTaggedNonBReps
    {
        readonly List<KeyValuePair<ExternalGeometryId, GeometryObject>> m_items = new List<KeyValuePair<ExternalGeometryId, GeometryObject>>();
        readonly HashSet<ExternalGeometryId> m_transformable = new HashSet<ExternalGeometryId>();

        internal void Add(ExternalGeometryId id, GeometryObject geometry, bool transformable)
        {
            m_items.Add(new KeyValuePair<ExternalGeometryId, GeometryObject>(id, geometry));
            if (transformable) m_transformable.Add(id);
        }

        public IList<ExternalGeometryId> GetExternalGeometryIds() => m_items.Select(i => i.Key).Distinct().ToList();
        public IList<GeometryObject> GetGeometry(ExternalGeometryId id) => m_items.Where(i => i.Key.Equals(id)).Select(i => i.Value).ToList();
        public bool IsTransformable(ExternalGeometryId id) => m_transformable.Contains(id);
        public int Count => m_items.Count;
    }

    public enum LineConstraintOptions { MOVE_ALONG_GIVEN_DIR, MOVE_PERPENDICULAR_TO_GIVEN_DIR }

    public class MoveConstraintSettings
    {
        public XYZ LineDirection { get; private set; }
        public LineConstraintOptions? LineConstraintOption { get; private set; }
        public void SetLineDir(XYZ direction, LineConstraintOptions option) { LineDirection = direction; LineConstraintOption = option; }
    }
}

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId
    {
        readonly Guid m_guid;
        public ExternalServiceId(Guid guid) { m_guid = guid; }
        public Guid GetGUID() => m_guid;
        public override bool Equals(object obj) => obj is ExternalServiceId other && other.m_guid == m_guid;
        public override int GetHashCode() => m_guid.GetHashCode();
    }

    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static ExternalServiceId CustomFieldService { get; } = new ExternalServiceId(new Guid("1E0F9C2B-8A41-4D6E-9C35-2B7A6E0D5F11"));
            public static ExternalServiceId GeometryAugmentationService { get; } = new ExternalServiceId(new Guid("6C2D4A17-3E9B-4F08-A5C1-7D8E9F0A1B22"));
        }
    }

    public interface IExternalServer
    {
        Guid GetServerId();
        ExternalServiceId GetServiceId();
        string GetName();
        string GetVendorId();
        string GetDescription();
    }

    public interface ICustomFieldServer : IExternalServer
    {
        CustomFieldInformation GetCustomFieldInformation();
        void InitializeCustomFieldData(ScheduleField scheduleField);
        CustomFieldNecessaryData GetCustomFieldNecessaryData(ScheduleField scheduleField);
        ICustomFieldProperties GetCustomFieldProperties(ScheduleField scheduleField);
        void SetCustomFieldProperties(ICustomFieldProperties customFieldProperties, ScheduleField scheduleField);
        string ValidateCustomFieldProperties(ICustomFieldProperties customFieldProperties, ScheduleField scheduleField);
        IList<CustomFieldValue> GetCustomFieldValue(IList<CustomFieldOneRowData> rowsData, ScheduleField scheduleField);
        IList<CustomFieldGraphics> GetCustomFieldGraphics(IList<CustomFieldOneRowData> rowsData, ScheduleField scheduleField);
    }

    public interface IGeometryAugmentationServer : IExternalServer
    {
        ExternallyTaggedNonBReps AugmentGeometry(Document document, ElementId viewId, ElementId target);
        IList<ForgeTypeId> GetExtraSpecTypeDependencies(Document document, ElementId target);
        IList<ElementId> GetExtraAppearanceDependencies(Document document, ElementId target);
        bool ValidateElement(Document document, ElementId target);
        IList<ExternalGeometryId> GetAllUsableReferences(Document document, ElementId target);
        IList<ExternalGeometryId> GetMovableReferences(Document document, ElementId target);
        Transform GetCoordinateSystem(Document document, ElementId target);
        void GetMoveConstraints(Document document, ElementId viewId, ElementId targetId, ExternalGeometryId geometryId, MoveConstraintSettings moveConstraintSettings);
    }

    public class ExternalService
    {
        readonly List<IExternalServer> m_servers = new List<IExternalServer>();

        internal ExternalService(ExternalServiceId id, string name) { ServiceId = id; Name = name; }

        public ExternalServiceId ServiceId { get; }
        public string Name { get; }

        /// <summary>Adds a server of this service; a server with the same id replaces the first one.</summary>
        public void AddServer(IExternalServer server)
        {
            if (!ServiceId.Equals(server.GetServiceId()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The server does not belong to this service.");
            m_servers.RemoveAll(s => s.GetServerId() == server.GetServerId());
            m_servers.Add(server);
        }

        public IList<Guid> GetRegisteredServerIds() => m_servers.Select(s => s.GetServerId()).ToList();
        public IExternalServer GetServer(Guid serverId) => m_servers.FirstOrDefault(s => s.GetServerId() == serverId);
    }

    public static class ExternalServiceRegistry
    {
        static readonly List<ExternalService> s_services = new List<ExternalService>
        {
            new ExternalService(ExternalServices.BuiltInExternalServices.CustomFieldService, "Custom field service"),
            new ExternalService(ExternalServices.BuiltInExternalServices.GeometryAugmentationService, "Geometry augmentation service"),
        };

        public static ExternalService GetService(ExternalServiceId serviceId) => s_services.FirstOrDefault(s => s.ServiceId.Equals(serviceId));
        public static IList<ExternalService> GetServices() => s_services.ToList();
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Field
    {
        internal Field(Schema schema, string name, Type valueType, ForgeTypeId spec, string documentation)
        {
            Schema = schema; FieldName = name; ValueType = valueType; SpecTypeId = spec; Documentation = documentation;
        }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
        public ForgeTypeId SpecTypeId { get; }
        public string Documentation { get; }
    }

    public class Schema
    {
        static readonly Dictionary<Guid, Schema> s_schemas = new Dictionary<Guid, Schema>();
        readonly List<Field> m_fields = new List<Field>();

        internal Schema(Guid guid) { GUID = guid; }

        public Guid GUID { get; }
        public string SchemaName { get; internal set; }
        public string VendorId { get; internal set; }
        public string Documentation { get; internal set; }
        public AccessLevel ReadAccessLevel { get; internal set; }
        public AccessLevel WriteAccessLevel { get; internal set; }

        public static IList<Schema> ListSchemas() => s_schemas.Values.ToList();
        public static Schema Lookup(Guid guid) => s_schemas.TryGetValue(guid, out var s) ? s : null;
        internal static Schema Register(Schema schema) { s_schemas[schema.GUID] = schema; return schema; }

        public Field GetField(string name) => m_fields.FirstOrDefault(f => f.FieldName == name);
        internal void AddField(Field field) => m_fields.Add(field);
    }

    public class FieldBuilder
    {
        internal FieldBuilder(string name, Type type) { Name = name; ValueType = type; }
        internal string Name { get; }
        internal Type ValueType { get; }
        internal string Documentation { get; private set; } = "";
        internal ForgeTypeId Spec { get; private set; }
        public FieldBuilder SetDocumentation(string documentation) { Documentation = documentation; return this; }
        public FieldBuilder SetSpec(ForgeTypeId specTypeId) { Spec = specTypeId; return this; }
    }

    public class SchemaBuilder
    {
        readonly Guid m_guid;
        readonly List<FieldBuilder> m_fields = new List<FieldBuilder>();
        string m_name = "", m_vendor = "", m_documentation = "";
        AccessLevel m_read, m_write;

        public SchemaBuilder(Guid guid) { m_guid = guid; }

        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { m_read = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { m_write = level; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { m_vendor = vendorId; return this; }
        public SchemaBuilder SetSchemaName(string name) { m_name = name; return this; }
        public SchemaBuilder SetDocumentation(string documentation) { m_documentation = documentation; return this; }

        public FieldBuilder AddSimpleField(string name, Type type)
        {
            if (m_fields.Any(f => f.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The field {name} is already in the schema.");
            var field = new FieldBuilder(name, type);
            m_fields.Add(field);
            return field;
        }

        /// <summary>Makes the schema; a schema whose GUID exists already is that schema.</summary>
        public Schema Finish()
        {
            Schema existing = Schema.Lookup(m_guid);
            if (existing != null) return existing;
            var schema = new Schema(m_guid)
            {
                SchemaName = m_name, VendorId = m_vendor, Documentation = m_documentation, ReadAccessLevel = m_read, WriteAccessLevel = m_write,
            };
            foreach (FieldBuilder f in m_fields)
                schema.AddField(new Field(schema, f.Name, f.ValueType, f.Spec, f.Documentation));
            return Schema.Register(schema);
        }
    }

    public class Entity
    {
        readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        /// <summary>An invalid entity (of no schema).</summary>
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        Field Check<T>(Field field, ForgeTypeId unit)
        {
            if (!IsValid() || field == null || field.Schema != Schema)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field does not belong to the entity's schema.");
            if (field.ValueType != typeof(T))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The field {field.FieldName} holds {field.ValueType.Name}, not {typeof(T).Name}.");
            bool needsUnit = field.SpecTypeId != null && !field.SpecTypeId.Empty();
            if (needsUnit != (unit != null))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The field {field.FieldName} is read and written " + (needsUnit ? "with a unit." : "without a unit."));
            return field;
        }

        public void Set<T>(Field field, T value) => m_values[Check<T>(field, null).FieldName] = value;

        /// <summary>Stores a value given in <paramref name="unitTypeId"/> (kept in internal units).</summary>
        public void Set<T>(Field field, T value, ForgeTypeId unitTypeId)
        {
            Check<T>(field, unitTypeId);
            m_values[field.FieldName] = UnitUtils.ConvertToInternalUnits(Convert.ToDouble(value), unitTypeId);
        }

        public T Get<T>(Field field)
        {
            Check<T>(field, null);
            if (m_values.TryGetValue(field.FieldName, out var v)) return (T)v;
            if (typeof(T) == typeof(ElementId)) return (T)(object)ElementId.InvalidElementId;
            return default(T);
        }

        public T Get<T>(Field field, ForgeTypeId unitTypeId)
        {
            Check<T>(field, unitTypeId);
            double internalValue = m_values.TryGetValue(field.FieldName, out var v) ? (double)v : 0.0;
            return (T)(object)UnitUtils.ConvertFromInternalUnits(internalValue, unitTypeId);
        }
    }
}
