/*
 * Issues a set of Revit sheets as one packet. Execute reads a snapshot of the model and the
 * project's earlier issue records, repeats the blocking preflight checks, makes a unique staging
 * folder and hands over to Run. Run does everything inside one transaction group: one transaction
 * adds the revision to every sheet, and may also save a sheet set and write the project binding.
 * It then refuses sheets already issued at the same code, works out file names, and stages a PDF
 * and optionally a DWG per sheet with hashes in the manifest. Finally it may mark the revision
 * issued, publishes through the destination and assimilates, rolling the group back on any
 * exception and deleting staging at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using LanviMex.Core.Issues;
using LanviMex.Core.Naming;

namespace LanviMex.Revit
{
    /// <summary>
    /// Stamps the sheets and produces issue packets in a Revit model.
    /// Runs on the UI thread under Revit: the revision edits, the PDFs, the
    /// DWGs and the sheet set happen inside a transaction group that is
    /// assimilated only after every artefact has been written and filed.
    /// </summary>
    public sealed class RevitIssueExecutor : IIssueExecutor
    {
        /// <summary>
        /// All reads, transactions and exports go against this one document.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Copied unchanged into the manifest's ToolVersion.
        /// </summary>
        private readonly string _toolVersion;

        public RevitIssueExecutor(Document doc, string toolVersion)
        {
            _doc = doc;
            _toolVersion = toolVersion;
        }

        /// <summary>
        /// Read and preflight failures come back as a failed result, not an exception. Both are
        /// settled before any staging folder or transaction group exists, so nothing in the model
        /// needs undoing on those paths.
        /// </summary>
        public IssueResult Execute(IssuePlan plan, IIssueDestination destination, Action<IssueProgress> progress)
        {
            ModelSnapshot model;
            IReadOnlyList<IssuedSheetRecord> history;
            try
            {
                // Both reads share one catch, so a failure in either gives the same prefixed
                // message.
                model = RevitModelReader.Read(_doc);
                history = destination.ForProject(model.ProjectKey);
            }
            catch (Exception e)
            {
                // Only the exception message is passed on here, not its type name.
                return IssueResult.Failure("LanviMex could not read the model or the record of earlier issues: " + e.Message);
            }

            // Checked again here, against the live model.
            var findings = Preflight.Run(model, plan, history, null)
                                    .Where(r => r.Severity == CheckSeverity.Block)
                                    .ToList();
            // Only Block findings stop the issue. Their messages are joined with single spaces
            // into one failure text.
            if (findings.Count > 0)
            {
                return IssueResult.Failure(string.Join(" ", findings.Select(b => b.Message)));
            }

            // The "N" format gives 32 hex digits without hyphens, so each call stages under its
            // own folder inside the temp path. Run's finally deletes the folder on success and on
            // failure alike.
            string staging = Path.Combine(Path.GetTempPath(), "LanviMex", "staging", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            // Example: with 5 sheets total is 7. Preparing reports 0, the sheets report 1 to 5,
            // filing reports 6 and Done reports 7.
            int total = plan.SheetIds.Count + 2; // sheets, plus preparing the revision and filing the issue

            IssueResult result = Run(plan, destination, model, history, staging, total, progress);

            if (result.Succeeded)
            {
                // A progress bar that cannot be fed must never be the reason
                // a published issue is reported as a failure.
                try { progress(new IssueProgress { Stage = "Done", Done = total, Total = total }); } catch (Exception) { }
            }
            return result;
        }

        private IssueResult Run(IssuePlan plan, IIssueDestination destination, ModelSnapshot model,
                                IReadOnlyList<IssuedSheetRecord> history, string staging, int total,
                                Action<IssueProgress> progress)
        {
            // Each exit through the try either assimilates the group or passes it to RollBack.
            using (var group = new TransactionGroup(_doc, "LanviMex: Issue drawings"))
            {
                group.Start();
                try
                {
                    progress(new IssueProgress { Stage = "Preparing the revision", Done = 0, Total = total });

                    // An id whose element is not a sheet fails the cast. The InvalidCastException
                    // is caught below and reported with its type name.
                    var sheets = plan.SheetIds
                        .Select(id => (ViewSheet)_doc.GetElement(new ElementId(id)))
                        .ToList();

                    bool created = plan.NewRevision != null;
                    // All model edits before export share one transaction. That way the revision
                    // numbers read just after it already include the newly added revision.
                    Revision revision = RevitTransactions.Run(_doc, "LanviMex: Prepare revision", () =>
                    {
                        Revision rev = created ? CreateRevision(plan.NewRevision)
                                               : (Revision)_doc.GetElement(new ElementId(plan.ExistingRevisionId.Value));

                        foreach (ViewSheet sheet in sheets)
                        {
                            AddRevision(sheet, rev);
                        }

                        if (plan.NewSheetSetName != null)
                        {
                            SaveSheetSet(plan.NewSheetSetName, sheets);
                        }

                        // The project binding is written only when it differs
                        // from the one the model already holds.
                        ProjectBinding binding = destination.Binding;
                        // Written when the destination carries a binding that names another
                        // project, or the same project with a different bound model path. With no
                        // destination binding nothing is written.
                        if (binding != null
                            && (!binding.SameProjectAs(model.Binding)
                                || binding.BoundModelPath != model.Binding?.BoundModelPath))
                        {
                            ProjectBindingStorage.Write(_doc, binding);
                        }

                        return rev;
                    });

                    // A sheet showing no number for the revision maps to "". Later the empty code
                    // exempts that sheet from the stale check.
                    var codes = sheets.ToDictionary(s => s.Id,
                        s => s.GetRevisionNumberOnSheet(revision.Id) ?? "");

                    // A sheet is stale when its non-empty code matches, ignoring case, an earlier
                    // record with the same sheet number. Records of this issue are excluded, and
                    // so are those of the issue being resubmitted when there is one. Example:
                    // A-101 at "C" against an earlier A-101 rev "c" aborts.
                    var stale = sheets.Where(s => codes[s.Id].Length > 0 && history.Any(h =>
                            h.IssueId != plan.IssueId &&
                            (plan.ResubmitOf == null || h.ServerIssueId != plan.ResubmitOf) &&
                            string.Equals(h.SheetNumber, s.SheetNumber, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(h.RevisionCode, codes[s.Id], StringComparison.OrdinalIgnoreCase)))
                        .ToList();
                    if (stale.Count > 0)
                    {
                        // Thrown inside the group, so the catch rolls back the revision already
                        // added to the sheets.
                        throw new IssueAbortedException("Already issued at the same revision code: " +
                            string.Join(", ", stale.Select(s => s.SheetNumber + " rev " + codes[s.Id])) + ".");
                    }

                    Dictionary<ElementId, string> fileOf = FileNames(plan, model, sheets, codes);

                    var manifest = new IssueManifest
                    {
                        IssueId = plan.IssueId,
                        ToolVersion = _toolVersion,
                        RevitVersion = _doc.Application.VersionName,
                        IssuedBy = _doc.Application.Username,
                        ProjectKey = model.ProjectKey,
                        ProjectNumber = model.ProjectNumber,
                        ProjectName = model.ProjectName,
                        ModelTitle = model.Title,
                        ModelPath = model.PathName,
                        ModelCentralPath = model.CentralPath,
                        Warnings = plan.Warnings,
                        RevisionUniqueId = revision.UniqueId,
                        RevisionDescription = revision.Description ?? "",
                        RevisionDate = revision.RevisionDate ?? "",
                        RevisionCreated = created,
                        SheetSetCreated = plan.NewSheetSetName,
                        IssueReason = plan.ReasonForIssue,
                        Notes = plan.Notes,
                        DwgExportSetup = plan.ExportDwg ? plan.DwgExportSetup : null,
                        ResubmitOf = plan.ResubmitOf,
                    };

                    // Resolved once before the loop, so a missing setup aborts before any file is
                    // exported.
                    DWGExportOptions dwgOptions = plan.ExportDwg ? DwgOptions(plan.DwgExportSetup) : null;

                    for (int i = 0; i < sheets.Count; i++)
                    {
                        ViewSheet sheet = sheets[i];
                        // Done counts the sheet about to be exported, so the bar reads i + 1 while
                        // that export is still running.
                        progress(new IssueProgress
                        {
                            Stage = "Exporting " + sheet.SheetNumber + " (" + (i + 1) + " of " + sheets.Count + ")",
                            Done = i + 1, Total = total,
                        });

                        string name = fileOf[sheet.Id] + ".pdf";
                        ExportPdf(sheet, staging, fileOf[sheet.Id]);

                        // Hash and size are read from the staged file after export, so the
                        // manifest describes the exact bytes handed to Publish.
                        var record = new ManifestSheet
                        {
                            SheetNumber = sheet.SheetNumber,
                            SheetName = sheet.Name,
                            SheetUniqueId = sheet.UniqueId,
                            RevisionCode = codes[sheet.Id],
                            PdfFileName = name,
                            PdfSha256 = IssueManifest.Sha256Of(Path.Combine(staging, name)),
                            PdfBytes = new FileInfo(Path.Combine(staging, name)).Length,
                        };
                        // The DWG entries stay unset on each record when DWG export is off.
                        if (dwgOptions != null)
                        {
                            string dwgName = fileOf[sheet.Id] + ".dwg";
                            string dwgStaged = ExportDwg(sheet, staging, fileOf[sheet.Id], dwgOptions);
                            record.DwgFileName = dwgName;
                            record.DwgSha256 = IssueManifest.Sha256Of(dwgStaged);
                            record.DwgBytes = new FileInfo(dwgStaged).Length;
                        }
                        manifest.Sheets.Add(record);
                    }

                    // Done in its own transaction after all exports. Because it is still inside
                    // the group, a later Publish failure rolls it back too.
                    if (plan.MarkRevisionIssued && !revision.Issued)
                    {
                        RevitTransactions.Run(_doc, "LanviMex: Mark revision issued", () =>
                        {
                            revision.IssuedBy = _doc.Application.Username;
                            revision.Issued = true;
                        });
                    }
                    // Records the revision's actual state. A revision that was already issued
                    // reads true even when MarkRevisionIssued is off.
                    manifest.RevisionMarkedIssued = revision.Issued;

                    progress(new IssueProgress { Stage = "Filing the issue", Done = total - 1, Total = total });
                    // Publish runs before Assimilate, so a Publish exception leaves the model
                    // untouched. The reverse case, filed but not kept, is reported below with the
                    // packet location.
                    string packet = destination.Publish(manifest, staging);
                    TransactionStatus status = group.Assimilate();
                    if (status != TransactionStatus.Committed)
                    {
                        return IssueResult.Failure("The issue was filed in " + packet +
                            ", but Revit did not keep the revision changes (" + status +
                            "). Check the sheets' revisions before issuing again.");
                    }
                    var success = IssueResult.Success(manifest, packet);
                    // Retained here because the finally below deletes staging as soon as this
                    // method returns.
                    if (plan.CopyFolder != null)
                    {
                        KeepForCopy(manifest, staging, success);
                    }
                    return success;
                }
                catch (IssueAbortedException e)
                {
                    RollBack(group);
                    return IssueResult.Failure(e.Message);
                }
                catch (Exception e)
                {
                    RollBack(group);
                    return IssueResult.Failure(e.GetType().Name + ": " + e.Message);
                }
                finally
                {
                    TryDelete(staging);
                }
            }
        }

        /// <summary>Keeps the staged files for copying before the staging
        /// folder is deleted. A failure here is reported against the
        /// already-filed issue; it never unwinds the Revit transaction.</summary>
        private static void KeepForCopy(IssueManifest manifest, string staging, IssueResult result)
        {
            // The result is already a success, so a failure here is recorded on it instead of
            // being thrown.
            try
            {
                result.CopyRetainedFolder = IssueCopy.Retain(manifest, staging, null);
            }
            catch (Exception e)
            {
                result.CopyError = "LanviMex could not keep the files to copy (" + e.Message +
                    "). Download them from the register.";
            }
        }

        /// <summary>
        /// Runs inside the prepare transaction. A blank date or a missing sequence leaves Revit's
        /// own defaults on the new revision.
        /// </summary>
        private Revision CreateRevision(NewRevisionSpec spec)
        {
            Revision rev = Revision.Create(_doc);
            rev.Description = spec.Description;
            if (!string.IsNullOrWhiteSpace(spec.Date)) rev.RevisionDate = spec.Date;
            if (spec.SequenceId.HasValue) rev.RevisionNumberingSequenceId = new ElementId(spec.SequenceId.Value);
            return rev;
        }

        private static void AddRevision(ViewSheet sheet, Revision revision)
        {
            // Skips a revision the sheet already shows, whether it is listed as additional or
            // comes from clouds, so the list never gets a duplicate entry.
            if (sheet.GetAllRevisionIds().Contains(revision.Id)) return;
            // The list is read, extended and written back whole, which keeps the additional
            // revisions already on the sheet.
            var added = sheet.GetAdditionalRevisionIds();
            added.Add(revision.Id);
            sheet.SetAdditionalRevisionIds(added);
        }

        /// <summary>
        /// ViewSheetSetting.SaveAs stores the current set under the given
        /// name, so its views are set first. The print range is restored
        /// afterwards so the project's own settings are left as found.
        /// </summary>
        private void SaveSheetSet(string name, IEnumerable<ViewSheet> sheets)
        {
            // Runs inside the prepare transaction, so the saved set and the print settings are
            // rolled back with the group.
            PrintManager pm = _doc.PrintManager;
            PrintRange before = pm.PrintRange;
            pm.PrintRange = PrintRange.Select;
            ViewSheetSetting setting = pm.ViewSheetSetting;
            var views = new ViewSet();
            foreach (ViewSheet sheet in sheets) views.Insert(sheet);
            setting.CurrentViewSheetSet.Views = views;
            setting.SaveAs(name);
            pm.PrintRange = before;
        }

        /// <summary>
        /// One file name per sheet. Two sheets resolving to the same name is
        /// refused rather than overwritten silently.
        /// </summary>
        private static Dictionary<ElementId, string> FileNames(IssuePlan plan, ModelSnapshot model,
            List<ViewSheet> sheets, Dictionary<ElementId, string> codes)
        {
            FileNameTemplate template = FileNameTemplate.Parse(plan.FileNameTemplate);
            var map = sheets.ToDictionary(s => s.Id, s => template.Render(new SheetNameValues
            {
                SheetNumber = s.SheetNumber,
                SheetName = s.Name,
                Rev = codes[s.Id],
                ProjectNumber = model.ProjectNumber,
            }));

            // Grouping ignores case because names like "A-101" and "a-101" would land on the same
            // file on a case-insensitive file system. Only the first clash found is reported.
            var clash = map.GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                           .FirstOrDefault(g => g.Count() > 1);
            if (clash != null)
            {
                throw new IssueAbortedException("The file-name template gives more than one sheet the name \"" +
                    clash.Key + ".pdf\".");
            }
            // Because every name is distinct, each later export and DWG move writes to a path no
            // other sheet uses.
            return map;
        }

        private void ExportPdf(ViewSheet sheet, string folder, string fileName)
        {
            // With a single sheet and Combine set, Revit writes one file named after FileName. Its
            // path is checked below.
            var options = new PDFExportOptions { FileName = fileName, Combine = true };
            bool ok = _doc.Export(folder, new List<ElementId> { sheet.Id }, options);
            string produced = Path.Combine(folder, fileName + ".pdf");
            // Export returning true is not taken on trust; the expected file must also exist.
            if (!ok || !File.Exists(produced))
            {
                throw new IssueAbortedException("Revit could not export " + sheet.SheetNumber + " to PDF.");
            }
        }

        /// <summary>
        /// The named setup, or the defaults when none is named, with views
        /// merged into the sheet's file. A setup the model lacks is refused.
        /// </summary>
        private DWGExportOptions DwgOptions(string setupName)
        {
            // GetPredefinedOptions returns null for a setup name the model lacks, which leads to
            // the refusal below.
            DWGExportOptions options = setupName == null
                ? new DWGExportOptions()
                : DWGExportOptions.GetPredefinedOptions(_doc, setupName);
            if (options == null)
            {
                throw new IssueAbortedException("This model has no DWG export setup called \"" +
                    setupName + "\". Choose another and issue again.");
            }
            // Set on defaults and on named setups alike, so each sheet's views end up in one DWG.
            options.MergedViews = true;
            return options;
        }

        /// <summary>
        /// Exported into its own empty folder and renamed from there, so the
        /// single file produced can be found whatever Revit calls it.
        /// </summary>
        private string ExportDwg(ViewSheet sheet, string staging, string fileName, DWGExportOptions options)
        {
            // The same "d" subfolder is reused for every sheet. It is emptied before export so the
            // one-file check sees only this sheet's output.
            string folder = Path.Combine(staging, "d");
            TryDelete(folder);
            Directory.CreateDirectory(folder);
            try
            {
                // The "sheet" base name is not relied on. The produced file is found by listing
                // the folder.
                bool ok = _doc.Export(folder, "sheet", new List<ElementId> { sheet.Id }, options);
                string[] produced = Directory.GetFiles(folder, "*.dwg");
                // Zero files and several files both abort. The wording only says "as a single
                // file" when Revit reported success but wrote more than one.
                if (!ok || produced.Length != 1)
                {
                    throw new IssueAbortedException("Revit could not export " + sheet.SheetNumber +
                        " to DWG" + (ok && produced.Length > 1 ? " as a single file." : "."));
                }
                string dest = Path.Combine(staging, fileName + ".dwg");
                // The move takes the file out of "d" before the finally deletes that folder.
                File.Move(produced[0], dest);
                return dest;
            }
            finally
            {
                TryDelete(folder);
            }
        }

        private static void RollBack(TransactionGroup group)
        {
            // The group is rolled back only while it is still Started; after Assimilate, or in any
            // other state, nothing is done.
            if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
        }

        private static void TryDelete(string folder)
        {
            // Only IO and access errors are swallowed. A leftover folder then stays in temp
            // instead of turning the outcome into a failure.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
