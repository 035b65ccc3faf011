using System;

namespace LanviMex.Core.Wizard
{
    /// <summary>One step of the wizard.</summary>
    public abstract class StepViewModel : ObservableObject
    {
        protected StepViewModel(int number, string title)
        {
            Number = number;
            Title = title;
        }

        public int Number { get; }
        public string Title { get; }

        private bool _isCurrent;
        public bool IsCurrent { get => _isCurrent; set => Set(ref _isCurrent, value); }

        private bool _isComplete;
        public bool IsComplete { get => _isComplete; set => Set(ref _isComplete, value); }

        /// <summary>Whether the wizard may move on.</summary>
        public abstract bool CanContinue { get; }

        /// <summary>One line shown when the step is refused, naming what is missing.</summary>
        public virtual string? Hint => null;

        public virtual void OnEnter() { }

        public event EventHandler? StateChanged;
        /// <summary>
        /// CanContinue and Hint are computed by subclasses, so both are re-raised on every change.
        /// StateChanged then lets the wizard re-check the step.
        /// </summary>
        protected void Changed()
        {
            Raise(nameof(CanContinue));
            Raise(nameof(Hint));
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
