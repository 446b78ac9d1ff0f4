// Stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage: Schema, SchemaBuilder, Field, FieldBuilder, Entity, AccessLevel, ExtensibleStorageFilter): session-wide schemas and per-element entities of simple fields.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel
    {
        Public = 1,
        Application = 3,
    }

    public class Field : APIObject
    {
        internal Field(Schema schema, string fieldName, Type valueType) { Schema = schema; FieldName = fieldName; ValueType = valueType; }

        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public class FieldBuilder : APIObject
    {
        internal FieldBuilder(string fieldName, Type valueType) { FieldName = fieldName; ValueType = valueType; }

        internal string FieldName { get; }
        internal Type ValueType { get; }
    }

    public class Schema : APIObject
    {
        private static readonly Dictionary<Guid, Schema> Registry = new();
        private readonly List<Field> fields = new();

        internal Schema(Guid guid, string name, IEnumerable<FieldBuilder> fieldBuilders)
        {
            GUID = guid;
            SchemaName = name;
            foreach (FieldBuilder f in fieldBuilders) fields.Add(new Field(this, f.FieldName, f.ValueType));
        }

        public Guid GUID { get; }
        public string SchemaName { get; }

        public Field? GetField(string fieldName) => fields.FirstOrDefault(f => f.FieldName == fieldName);

        public static Schema? Lookup(Guid guid) { lock (Registry) return Registry.TryGetValue(guid, out Schema? s) ? s : null; }

        internal static Schema Register(Schema schema)
        {
            lock (Registry)
            {
                if (Registry.ContainsKey(schema.GUID)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                Registry[schema.GUID] = schema;
            }
            return schema;
        }
    }

    public class SchemaBuilder : APIObject
    {
        private readonly Guid guid;
        private readonly List<FieldBuilder> fields = new();
        private string name = string.Empty;

        public SchemaBuilder(Guid guid) { this.guid = guid; }

        public SchemaBuilder SetSchemaName(string schemaName) { name = schemaName; return this; }
        /// <summary>
        /// The access level is ignored here and at the write level below, where Revit enforces read
        /// and write access by the vendor or application that owns the schema.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel accessLevel) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel accessLevel) => this;

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            var builder = new FieldBuilder(fieldName, fieldType);
            fields.Add(builder);
            return builder;
        }

        public Schema Finish() => Schema.Register(new Schema(guid, name, fields));
    }

    public class Entity : APIObject
    {
        private readonly Dictionary<string, object?> values = new();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Entity(Guid schemaGuid) { Schema = Schema.Lookup(schemaGuid); }
        internal Entity(Entity other) { Schema = other.Schema; foreach (var kv in other.values) values[kv.Key] = kv.Value; }

        public Schema? Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValid() => Schema is not null;

        public T Get<T>(Field field) => Get<T>(field.FieldName);
        /// <summary>
        /// The stored value is returned as it is, with no unit conversion, where Revit requires the
        /// overload that takes a unit for fields holding doubles.
        /// </summary>
        public T Get<T>(string fieldName)
        {
            if (Schema?.GetField(fieldName) is null) throw new Autodesk.Revit.Exceptions.ArgumentException("The field " + fieldName + " is not in the schema.");
            return values.TryGetValue(fieldName, out object? v) && v is T t ? t : default!;
        }

        public void Set<T>(Field field, T value) => Set(field.FieldName, value);
        public void Set<T>(string fieldName, T value)
        {
            Field? field = Schema?.GetField(fieldName) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The field " + fieldName + " is not in the schema.");
            if (value is not null && !field.ValueType.IsInstanceOfType(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The value does not match the field's type.");
            values[fieldName] = value;
        }
    }

    public class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid schemaGuid;

        public ExtensibleStorageFilter(Guid schemaGuid, bool inverted = false) : base(inverted) { this.schemaGuid = schemaGuid; }

        protected override bool Test(Element element) => element.GetEntitySchemaGuids().Contains(schemaGuid);
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;

    public partial class Element
    {
        private Dictionary<Guid, Entity>? entities;

        public Entity GetEntity(Schema schema) =>
            entities is not null && entities.TryGetValue(schema.GUID, out Entity? e) ? new Entity(e) : new Entity();

        // Stores a copy, as Revit does; undone on roll back.
        public void SetEntity(Entity entity)
        {
            entities ??= new Dictionary<Guid, Entity>();
            Guid key = entity.SchemaGUID;
            bool had = entities.TryGetValue(key, out Entity? old);
            Document.Track(() => { if (had) entities[key] = old!; else entities.Remove(key); });
            entities[key] = new Entity(entity);
        }

        public bool DeleteEntity(Schema schema)
        {
            if (entities is null || !entities.TryGetValue(schema.GUID, out Entity? old)) return false;
            Document.Track(() => entities[schema.GUID] = old);
            return entities.Remove(schema.GUID);
        }

        public IList<Guid> GetEntitySchemaGuids() => entities?.Keys.ToList() ?? new List<Guid>();
    }
}
