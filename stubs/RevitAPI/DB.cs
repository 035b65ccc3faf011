// A stand-in for Revit's API (Autodesk.Revit.DB and Autodesk.Revit.Exceptions), written from what
// the LanviMex add-in calls, under the names Revit gives them. It is not Autodesk code: elements are
// thin handles on the in-memory model of Model.cs, so a roll-back that restores the model restores
// what every handle reads.
using System.Collections;
using Autodesk.Revit.DB.ExtensibleStorage;
using Ex = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.Exceptions
{
    // As in Revit, these derive from SystemException, not from the System exceptions of the same
    // name, so a catch of System.ArgumentException does not catch Revit's.
    public class ApplicationException(string message) : SystemException(message);
    public class ArgumentException(string message) : ApplicationException(message);
    public class InvalidOperationException(string message) : ApplicationException(message);
    public class ModificationOutsideTransactionException(string message) : InvalidOperationException(message);
    public class InvalidObjectException(string message) : InvalidOperationException(message);
    public class FileNotFoundException(string message) : ApplicationException(message);
}

namespace Autodesk.Revit.DB
{
    /// <summary>Compares by value, as Revit's does, so it can key a dictionary.</summary>
    public sealed class ElementId(long id) : IEquatable<ElementId>
    {
        public static ElementId InvalidElementId { get; } = new(-1);
        public long Value { get; } = id;
        public bool Equals(ElementId? other) => other is not null && other.Value == Value;
        public override bool Equals(object? obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId? a, ElementId? b) => a?.Value == b?.Value;
        public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public class Element
    {
        internal Element(Document document, long id) { Document = document; Id = new ElementId(id); }
        public Document Document { get; }
        public ElementId Id { get; }
        /// <summary>An element rolled back out of existence, or of a closed model, is no longer valid.</summary>
        public bool IsValidObject => Document.IsValidObject && Document.Find(Id.Value) is not null;
        internal ElementData D => (Document.IsValidObject ? Document.Find(Id.Value) : null)
            ?? throw new Ex.InvalidObjectException("The referenced object is not valid, possibly because it has been deleted from the database, or its creation was undone.");
        public string UniqueId => D.UniqueId!;
        /// <summary>
        /// Elements that don't override it have an empty name in this stub; in Revit every element
        /// reports its own name.
        /// </summary>
        public virtual string Name => "";
        /// <summary>
        /// Any element but a sheet gives an empty list in this stub, whereas Revit returns the
        /// element's parameters.
        /// </summary>
        public virtual IList<Parameter> GetOrderedParameters() => [];
        internal void Changing() => Document.Changing(D);

        /// <summary>An invalid Entity when the element holds none of that schema.</summary>
        public Entity GetEntity(Schema schema)
        {
            var stored = D.Entities?.FirstOrDefault(e => e.Schema == schema.GUID);
            return stored is null ? new Entity() : Entity.FromData(schema, stored);
        }

        public void SetEntity(Entity entity)
        {
            if (!entity.IsValid()) throw new Ex.ArgumentException("The entity is not valid.");
            Changing();
            var list = D.Entities ??= [];
            list.RemoveAll(e => e.Schema == entity.SchemaGUID);
            list.Add(entity.ToData());
        }
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition(string name) { public string Name { get; } = name; }

    /// <summary>Only text parameters are modelled: the sheet's own number and name and the model file's parameters.</summary>
    public class Parameter(string name, Func<string?> read)
    {
        public Definition Definition { get; } = new(name);
        public StorageType StorageType => StorageType.String;
        public bool HasValue => read() is not null;
        public string? AsString() => read();
    }

    public class View : Element { internal View(Document d, long id) : base(d, id) { } }

    public class ViewSheet : View
    {
        internal ViewSheet(Document d, long id) : base(d, id) { }
        private SheetData S => (SheetData)D;
        public string SheetNumber => S.Number;
        public override string Name => S.Name;
        public bool IsPlaceholder => S.Placeholder;

        public override IList<Parameter> GetOrderedParameters() =>
            [new("Sheet Number", () => S.Number), new("Sheet Name", () => S.Name),
             .. S.Parameters.Keys.Select(k => new Parameter(k, () => S.Parameters.GetValueOrDefault(k)))];

        public IList<ElementId> GetAdditionalRevisionIds() => S.AdditionalRevisionIds.Select(i => new ElementId(i)).ToList();

        public void SetAdditionalRevisionIds(ICollection<ElementId> revisionIds)
        {
            if (revisionIds.Any(i => Document.Find(i.Value) is not RevisionData))
                throw new Ex.ArgumentException("One or more of the ids is not a Revision.");
            Changing();
            S.AdditionalRevisionIds = revisionIds.Select(i => i.Value).Distinct().ToList();
        }

        /// <summary>Its additional revisions plus those of the clouds on it, in the model's revision order.</summary>
        public IList<ElementId> GetAllRevisionIds() => Shown().Select(r => new ElementId(r.Id)).ToList();

        private List<RevisionData> Shown()
        {
            var s = S;
            return Document.Data.Revisions.Where(r => s.AdditionalRevisionIds.Contains(r.Id)
                || s.Clouds.Any(c => c.RevisionId == r.Id)).ToList();
        }

        /// <summary>Null when the sheet does not show the revision.</summary>
        public string? GetRevisionNumberOnSheet(ElementId revisionId)
        {
            if (Document.Find(revisionId.Value) is not RevisionData r)
                throw new Ex.ArgumentException("revisionId is not a valid Revision.");
            var shown = Shown();
            if (!shown.Contains(r)) return null;
            return Document.NumberOf(r, Document.PerSheetNumbering ? shown : Document.Data.Revisions);
        }

        /// <summary>The latest numbered revision the sheet shows, or InvalidElementId.</summary>
        public ElementId GetCurrentRevision()
        {
            var last = Shown().LastOrDefault(r => Document.SequenceOf(r)?.NumberType is RevisionNumberType.Numeric or RevisionNumberType.Alphanumeric);
            return last is null ? ElementId.InvalidElementId : new ElementId(last.Id);
        }
    }

    public enum RevisionNumberType { None, Numeric, Alphanumeric }
    public enum RevisionNumbering { PerSheet, PerProject }

    public class RevisionSettings
    {
        private readonly Document _doc;
        private RevisionSettings(Document doc) { _doc = doc; }
        public static RevisionSettings GetRevisionSettings(Document document) => new(document);
        public RevisionNumbering RevisionNumbering => _doc.PerSheetNumbering ? RevisionNumbering.PerSheet : RevisionNumbering.PerProject;
    }

    public class RevisionNumberingSequence : Element
    {
        internal RevisionNumberingSequence(Document d, long id) : base(d, id) { }
        public override string Name => ((SequenceData)D).Name;
        public static IList<ElementId> GetAllRevisionNumberingSequences(Document document) =>
            document.Data.Sequences.Select(s => new ElementId(s.Id)).ToList();
    }

    public class Revision : Element
    {
        internal Revision(Document d, long id) : base(d, id) { }
        private RevisionData R => (RevisionData)D;

        /// <summary>Added last in the revision order, numbered by the model's first sequence.</summary>
        public static Revision Create(Document document)
        {
            document.Changing(null);
            var id = document.NextId();
            document.Data.Revisions.Add(new RevisionData
            {
                Id = id, UniqueId = Document.NewUniqueId(id), SequenceId = document.Data.Sequences.FirstOrDefault()?.Id,
                UpdatesStatus = ModelUpdatesStatus.NotYetInCentral,
            });
            return new Revision(document, id);
        }

        /// <summary>All revisions, in the order Revit lists them.</summary>
        public static IList<ElementId> GetAllRevisionIds(Document document) =>
            document.Data.Revisions.Select(r => new ElementId(r.Id)).ToList();

        public string Description { get => R.Description; set { Editing(); R.Description = value; } }
        public string RevisionDate { get => R.Date; set { Editing(); R.Date = value; } }
        public string IssuedBy { get => R.IssuedBy; set { Editing(); R.IssuedBy = value; } }
        public bool Issued { get => R.Issued; set { Changing(); R.Issued = value; } }

        public ElementId RevisionNumberingSequenceId
        {
            get => R.SequenceId is long s ? new ElementId(s) : ElementId.InvalidElementId;
            set
            {
                if (Document.Find(value.Value) is not SequenceData)
                    throw new Ex.ArgumentException("The id is not a RevisionNumberingSequence.");
                Editing();
                R.SequenceId = value.Value;
            }
        }

        /// <summary>Only numbered per project; per sheet, ask the sheet.</summary>
        public string RevisionNumber => Document.PerSheetNumbering
            ? throw new Ex.InvalidOperationException("This operation is not valid for when the revision numbering is per sheet.")
            : Document.NumberOf(R, Document.Data.Revisions);

        // An issued revision is locked, as in Revit: unmark it to edit it.
        private void Editing()
        {
            if (R.Issued) throw new Ex.InvalidOperationException("This Revision has already been issued.");
            Changing();
        }
    }

    public class RevisionCloud : Element
    {
        internal RevisionCloud(Document d, long id) : base(d, id) { }
        public ElementId RevisionId => new(((CloudData)D).RevisionId);
        /// <summary>The sheet the cloud is drawn on.</summary>
        public ElementId OwnerViewId => new(Document.Data.Sheets.First(s => s.Clouds.Contains(D)).Id);
    }

    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document d, long id) : base(d, id) { }
        public string Number => Document.Data.ProjectNumber;
        public override string Name => Document.Data.ProjectName;
    }

    public class ViewSet : IEnumerable<View>
    {
        private readonly List<View> _views = [];
        public bool Insert(View view) { if (_views.Any(v => v.Id == view.Id)) return false; _views.Add(view); return true; }
        public IEnumerator<View> GetEnumerator() => _views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The elements a failed command names; the add-in never fills it.</summary>
    public class ElementSet { }

    public interface IViewSheetSet { ViewSet Views { get; set; } }

    /// <summary>The unnamed set that printing works on until it is saved under a name.</summary>
    public class InSessionViewSheetSet : IViewSheetSet { public ViewSet Views { get; set; } = new(); }

    public class ViewSheetSet : Element, IViewSheetSet
    {
        internal ViewSheetSet(Document d, long id) : base(d, id) { }
        public override string Name => ((SheetSetData)D).Name;
        public ViewSet Views
        {
            get
            {
                var set = new ViewSet();
                foreach (var id in ((SheetSetData)D).SheetIds)
                    if (Document.GetElement(new ElementId(id)) is View v) set.Insert(v);
                return set;
            }
            set { Changing(); ((SheetSetData)D).SheetIds = value.Select(v => v.Id.Value).ToList(); }
        }
    }

    public enum PrintRange { Current, Visible, Select }

    public class PrintManager
    {
        private readonly Document _doc;
        internal PrintManager(Document doc) { _doc = doc; }
        public PrintRange PrintRange { get => _doc.PrintRange; set => _doc.PrintRange = value; }
        /// <summary>Only under the Select print range, as in Revit.</summary>
        public ViewSheetSetting ViewSheetSetting => _doc.PrintRange == PrintRange.Select
            ? new ViewSheetSetting(_doc)
            : throw new Ex.InvalidOperationException("The view/sheet set is only available when the print range is Select.");
    }

    public class ViewSheetSetting
    {
        private readonly Document _doc;
        internal ViewSheetSetting(Document doc) { _doc = doc; }
        public IViewSheetSet CurrentViewSheetSet => _doc.InSessionSet;

        /// <summary>Stores the current set's views as a new named sheet set; a name in use is refused.</summary>
        public bool SaveAs(string newName)
        {
            if (string.IsNullOrWhiteSpace(newName)) throw new Ex.ArgumentException("The name of the view sheet set is empty.");
            if (_doc.Data.SheetSets.Any(s => string.Equals(s.Name, newName, StringComparison.OrdinalIgnoreCase)))
                throw new Ex.ArgumentException("A view sheet set named \"" + newName + "\" already exists.");
            _doc.Changing(null);
            var id = _doc.NextId();
            _doc.Data.SheetSets.Add(new SheetSetData
            {
                Id = id, UniqueId = Document.NewUniqueId(id), Name = newName,
                SheetIds = _doc.InSessionSet.Views.Select(v => v.Id.Value).ToList(),
            });
            return true;
        }
    }

    public class BaseExportOptions
    {
        /// <summary>The export setups saved in the model.</summary>
        public static IList<string> GetPredefinedSetupNames(Document document) => document.Data.DwgExportSetups.ToList();
    }

    public class PDFExportOptions : BaseExportOptions
    {
        public string? FileName { get; set; }
        public bool Combine { get; set; }
    }

    /// <summary>
    /// GetPredefinedOptions gives default options for any setup name the model holds; Revit fills
    /// the options it returns from that setup's settings.
    /// </summary>
    public class DWGExportOptions : BaseExportOptions
    {
        public bool MergedViews { get; set; }
        /// <summary>Null when the model has no setup of that name (unannotated, as in Revit).</summary>
#nullable disable annotations
        public static DWGExportOptions GetPredefinedOptions(Document document, string setupName) =>
            document.Data.DwgExportSetups.Contains(setupName) ? new DWGExportOptions() : null;
#nullable restore annotations
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _doc;
        private Type _type = typeof(Element);
        public FilteredElementCollector(Document document) { _doc = document; }
        /// <summary>
        /// Each call replaces the class to match; in Revit a second filter narrows the first.
        /// </summary>
        public FilteredElementCollector OfClass(Type type) { _type = type; return this; }
        /// <summary>
        /// A collector with no OfClass call yields every element in this stub; Revit refuses to
        /// iterate a collector that has no filter applied.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() =>
            _doc.AllData().Select(_doc.Wrap).Where(_type.IsInstanceOfType).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    /// <summary>Takes a snapshot of the model at Start; RollBack (or Dispose while started) restores it.</summary>
    public class Transaction(Document document, string name) : IDisposable
    {
        private TransactionStatus _status;
        private Document.Snapshot? _before;
        public TransactionStatus GetStatus() => _status;

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized) throw new Ex.InvalidOperationException("The transaction has already been started.");
            if (string.IsNullOrWhiteSpace(name)) throw new Ex.InvalidOperationException("A transaction must have a name.");
            if (document.OpenTransaction is not null) throw new Ex.InvalidOperationException("Another transaction is already open in this document.");
            _before = document.Take();
            document.OpenTransaction = this;
            return _status = TransactionStatus.Started;
        }

        /// <summary>
        /// Commit only closes the transaction in this stub; Revit's Commit also regenerates the
        /// model and processes any failures posted during it.
        /// </summary>
        public TransactionStatus Commit() { End(); return _status = TransactionStatus.Committed; }

        public TransactionStatus RollBack()
        {
            End();
            document.Restore(_before!);
            return _status = TransactionStatus.RolledBack;
        }

        private void End()
        {
            if (_status != TransactionStatus.Started) throw new Ex.InvalidOperationException("The transaction has not been started, or has already ended.");
            document.OpenTransaction = null;
        }

        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    /// <summary>Groups transactions: Assimilate or Commit keeps them, RollBack undoes all of them.</summary>
    public class TransactionGroup(Document document, string name) : IDisposable
    {
        private TransactionStatus _status;
        private Document.Snapshot? _before;
        public TransactionStatus GetStatus() => _status;

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized || string.IsNullOrWhiteSpace(name))
                throw new Ex.InvalidOperationException("The transaction group has no name or has already been started.");
            if (document.OpenTransaction is not null) throw new Ex.InvalidOperationException("A transaction group cannot start while a transaction is open.");
            _before = document.Take();
            document.Groups.Add(this);
            return _status = TransactionStatus.Started;
        }

        /// <summary>
        /// Assimilate ends the group just as Commit does in this stub; in Revit it merges the
        /// group's transactions into a single undo entry.
        /// </summary>
        public TransactionStatus Assimilate() => Commit();

        public TransactionStatus Commit() { End(); return _status = TransactionStatus.Committed; }

        public TransactionStatus RollBack()
        {
            End();
            document.Restore(_before!);
            return _status = TransactionStatus.RolledBack;
        }

        private void End()
        {
            if (_status != TransactionStatus.Started) throw new Ex.InvalidOperationException("The transaction group has not been started, or has already ended.");
            if (document.OpenTransaction is not null || document.Groups.LastOrDefault() != this)
                throw new Ex.InvalidOperationException("A transaction or inner group is still open.");
            document.Groups.Remove(this);
        }

        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }
    public enum ModelUpdatesStatus { CurrentWithCentral, NotYetInCentral, DeletedInCentral, UpdatedInCentral }

    public class WorksharingTooltipInfo
    {
        internal WorksharingTooltipInfo(string owner) { Owner = owner; }
        /// <summary>
        /// Only the owner is carried in this stub; Revit's tooltip info also reports the element's
        /// creator and the last user who changed it.
        /// </summary>
        public string Owner { get; }
    }

    /// <summary>Ownership and central status come from each element's checkedOutBy and updatesStatus in the model file.</summary>
    public static class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId)
        {
            var owner = Of(document, elementId).CheckedOutBy ?? "";
            if (!document.IsWorkshared) return CheckoutStatus.OwnedByCurrentUser;
            return owner.Length == 0 ? CheckoutStatus.NotOwned
                : owner == document.Application.Username ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
        }

        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId) =>
            new(Of(document, elementId).CheckedOutBy ?? "");

        public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId) =>
            Of(document, elementId).UpdatesStatus ?? ModelUpdatesStatus.CurrentWithCentral;

        private static ElementData Of(Document document, ElementId id) =>
            document.Find(id.Value) ?? throw new Ex.ArgumentException("The element id is not valid in this document.");
    }

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }
}
