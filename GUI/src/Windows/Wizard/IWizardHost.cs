using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using Core.Runtime;

namespace GUI.Windows.Wizard
{
    /// <summary>
    /// Narrow interface steps depend on.
    /// </summary>
    public interface IWizardHost
    {
        /// <summary>
        /// Show a transient notification. accent = null -> neutral chrome,
        /// non-null -> coloured stripe.
        /// </summary>
        void ShowToast(string message, Color? accent = null, bool longLived = false);

        /// <summary>Programmatically navigate to step N.</summary>
        void GoToStep(int step);

        /// <summary>
        /// Flash the live-source pane.
        /// </summary>
        void RequestSourceFlash();

        /// <summary>
        /// Project a loaded preset's completed-steps progress onto the sidebar
        /// tree (1-based step numbers).
        /// </summary>
        void ApplyPresetProgress(IReadOnlyCollection<int> doneSteps);

        /// <summary>
        /// Show a step inside a modal dialog overlay on top of the whole
        /// wizard instead of in the content pane.
        /// <paramref name="dismissible"/> false blocks the Escape key.
        /// </summary>
        void ShowModal(Control content, string? title = null, double? width = null,
                       bool dismissible = true);

        /// <summary>Close the modal opened by <see cref="ShowModal"/>, if any.</summary>
        void CloseModal();

        /// <summary>
        /// True while a processing job is running.
        /// </summary>
        bool IsProcessing { get; }

        /// <summary>
        /// True while a job is being edited.
        /// </summary>
        bool IsEditingJob { get; }

        /// <summary>Start processing with the assembled request.</summary>
        void SubmitJob(ProcessingStartRequest request);

        /// <summary>Discard session edits and revert to last saved state.</summary>
        void ResetSettings();

        /// <summary>
        /// The session's engine options were just replaced wholesale;
        /// dependants holding references to the old options must re-bind.
        /// </summary>
        void NotifyOptionsReplaced();

        /// <summary>
        /// The session's input source changed; repaint what shows it.
        /// </summary>
        void NotifyInputSourceChanged();
    }
}
