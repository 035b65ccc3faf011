// A stand-in for Revit's API (Document, Application, ControlledApplication, DocumentOpened), not
// Autodesk code. A "model" is a plain JSON file, opened with Application.OpenDocumentFile and written
// back by Document.Save. Its format (every member optional; names are matched ignoring case):
//
// {
//   "title": "Tower",                 // Document.Title; else the file name without its extension
//   "workshared": true, "centralPath": "//server/models/Tower.rvt",
//   "familyDocument": false, "linked": false,
//   "projectNumber": "P-1001", "projectName": "Tower Block",
//   "perSheetNumbering": false,       // revision numbers per sheet rather than per project
//   "sequences": [ { "id": 10, "name": "Numeric", "numberType": "Numeric" },        // or "Alphanumeric", "None"
//                  { "id": 11, "name": "Letters", "numberType": "Alphanumeric" } ],
//   "revisions": [ { "id": 20, "uniqueId": "rev-a", "description": "For comment", "date": "2025-01-10",
//                    "issued": true, "issuedBy": "ann", "issuedTo": "", "sequenceId": 10,
//                    "checkedOutBy": "bob", "updatesStatus": "UpdatedInCentral" } ],   // in Revit's order
//   "sheets": [ { "id": 30, "uniqueId": "sheet-a101", "number": "A-101", "name": "Plans", "placeholder": false,
//                 "parameters": { "Drawn By": "AN" }, "additionalRevisionIds": [20],
//                 "clouds": [ { "id": 31, "revisionId": 20 } ], "checkedOutBy": "" } ],
//   "sheetSets": [ { "id": 40, "name": "All plans", "sheetIds": [30] } ],
//   "dwgExportSetups": [ "Standard" ],
//   "dataStorage": [ { "id": 50, "entities": [ { "schema": "6a0e2b4c-...", "schemaName": "Binding",
//                      "vendorId": "LanviMex", "fields": { "ProjectId": "p1" } } ] } ]
// }
//
// Any element may carry "checkedOutBy" (the user who has it checked out; the current user is
// Application.Username), "updatesStatus" (a ModelUpdatesStatus name) and "entities". Missing ids and
// unique ids are filled in when the model opens and written on Save. The file's own path is the
// document's PathName. Stored entities keep their field values as text.
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Ex = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB
{
#pragma warning disable CS0649 // the model's fields are filled from its file
    internal class ElementData
    {
        [JsonPropertyOrder(-2)] public long Id;
        [JsonPropertyOrder(-1)] public string? UniqueId;
        public string? CheckedOutBy;
        public ModelUpdatesStatus? UpdatesStatus;
        public List<EntityData>? Entities;
    }

    internal sealed class EntityData
    {
        public Guid Schema;
        public string SchemaName = "";
        public string? VendorId;
        public Dictionary<string, string?> Fields = [];
    }

    internal sealed class SequenceData : ElementData { public string Name = ""; public RevisionNumberType NumberType = RevisionNumberType.Numeric; }
    internal sealed class RevisionData : ElementData
    {
        public string Description = "", Date = "", IssuedBy = "";
        public bool Issued;
        public long? SequenceId;
    }
    internal sealed class CloudData : ElementData { public long RevisionId; }
    internal sealed class SheetData : ElementData
    {
        public string Number = "", Name = "";
        public bool Placeholder;
        public Dictionary<string, string> Parameters = [];
        public List<long> AdditionalRevisionIds = [];
        public List<CloudData> Clouds = [];
    }
    internal sealed class SheetSetData : ElementData { public string Name = ""; public List<long> SheetIds = []; }
    internal sealed class StorageData : ElementData { }

    internal sealed class ModelData
    {
        public string? Title, CentralPath;
        public bool Workshared, FamilyDocument, Linked, PerSheetNumbering;
        public string ProjectNumber = "", ProjectName = "";
        public ElementData? ProjectInformation;
        public List<SequenceData> Sequences = [];
        public List<RevisionData> Revisions = [];
        public List<SheetData> Sheets = [];
        public List<SheetSetData> SheetSets = [];
        public List<string> DwgExportSetups = [];
        public List<StorageData> DataStorage = [];

        internal static readonly JsonSerializerOptions Json = new()
        {
            IncludeFields = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = true,
            ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() },
        };

        public ModelData Clone() => JsonSerializer.Deserialize<ModelData>(JsonSerializer.Serialize(this, Json), Json)!;
    }

#pragma warning restore CS0649

    public class Document
    {
        internal ModelData Data;
        internal Transaction? OpenTransaction;
        internal readonly List<TransactionGroup> Groups = [];
        internal PrintRange PrintRange = PrintRange.Current;
        internal readonly InSessionViewSheetSet InSessionSet = new();
        private long _nextId;

        internal Document(Application application, string path, ModelData data)
        {
            Application = application;
            PathName = path;
            Data = data;
            Data.ProjectInformation ??= new ElementData();
            _nextId = Math.Max(1000, AllData().Max(e => e.Id) + 1);
            foreach (var e in AllData())
            {
                if (e.Id <= 0) e.Id = NextId();
                e.UniqueId ??= StableUniqueId(e.Id);
                // A model's stored entities make their schemas known to the session, as in Revit.
                foreach (var entity in e.Entities ?? []) Schema.RegisterFromModel(entity);
            }
        }

        public Application Application { get; }
        public string PathName { get; }
        public string Title => Data.Title ?? Path.GetFileNameWithoutExtension(PathName);
        public bool IsFamilyDocument => Data.FamilyDocument;
        public bool IsLinked => Data.Linked;
        public bool IsWorkshared => Data.Workshared;
        public bool IsValidObject { get; private set; } = true;
        public bool IsModified { get; private set; }
        public ProjectInfo ProjectInformation => new(this, Data.ProjectInformation!.Id);
        public PrintManager PrintManager => new(this);

        /// <summary>Null for a model that is not workshared.</summary>
        public ModelPath? GetWorksharingCentralModelPath() => IsWorkshared ? new ModelPath(Data.CentralPath ?? PathName) : null;

        // Revit's API carries no nullable annotations, so callers cast and test the result as they
        // see fit; these members are left unannotated to match.
#nullable disable annotations
        public Element GetElement(ElementId id) => Find(id.Value) is { } d ? Wrap(d) : null;
#nullable restore annotations

        /// <summary>Writes a valid PDF, one page per sheet naming it; a renderer is not rebuilt.</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            var sheets = Printable(folder, viewIds);
            // Only the combined form, the one the add-in uses: a page per sheet in FileName.pdf.
            if (!options.Combine) throw new Ex.ArgumentException("The stand-in exports combined PDFs only.");
            Pdf.Write(System.IO.Path.Combine(folder, (options.FileName ?? Title) + ".pdf"), sheets.Select(PageOf));
            return true;
        }

        /// <summary>Writes one placeholder DWG per sheet, named as Revit names them.</summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            foreach (var s in Printable(folder, views))
                File.WriteAllText(System.IO.Path.Combine(folder, Safe(name + "-Sheet - " + s.SheetNumber + " - " + s.Name) + ".dwg"),
                    "AC1032 placeholder DWG written by the Revit API stand-in for sheet " + s.SheetNumber + " " + s.Name + "\n");
            return true;
        }

        public bool Save()
        {
            if (OpenTransaction is not null || Groups.Count > 0)
                throw new Ex.InvalidOperationException("The document cannot be saved while a transaction or transaction group is open.");
            File.WriteAllText(PathName, JsonSerializer.Serialize(Data, ModelData.Json));
            IsModified = false;
            return true;
        }

        public bool Close(bool saveModified = true)
        {
            if (OpenTransaction is not null || Groups.Count > 0)
                throw new Ex.InvalidOperationException("The document cannot be closed while a transaction or transaction group is open.");
            if (saveModified && IsModified) Save();
            IsValidObject = false;
            Application.OpenDocuments.Remove(this);
            return true;
        }

        // ---- the in-memory model behind the element handles ----

        internal sealed record Snapshot(ModelData Data, bool Modified);
        internal Snapshot Take() => new(Data.Clone(), IsModified);
        internal void Restore(Snapshot s) { Data = s.Data.Clone(); IsModified = s.Modified; }

        /// <summary>Every change goes through here: outside a transaction, or to an element someone else has checked out, it throws.</summary>
        internal void Changing(ElementData? element)
        {
            if (!IsValidObject) throw new Ex.InvalidObjectException("The document is closed.");
            if (OpenTransaction is null)
                throw new Ex.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
            if (IsWorkshared && element?.CheckedOutBy is { Length: > 0 } owner && owner != Application.Username)
                throw new Ex.InvalidOperationException("The element is checked out by " + owner + ".");
            IsModified = true;
        }

        internal long NextId() => _nextId++;
        internal static string NewUniqueId(long id) => Guid.NewGuid() + "-" + id.ToString("x8");
        private string StableUniqueId(long id) =>
            new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Title + "/" + id))) + "-" + id.ToString("x8");

        internal IEnumerable<ElementData> AllData() =>
            new[] { Data.ProjectInformation! }.Concat(Data.Sequences).Concat(Data.Revisions).Concat(Data.Sheets)
                .Concat(Data.Sheets.SelectMany(s => s.Clouds)).Concat(Data.SheetSets).Concat(Data.DataStorage);

        internal ElementData? Find(long id) => AllData().FirstOrDefault(e => e.Id == id);

        internal Element Wrap(ElementData d) => d switch
        {
            SheetData => new ViewSheet(this, d.Id),
            RevisionData => new Revision(this, d.Id),
            SequenceData => new RevisionNumberingSequence(this, d.Id),
            CloudData => new RevisionCloud(this, d.Id),
            SheetSetData => new ViewSheetSet(this, d.Id),
            StorageData => new DataStorage(this, d.Id),
            _ => new ProjectInfo(this, d.Id),
        };

        internal bool PerSheetNumbering => Data.PerSheetNumbering;
        internal SequenceData? SequenceOf(RevisionData r) => Data.Sequences.FirstOrDefault(s => s.Id == r.SequenceId);

        /// <summary>A revision's number is its place among the revisions of its sequence in <paramref name="among"/>.</summary>
        internal string NumberOf(RevisionData r, IEnumerable<RevisionData> among)
        {
            var seq = SequenceOf(r);
            if (seq is null || seq.NumberType == RevisionNumberType.None) return "";
            var n = among.Where(x => x.SequenceId == r.SequenceId).TakeWhile(x => x.Id != r.Id).Count() + 1;
            if (seq.NumberType == RevisionNumberType.Numeric) return n.ToString();
            var letters = "";
            for (; n > 0; n = (n - 1) / 26) letters = (char)('A' + (n - 1) % 26) + letters;
            return letters;
        }

        private List<ViewSheet> Printable(string folder, ICollection<ElementId> ids)
        {
            if (!Directory.Exists(folder)) throw new Ex.ArgumentException("The folder does not exist: " + folder);
            if (ids.Count == 0) throw new Ex.ArgumentException("A non-empty list of views must be provided.");
            var sheets = ids.Select(id => GetElement(id) as ViewSheet).ToList();
            if (sheets.Any(s => s is null || s.IsPlaceholder))
                throw new Ex.ArgumentException("Some of the views are not printable (exportable).");
            return sheets!;
        }

        private string[] PageOf(ViewSheet s)
        {
            var current = s.GetCurrentRevision();
            return ["Sheet " + s.SheetNumber + " - " + s.Name,
                    "Revision " + (current == ElementId.InvalidElementId ? "-" : s.GetRevisionNumberOnSheet(current)),
                    "Project " + Data.ProjectNumber + " " + Data.ProjectName, "Model " + Title,
                    "Printed by the Revit API stand-in (a placeholder, not a drawing)"];
        }

        private static string Safe(string name) =>
            string.Concat(name.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) || c is '\\' or ':' ? '_' : c));
    }

    /// <summary>The smallest valid PDF: Helvetica text lines, one page per sheet.</summary>
    internal static class Pdf
    {
        public static void Write(string path, IEnumerable<string[]> pages)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<int>();
            foreach (var lines in pages)
            {
                var text = "BT /F1 16 Tf 20 TL 60 520 Td" + string.Concat(lines.Select(l => " (" + Escape(l) + ") ' ")) + "ET";
                objects.Add("<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /Font << /F1 3 0 R >> >> /Contents " + objects.Count + " 0 R >>");
                kids.Add(objects.Count);
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids.Select(k => k + " 0 R")) + "] /Count " + kids.Count + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        // ASCII only, so that character offsets are byte offsets.
        private static string Escape(string s) =>
            string.Concat(s.Select(c => c is '(' or ')' or '\\' ? "\\" + c : c is >= ' ' and <= '~' ? c.ToString() : "?"));
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpenedEventArgs(Document document) : EventArgs
    {
        public Document Document { get; } = document;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        internal ControlledApplication(Application application) { Application = application; }
        internal Application Application { get; }
        public event EventHandler<DocumentOpenedEventArgs>? DocumentOpened;

        // As in Revit, a failing handler is reported and does not stop the model opening.
        internal void RaiseOpened(Document doc)
        {
            foreach (var handler in DocumentOpened?.GetInvocationList() ?? [])
                try { ((EventHandler<DocumentOpenedEventArgs>)handler)(Application, new DocumentOpenedEventArgs(doc)); }
                catch (Exception e) { Console.Error.WriteLine("DocumentOpened handler failed: " + e.Message); }
        }
    }

    public class Application
    {
        /// <summary>Host only: a session of the stand-in, with the user name that ownership is checked against.</summary>
        public Application(string? username = null)
        {
            Username = username ?? Environment.UserName;
            ControlledApplication = new ControlledApplication(this);
        }

        internal ControlledApplication ControlledApplication { get; }
        internal List<Document> OpenDocuments { get; } = [];
        public string VersionName => "Autodesk Revit 2025";
        public string Username { get; }

        /// <summary>Opens a model file (see the format above) and raises DocumentOpened; a model already open is returned as it is.</summary>
        public Document OpenDocumentFile(string modelPath)
        {
            var path = Path.GetFullPath(modelPath);
            var open = OpenDocuments.FirstOrDefault(d => d.PathName == path);
            if (open is not null) return open;
            if (!File.Exists(path)) throw new Ex.FileNotFoundException("The model file does not exist: " + path);
            var data = JsonSerializer.Deserialize<ModelData>(File.ReadAllText(path), ModelData.Json)
                ?? throw new Ex.ArgumentException("The model file is empty: " + path);
            var doc = new Document(this, path, data);
            OpenDocuments.Add(doc);
            ControlledApplication.RaiseOpened(doc);
            return doc;
        }
    }
}
