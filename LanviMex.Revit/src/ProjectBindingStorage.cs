/*
 * Keeps one project binding per model as an extensible storage entity on a DataStorage element,
 * using a fixed schema of seven string fields. Read returns the fields from the first DataStorage
 * that carries a valid entity of the schema. It returns null when the schema is not registered in
 * the session or when no element carries it. Write reuses that element or creates one, then
 * replaces all seven fields at once. Because it creates elements and sets entities, the caller
 * must have a transaction open.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using LanviMex.Core.Issues;

namespace LanviMex.Revit;

/// <summary>
/// Reads and writes the LanviMex project binding as extensible storage on the model itself, so the
/// project choice follows the file rather than one user's profile.
/// </summary>
public static class ProjectBindingStorage
{
    /// <summary>
    /// The GUID identifies the schema across files and sessions. A different GUID would not find
    /// bindings already stored in models.
    /// </summary>
    private static readonly Guid SchemaId = new("6a0e2b4c-9d17-4f3e-8b52-7c41e9a0d3f8");
    /// <summary>
    /// These names must stay in step with the field-name strings used in Read and Write.
    /// </summary>
    private static readonly string[] Fields =
        ["ServerUrl", "OrganisationId", "OrganisationName", "ProjectId", "ProjectNumber", "ProjectName",
         "BoundModelPath"];
    private const string VendorId = "LanviMex";

    public static ProjectBinding? Read(Document doc)
    {
        // A null result means no entity of this schema can exist in the session yet, so there is
        // nothing to read.
        var schema = Schema.Lookup(SchemaId);
        if (schema is null)
            return null;
        // The first DataStorage with a valid entity wins; any later ones are not looked at.
        foreach (DataStorage store in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>())
        {
            var entity = store.GetEntity(schema);
            if (!entity.IsValid())
                continue;
            return new ProjectBinding
            {
                ServerUrl = entity.Get<string>("ServerUrl"),
                OrganisationId = entity.Get<string>("OrganisationId"),
                OrganisationName = entity.Get<string>("OrganisationName"),
                ProjectId = entity.Get<string>("ProjectId"),
                ProjectNumber = entity.Get<string>("ProjectNumber"),
                ProjectName = entity.Get<string>("ProjectName"),
                BoundModelPath = entity.Get<string>("BoundModelPath"),
            };
        }
        return null;
    }

    public static void Write(Document doc, ProjectBinding binding)
    {
        var schema = GetOrCreateSchema();
        var store = new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>()
            .FirstOrDefault(s => s.GetEntity(schema).IsValid());
        store ??= DataStorage.Create(doc);

        // A new entity is built with every field set, so the stored binding is replaced whole
        // rather than merged.
        var entity = new Entity(schema);
        entity.Set("ServerUrl", binding.ServerUrl);
        entity.Set("OrganisationId", binding.OrganisationId);
        entity.Set("OrganisationName", binding.OrganisationName);
        entity.Set("ProjectId", binding.ProjectId);
        entity.Set("ProjectNumber", binding.ProjectNumber);
        entity.Set("ProjectName", binding.ProjectName);
        entity.Set("BoundModelPath", binding.BoundModelPath);
        store.SetEntity(entity);
    }

    private static Schema GetOrCreateSchema()
    {
        var existing = Schema.Lookup(SchemaId);
        if (existing is not null)
            return existing;

        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName("LanviMexProjectBinding");
        builder.SetDocumentation("The LanviMex project this model issues drawings to.");
        builder.SetReadAccessLevel(AccessLevel.Public);
        // Any add-in can read the binding; only one with the vendor id "LanviMex" can write it.
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        builder.SetVendorId(VendorId);
        foreach (var field in Fields)
            builder.AddSimpleField(field, typeof(string));
        // Finish registers the schema in the session. Later calls find it through Lookup instead
        // of building it again.
        return builder.Finish();
    }
}
