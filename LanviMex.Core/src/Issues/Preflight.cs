using System;
using System.Collections.Generic;
using System.Linq;
using LanviMex.Core.Naming;

namespace LanviMex.Core.Issues
{
    /// <summary>
    /// The checks made before an issue: by the wizard's Checks step, and again by the executor
    /// against the live model. Works only from the snapshot, so both see the same answer.
    /// </summary>
    public static class Preflight
    {
        /// <summary>
        /// One result per failed check, naming every sheet it concerns. Rules are the project's own
        /// conventions, given only for a LanviMex project; null skips them.
        /// </summary>
        public static IReadOnlyList<CheckResult> Run(ModelSnapshot model, IssuePlan plan,
            IReadOnlyList<IssuedSheetRecord> history, PreflightRules rules)
        {
            var results = new List<CheckResult>();
            void Block(string code, string message, IEnumerable<string> sheets = null) =>
                results.Add(new CheckResult(CheckSeverity.Block, code, message, sheets));

            if (plan.SheetIds.Count == 0) Block("no-sheets", "Choose at least one sheet to issue.");

            var byId = model.Sheets.ToDictionary(s => s.Id);
            var missing = plan.SheetIds.Where(id => !byId.ContainsKey(id)).ToList();
            if (missing.Count > 0)
                Block("sheet-missing", "The model no longer has " + (missing.Count == 1 ? "one of the chosen sheets" : missing.Count + " of the chosen sheets")
                    + ". Go back and choose the sheets again.");
            var placeholders = plan.SheetIds.Where(byId.ContainsKey).Select(id => byId[id]).Where(s => s.IsPlaceholder).ToList();
            if (placeholders.Count > 0)
                Block("placeholder", "Placeholder sheets can't be issued: " + Numbers(placeholders) + ".", placeholders.Select(s => s.Number));

            // The sheets that can be issued; every later check is about these alone.
            var sheets = plan.SheetIds.Where(byId.ContainsKey).Select(id => byId[id]).Where(s => !s.IsPlaceholder).ToList();

            RevisionInfo revision = null;
            if (plan.NewRevision != null)
            {
                if (plan.NewRevision.Description.Trim().Length == 0)
                    Block("no-description", "Give the new revision a description.");
            }
            else
            {
                revision = model.Revisions.FirstOrDefault(r => r.Id == plan.ExistingRevisionId);
                if (revision == null)
                    Block("revision-missing", "The model no longer has the chosen revision. Go back and choose it again.");
            }

            // A sheet already carrying the revision is not edited, so only the others need to be free.
            bool Carries(SheetInfo s) => revision != null && s.RevisionIds.Contains(revision.Id);
            var taken = sheets.Where(s => !Carries(s) && s.OwnedByOtherUser != null).ToList();
            if (taken.Count > 0)
                Block("sheet-checked-out", "Checked out by someone else, so the revision can't be added: "
                    + string.Join(", ", taken.Select(s => s.Number + " (" + s.OwnedByOtherUser + ")")) + ".", taken.Select(s => s.Number));
            if (revision != null && plan.MarkRevisionIssued && !revision.Issued && revision.OwnedByOtherUser != null)
                Block("revision-checked-out", "The revision is checked out by " + revision.OwnedByOtherUser
                    + ", so it can't be marked issued. Ask them to release it, or untick marking it issued.");

            // The code each sheet will carry, or null while Revit has yet to give it one.
            string CodeOf(SheetInfo s)
            {
                if (revision == null) return null;
                if (Carries(s) && s.RevisionCodes.TryGetValue(revision.Id, out var own)) return own;
                return model.PerSheetNumbering ? null : revision.Code;
            }

            // The same test the executor makes: this plan's records, and those of the issue it
            // resubmits, are not repeats, and an empty code is never refused.
            var repeats = sheets.Where(s => !string.IsNullOrEmpty(CodeOf(s)) && history.Any(h =>
                    h.IssueId != plan.IssueId &&
                    (plan.ResubmitOf == null || h.ServerIssueId != plan.ResubmitOf) &&
                    string.Equals(h.SheetNumber, s.Number, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(h.RevisionCode, CodeOf(s), StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (repeats.Count > 0)
                Block("already-issued", "Already issued at the same revision code: "
                    + string.Join(", ", repeats.Select(s => s.Number + " rev " + CodeOf(s))) + ".", repeats.Select(s => s.Number));

            CheckFileNames(model, plan, sheets, CodeOf, results);

            if (plan.ExportDwg && plan.DwgExportSetup != null && !model.DwgExportSetups.Contains(plan.DwgExportSetup))
                Block("dwg-setup-missing", "This model has no DWG export setup called \"" + plan.DwgExportSetup + "\". Choose another.");

            if (plan.NewSheetSetName != null
                && model.SheetSets.Any(s => string.Equals(s.Name, plan.NewSheetSetName.Trim(), StringComparison.OrdinalIgnoreCase)))
                Block("sheet-set-exists", "The model already has a sheet set called \"" + plan.NewSheetSetName.Trim() + "\". Give the new set another name.");

            if (rules != null)
            {
                // A field that is there but blank counts as missing.
                var lacking = sheets.Select(s => new
                {
                    Sheet = s,
                    Fields = rules.RequiredSheetFields.Where(f => !s.Fields.TryGetValue(f, out var v) || string.IsNullOrWhiteSpace(v)).ToList()
                }).Where(x => x.Fields.Count > 0).ToList();
                if (lacking.Count > 0)
                    Block("missing-field", "Fill in the project's required sheet fields: "
                        + string.Join("; ", lacking.Select(x => x.Sheet.Number + " (" + string.Join(", ", x.Fields) + ")")) + ".",
                        lacking.Select(x => x.Sheet.Number));

                var misnumbered = sheets.Where(s => !rules.NumberFits(s.Number)).ToList();
                if (misnumbered.Count > 0)
                    results.Add(new CheckResult(CheckSeverity.Warning, "number-pattern",
                        "These sheet numbers don't follow the project's numbering (" + string.Join(", ", rules.SheetNumberPatterns)
                        + "): " + Numbers(misnumbered) + ".", misnumbered.Select(s => s.Number)));
            }

            if (revision != null)
            {
                // Clouds on a sheet left out are changes that would go unissued under this revision.
                var chosen = new HashSet<long>(plan.SheetIds);
                var clouded = model.Sheets.Where(s => !chosen.Contains(s.Id) && s.CloudRevisionIds.Contains(revision.Id)).ToList();
                if (clouded.Count > 0)
                    results.Add(new CheckResult(CheckSeverity.Warning, "clouds-left-out",
                        "These sheets have clouds for this revision but are not in the issue, so their changes go unissued: "
                        + Numbers(clouded) + ".", clouded.Select(s => s.Number)));
            }

            return results;
        }

        /// <summary>
        /// What the executor's file naming would refuse: a template that does not parse or gives an
        /// empty name, or two sheets given the same name ignoring case. A code not known yet is
        /// shown as "?", as the preview shows it.
        /// </summary>
        private static void CheckFileNames(ModelSnapshot model, IssuePlan plan, List<SheetInfo> sheets,
            Func<SheetInfo, string> codeOf, List<CheckResult> results)
        {
            FileNameTemplate template;
            var names = new List<KeyValuePair<SheetInfo, string>>();
            try
            {
                template = FileNameTemplate.Parse(plan.FileNameTemplate);
                foreach (var s in sheets)
                    names.Add(new KeyValuePair<SheetInfo, string>(s, template.Render(new SheetNameValues
                    {
                        SheetNumber = s.Number,
                        SheetName = s.Name,
                        Rev = codeOf(s) ?? "?",
                        ProjectNumber = model.ProjectNumber,
                    })));
            }
            catch (FormatException ex)
            {
                results.Add(new CheckResult(CheckSeverity.Block, "file-name-template", ex.Message));
                return;
            }

            var clashes = names.GroupBy(n => n.Value, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToList();
            if (clashes.Count > 0)
                results.Add(new CheckResult(CheckSeverity.Block, "file-name-clash",
                    "The file-name template gives more than one sheet the same name: "
                    + string.Join("; ", clashes.Select(g => g.Key + ".pdf (" + Numbers(g.Select(n => n.Key)) + ")")) + ".",
                    clashes.SelectMany(g => g.Select(n => n.Key.Number))));
        }

        private static string Numbers(IEnumerable<SheetInfo> sheets) => string.Join(", ", sheets.Select(s => s.Number));
    }
}
