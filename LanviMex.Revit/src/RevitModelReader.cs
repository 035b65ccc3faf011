using Autodesk.Revit.DB;
using LanviMex.Core.Issues;

namespace LanviMex.Revit;

/// <summary>
/// Copies what the wizard, the preflight checks and the review check need out of the live model
/// into a plain snapshot, so that the core works without the Revit API and on a single moment of
/// the model.
/// </summary>
public static class RevitModelReader
{
    public static ModelSnapshot Read(Document doc)
    {
        var model = ReadForReviewCheck(doc);
        var info = doc.ProjectInformation;
        model.ProjectNumber = info?.Number ?? "";
        model.ProjectName = info?.Name ?? "";
        model.PerSheetNumbering = PerSheet(doc);

        model.Sequences = RevisionNumberingSequence.GetAllRevisionNumberingSequences(doc)
            .Select(id => doc.GetElement(id)).OfType<RevisionNumberingSequence>()
            .Select(s => new SequenceInfo { Id = s.Id.Value, Name = s.Name })
            .ToList();

        // A cloud counts for the sheet it is drawn on, which is what the preflight's "clouds left
        // out" warning is about.
        var cloudsBySheet = new FilteredElementCollector(doc).OfClass(typeof(RevisionCloud)).Cast<RevisionCloud>()
            .ToLookup(c => c.OwnerViewId.Value, c => c.RevisionId.Value);

        // Sorted by number, the order people find sheets in; the collector's order is the ids'.
        foreach (var sheet in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                     .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase))
        {
            var sheetInfo = new SheetInfo
            {
                Id = sheet.Id.Value,
                IsPlaceholder = sheet.IsPlaceholder,
                UniqueId = sheet.UniqueId,
                Number = sheet.SheetNumber,
                Name = sheet.Name,
                CloudRevisionIds = cloudsBySheet[sheet.Id.Value].Distinct().ToList(),
                OwnedByOtherUser = OwnerIfOther(doc, sheet.Id)!,
            };
            foreach (var revisionId in sheet.GetAllRevisionIds())
            {
                sheetInfo.RevisionIds.Add(revisionId.Value);
                sheetInfo.RevisionCodes[revisionId.Value] = sheet.GetRevisionNumberOnSheet(revisionId) ?? "";
            }
            var current = sheet.GetCurrentRevision();
            sheetInfo.CurrentRevisionId = current == ElementId.InvalidElementId ? null : current.Value;
            // Only text parameters with a value; a required field is checked by name, ignoring case.
            foreach (var parameter in sheet.GetOrderedParameters())
            {
                if (parameter.StorageType == StorageType.String && parameter.HasValue)
                    sheetInfo.Fields[parameter.Definition.Name] = parameter.AsString() ?? "";
            }
            model.Sheets.Add(sheetInfo);
        }

        model.SheetSets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>()
            .Select(set => new SheetSetInfo
            {
                Name = set.Name,
                SheetIds = set.Views.OfType<ViewSheet>().Select(v => v.Id.Value).ToList(),
            })
            .ToList();

        model.DwgExportSetups = BaseExportOptions.GetPredefinedSetupNames(doc).ToList();
        model.Binding = ProjectBindingStorage.Read(doc)!;
        return model;
    }

    /// <summary>
    /// Only what ReviewCheck and ReviewSync.MarkIssued use, because this runs on every model that
    /// opens and must stay quick.
    /// </summary>
    public static ModelSnapshot ReadForReviewCheck(Document doc)
    {
        var model = new ModelSnapshot
        {
            Title = doc.Title ?? "",
            PathName = doc.PathName ?? "",
            // Only a workshared model has a central model; a detached or local-only one gives none.
            CentralPath = doc.IsWorkshared && doc.GetWorksharingCentralModelPath() is { } central
                ? ModelPathUtils.ConvertModelPathToUserVisiblePath(central)
                : "",
        };

        // Revit's RevisionNumber throws when numbering is per sheet, as a revision then has no one
        // code; the sheets' own codes are read instead.
        var perSheet = PerSheet(doc);
        var order = 0;
        foreach (var id in Revision.GetAllRevisionIds(doc))
        {
            if (doc.GetElement(id) is not Revision revision)
                continue;
            var sequence = revision.RevisionNumberingSequenceId;
            model.Revisions.Add(new RevisionInfo
            {
                Id = id.Value,
                Order = order++,
                UniqueId = revision.UniqueId,
                Description = revision.Description ?? "",
                Date = revision.RevisionDate ?? "",
                Code = perSheet ? "" : revision.RevisionNumber ?? "",
                Issued = revision.Issued,
                SequenceId = sequence == ElementId.InvalidElementId ? null : sequence.Value,
                OwnedByOtherUser = OwnerIfOther(doc, id)!,
            });
        }
        return model;
    }

    private static bool PerSheet(Document doc) =>
        RevisionSettings.GetRevisionSettings(doc).RevisionNumbering == RevisionNumbering.PerSheet;

    /// <summary>
    /// The user who has the element checked out, when that is someone else; null otherwise, and
    /// always null in a model that is not workshared.
    /// </summary>
    private static string? OwnerIfOther(Document doc, ElementId id)
    {
        if (!doc.IsWorkshared || WorksharingUtils.GetCheckoutStatus(doc, id) != CheckoutStatus.OwnedByOtherUser)
            return null;
        var owner = WorksharingUtils.GetWorksharingTooltipInfo(doc, id).Owner;
        return string.IsNullOrEmpty(owner) ? "another user" : owner;
    }
}
