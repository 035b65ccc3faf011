using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using LanviMex.Core.Wizard;

namespace LanviMex.UI.Views
{
    /// <summary>
    /// The issue wizard. Everything it shows is bound to the view models; the code here does only
    /// what a view model cannot: wait before showing, let the screen draw during an issue, and
    /// refuse to close mid-issue.
    /// </summary>
    public partial class WizardWindow : Window
    {
        private readonly WizardViewModel _model;

        public WizardWindow(WizardViewModel model, IntPtr owner)
        {
            _model = model;
            InitializeComponent();
            // Revit's main window owns the wizard, so it stays on top of Revit and centres on it.
            new WindowInteropHelper(this).Owner = owner;

            // The Project step starts its sign-in check when built; the window must not open mid-check.
            // A nested frame keeps the dispatcher running meanwhile, because the check's continuations
            // may come back to this thread, so blocking on the task would deadlock.
            var init = model.Project.Initialised;
            if (!init.IsCompleted)
            {
                var frame = new DispatcherFrame();
                // Setting Continue wakes the dispatcher, so this may run on any thread; it runs on failure too.
                init.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
            }

            // The issue runs on this thread; each call lets the dispatcher handle everything above
            // Background priority (layout, render, input), so progress is drawn while it runs.
            model.UiPump = () => Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));

            DataContext = model;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing mid-issue would leave Revit's transaction group and the export half done.
            if (_model.IsBusy) e.Cancel = true;
            base.OnClosing(e);
        }
    }
}
