/*
 * Presents the self-updater's prompts on the wizard window. UpdateFlow.PromptAsync calls
 * AutoUpdater.CheckForUpdatesAsync with an UpdateOverlayUI as its callback target, and skips the
 * call if one is already running. Each callback posts its work to the UI thread. ConfirmAsync
 * shows a panel and returns a task that completes with the user's choice, and ProgressStart turns
 * that same panel into a non-dismissible download view that later progress calls update until it
 * closes. Flags record whether the code or something outside closed the panel, and an outside
 * close counts as a decline and cancels the download.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Core.Runtime;
using Core.Utils.Logging;
using Core.Utils.Update;
using GUI.Common;
using GUI.Controls;
using GUI.Localization;
using GUI.Theme;
using GUI.Windows.Wizard;

namespace GUI.Updater;

/// <summary>The self-updater flow in the wizard window.</summary>
sealed class UpdateFlow
{
    private readonly WizardWindow _window;
    private readonly UpdateOverlayUI _ui;

    private bool _prompting;

    public UpdateFlow(WizardWindow window, bool demoMode)
    {
        _window = window;
        // The UI calls this on decline, failure, cancel and when offering a manual download,
        // marking the window as having an update available.
        _ui = new UpdateOverlayUI(window, () =>
        {
            _window.SetUpdateAvailable(true);
        });
    }

    /// <summary>Check for a new version and ask the user whether to install.</summary>
    public async Task PromptAsync()
    {
        // A second call while a check is running returns an already-completed task at once.
        if (_prompting)
        {
            return;
        }

        _prompting = true;
        try
        {
            await AutoUpdater.CheckForUpdatesAsync(
                EnvironmentResolver.AppVersion,
                _ui,
                log: message => Logger.Log(message, true));
        }
        finally
        {
            // Resetting in finally means a check that throws does not block every later prompt.
            _prompting = false;
        }
    }
}

/// <summary>
/// Renders the updater prompts and progress as a modal on the wizard window.
/// Accepting an update is refused while <see cref="WizardWindow.IsProcessing"/> is set.
/// </summary>
sealed class UpdateOverlayUI : IUpdaterUI
{
    private readonly WizardWindow _window;
    private readonly Action _onDeclined;

    private TaskCompletionSource<bool>? _confirmation;
    private CancellationTokenSource? _downloadCancellation;
    private bool _progressClosed;
    private AcUpdatePanel? _panel;

    /// <summary>Set when we close the panel ourselves.</summary>
    private bool _closedByUs;

    public UpdateOverlayUI(WizardWindow window, Action onDeclined)
    {
        _window = window;
        _onDeclined = onDeclined;
    }

    public Task<bool> ConfirmAsync(string message, string title)
    {
        // RunContinuationsAsynchronously keeps the updater's awaiting code from running inline
        // inside the UI click handler that sets the result.
        TaskCompletionSource<bool> confirmation = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _confirmation = confirmation;

        Dispatcher.UIThread.Post(() => ShowConfirm(title, message));
        return confirmation.Task;
    }

    public void ProgressStart(string title, string message, CancellationTokenSource cts)
    {
        _downloadCancellation = cts;
        _progressClosed = false;
        // The flag is cleared on the caller's thread before the show is posted, so ProgressUpdate
        // posts queued after it reach the panel.
        Dispatcher.UIThread.Post(() => ShowProgress(title, message));
    }

    public void ProgressUpdate(int percent)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Once the panel is closed, late progress posts are ignored.
            if (!_progressClosed)
            {
                _panel?.SetProgress(percent);
            }
        });
    }

    public void ProgressDone()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // ProgressDone can arrive after a cancel or failure has already closed the panel; this
            // check prevents a second CloseModal.
            if (_progressClosed)
            {
                return;
            }

            _progressClosed = true;
            Dismiss();
        });
    }

    public void Failed(string message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _onDeclined();
            _progressClosed = true;
            Dismiss();
            _window.ShowToast(message, Palette.Amber, longLived: true);
        });
    }

    public void Installing(string message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!_progressClosed)
            {
                _panel?.ShowInstalling(message);
            }
        });
    }

    public void OfferDownload(string message, string url)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Offers a link instead of an in-app install. The new panel is not stored in _panel
            // and not hooked to OnDetached, so closing it triggers no decline or cancel.
            _onDeclined();

            AcUpdatePanel panel = new(message, accepted =>
            {
                Dismiss();
                // The link is opened only on accept; if the launch fails, the user gets a
                // long-lived toast.
                if (accepted && !ShellLauncher.TryOpenUrl(url))
                {
                    _window.ShowToast(Strings.UpdateOpenLinkFailed, Palette.Amber, longLived: true);
                }
            }, Strings.UpdateDownload);
            _window.ShowModal(panel, "New version available!");
        });
    }

    private void ShowConfirm(string title, string message)
    {
        // Cleared for each new prompt so an outside close can be detected; Dismiss sets it again.
        _closedByUs = false;

        AcUpdatePanel panel = new(message, accepted =>
        {
            // While the window is processing, acceptance is refused with a toast, the panel stays
            // open and the confirmation task stays pending.
            if (accepted && _window.IsProcessing)
            {
                _window.ShowToast(Strings.UpdateBlockedByRun);
                return;
            }

            // On accept the panel is left open, so ShowProgress can reuse it for the download.
            if (!accepted)
            {
                Dismiss();
            }
            Answer(accepted);
        });
        panel.DetachedFromVisualTree += OnDetached;
        _panel = panel;
        _window.ShowModal(panel, title);
    }

    private void ShowProgress(string title, string message)
    {
        // OnDetached clears _panel, so once the prompt has been closed there is no panel to turn
        // into a progress view.
        if (_panel is null)
        {
            return;
        }

        // From here the action cancels the download, and the modal cannot be
        // dismissed by clicking outside.
        _panel.ShowProgress(message, CancelDownload);
        _window.ShowModal(_panel, title, dismissible: false);
    }

    private void Answer(bool accepted)
    {
        if (!accepted)
        {
            _onDeclined();
        }

        // TrySetResult ignores a second answer, for example OnDetached declining after a click has
        // already accepted.
        _confirmation?.TrySetResult(accepted);
    }

    private void CancelDownload()
    {
        _onDeclined();
        _progressClosed = true;
        Dismiss();

        try
        {
            _downloadCancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// The flag is set before CloseModal, so OnDetached sees the close as our own when the panel
    /// leaves the visual tree.
    /// </summary>
    private void Dismiss()
    {
        _closedByUs = true;
        _window.CloseModal();
    }

    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (sender is Avalonia.Controls.Control control)
        {
            // The handler unhooks itself so it runs at most once per panel.
            control.DetachedFromVisualTree -= OnDetached;
        }
        _panel = null;

        // Closed from outside: decline the prompt and cancel any download.
        if (_closedByUs)
        {
            return;
        }

        // Answer(false) has no effect if the prompt was already answered. CancelDownload then
        // closes the modal and cancels any token source stored by ProgressStart.
        Answer(false);
        CancelDownload();
    }
}
