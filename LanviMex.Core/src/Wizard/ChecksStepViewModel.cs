/*
 * Refills the shown results from the injected check delegate each time the step is entered, so
 * they match the choices made on the earlier steps. The wizard may continue only when no result
 * has Block severity.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LanviMex.Core.Issues;

namespace LanviMex.Core.Wizard
{
    /// <summary>
    /// The preflight checks, run each time the step is entered so that they
    /// reflect the choices made on the earlier steps.
    /// </summary>
    public sealed class ChecksStepViewModel : StepViewModel
    {
        readonly Func<IReadOnlyList<CheckResult>> _run;

        public ObservableCollection<CheckResult> Results { get; } = new ObservableCollection<CheckResult>();

        public ChecksStepViewModel(Func<IReadOnlyList<CheckResult>> run) : base(5, "Checks")
        {
            _run = run;
        }

        public bool HasBlocks => Results.Any(r => r.Severity == CheckSeverity.Block);
        /// <summary>
        /// True only when the delegate returned no results at all, so a list whose results are all
        /// below Block makes this false while CanContinue stays true.
        /// </summary>
        public bool AllClear => Results.Count == 0;

        string _summary = "";
        public string Summary { get => _summary; private set => Set(ref _summary, value); }

        public override void OnEnter()
        {
            Results.Clear();
            foreach (var r in _run()) Results.Add(r);
            // HasBlocks and AllClear are computed from Results, so they are raised by hand once
            // the collection has been refilled.
            Raise(nameof(HasBlocks));
            Raise(nameof(AllClear));
            Changed();
        }

        internal void SetSummary(string summary) => Summary = summary;

        public override bool CanContinue => !HasBlocks;

        public override string Hint => HasBlocks
            ? "Fix the problems above, or go back and change the selection."
            : null;
    }
}
