// A stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage), not Autodesk code. Schemas live
// in a registry for the session, as in Revit; a model that opens adds the schemas of its stored
// entities. Simple fields only (string, bool, int, double, Guid), stored in the model as text.
using System.Globalization;
using Ex = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB.ExtensibleStorage;

public enum AccessLevel { Public, Vendor, Application }

public sealed class Field
{
    internal Field(string name, Type valueType) { FieldName = name; ValueType = valueType; }
    public string FieldName { get; }
    public Type ValueType { get; }
}

public sealed class Schema
{
    private static readonly Dictionary<Guid, Schema> Registry = [];

    // Access levels are kept by the builder but not enforced: the stand-in has one caller.
    internal Schema(Guid guid, string name, string? vendorId, List<Field> fields)
    {
        GUID = guid; SchemaName = name; VendorId = vendorId ?? ""; Fields = fields;
    }

    public Guid GUID { get; }
    public string SchemaName { get; }
    public string VendorId { get; }
    internal List<Field> Fields { get; }
    public Field? GetField(string fieldName) => Fields.FirstOrDefault(f => f.FieldName == fieldName);

    public static Schema? Lookup(Guid guid) { lock (Registry) return Registry.GetValueOrDefault(guid); }

    internal static Schema Register(Schema schema)
    {
        lock (Registry)
        {
            if (!Registry.TryAdd(schema.GUID, schema))
                throw new Ex.InvalidOperationException("A schema with GUID " + schema.GUID + " already exists in this session.");
            return schema;
        }
    }

    /// <summary>A schema known only from a stored entity gets text fields of the names stored.</summary>
    internal static void RegisterFromModel(EntityData e)
    {
        lock (Registry)
            Registry.TryAdd(e.Schema, new Schema(e.Schema, e.SchemaName, e.VendorId, e.Fields.Keys.Select(k => new Field(k, typeof(string))).ToList()));
    }
}

/// <summary>
/// This class is empty, so nothing can be set on a field after AddSimpleField. Revit's FieldBuilder
/// offers setters such as SetDocumentation.
/// </summary>
public sealed class FieldBuilder;

public sealed class SchemaBuilder(Guid guid)
{
    private static readonly Type[] Simple = [typeof(string), typeof(bool), typeof(int), typeof(double), typeof(Guid)];
    private readonly List<Field> _fields = [];
    private string _name = "";
    private string? _vendor;
    private AccessLevel _read, _write;

    public SchemaBuilder SetSchemaName(string schemaName) { _name = schemaName; return this; }
    /// <summary>
    /// The documentation text is ignored here. Revit's SchemaBuilder keeps it, and the finished
    /// Schema gives it back as Documentation.
    /// </summary>
    public SchemaBuilder SetDocumentation(string documentation) => this;
    public SchemaBuilder SetReadAccessLevel(AccessLevel level) { _read = level; return this; }
    public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { _write = level; return this; }
    public SchemaBuilder SetVendorId(string vendorId) { _vendor = vendorId; return this; }

    public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
    {
        // Only string, bool, int, double and Guid fields are accepted here. Revit's AddSimpleField
        // also takes other types, such as ElementId and XYZ, which throw in this stub.
        if (!Simple.Contains(fieldType)) throw new Ex.ArgumentException("The stand-in supports no field of type " + fieldType.Name + ".");
        if (_fields.Any(f => f.FieldName == fieldName)) throw new Ex.ArgumentException("The schema already has a field " + fieldName + ".");
        _fields.Add(new Field(fieldName, fieldType));
        return new FieldBuilder();
    }

    public Schema Finish()
    {
        if (_name.Length == 0) throw new Ex.InvalidOperationException("The schema has no name.");
        if ((_read == AccessLevel.Vendor || _write == AccessLevel.Vendor) && string.IsNullOrEmpty(_vendor))
            throw new Ex.InvalidOperationException("A schema with vendor access needs a vendor id.");
        return Schema.Register(new Schema(guid, _name, _vendor, _fields));
    }
}

/// <summary>The values of one schema's fields, read and written by field name.</summary>
public class Entity
{
    private readonly Dictionary<string, object?> _values = [];

    /// <summary>An invalid entity, as GetEntity gives when an element holds none.</summary>
    public Entity() { }
    public Entity(Schema schema) { Schema = schema; }

    public Schema? Schema { get; }
    public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
    public bool IsValid() => Schema is not null;

    public T Get<T>(string fieldName)
    {
        FieldOf(fieldName, typeof(T));
        if (_values.TryGetValue(fieldName, out var v) && v is T t) return t;
        return typeof(T) == typeof(string) ? (T)(object)"" : default!;
    }

    public void Set<T>(string fieldName, T value) => _values[FieldOf(fieldName, typeof(T)).FieldName] = value;

    private Field FieldOf(string name, Type type)
    {
        var field = (Schema ?? throw new Ex.InvalidOperationException("The entity is not valid.")).GetField(name)
            ?? throw new Ex.ArgumentException("The schema has no field " + name + ".");
        if (field.ValueType != type) throw new Ex.ArgumentException("The field " + name + " holds " + field.ValueType.Name + ", not " + type.Name + ".");
        return field;
    }

    internal EntityData ToData() => new()
    {
        Schema = Schema!.GUID, SchemaName = Schema.SchemaName, VendorId = Schema.VendorId.Length == 0 ? null : Schema.VendorId,
        Fields = _values.ToDictionary(kv => kv.Key, kv => kv.Value switch
        {
            null => null,
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            var o => o.ToString(),
        }),
    };

    internal static Entity FromData(Schema schema, EntityData data)
    {
        var entity = new Entity(schema);
        foreach (var (name, text) in data.Fields)
        {
            var type = schema.GetField(name)?.ValueType;
            if (type is null || text is null) continue;
            entity._values[name] = type == typeof(string) ? text
                : type == typeof(Guid) ? Guid.Parse(text)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
        return entity;
    }
}

/// <summary>An element that only holds entities.</summary>
public class DataStorage : Element
{
    internal DataStorage(Document d, long id) : base(d, id) { }

    public static DataStorage Create(Document document)
    {
        document.Changing(null);
        var id = document.NextId();
        document.Data.DataStorage.Add(new StorageData { Id = id, UniqueId = Document.NewUniqueId(id) });
        return new DataStorage(document, id);
    }
}
