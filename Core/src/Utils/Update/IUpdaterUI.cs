using System.Threading;
using System.Threading.Tasks;

namespace Core.Utils.Update;

/// <summary>
/// UI callbacks for the SelfUpdater, decoupling the update logic from any concrete UI
/// (CLI, Avalonia, …). Lives in AutocamCore (Core.Utils.Update —
/// cross-cutting main-library service, not pipeline DI) so the
/// library and any embedding frontend can share the seam.
/// The updater never throws for expected conditions — failures are delivered
/// through <see cref="Failed"/>. The cancellation token, not the exception
/// channel, signals user-initiated abort.
/// </summary>
public interface IUpdaterUI
{
    /// <summary>Asks the user to confirm a prompt; true to proceed, false to abort.</summary>
    Task<bool> ConfirmAsync(string message, string title);

    /// <summary>Begins a determinate progress display bound to the cancellable operation.</summary>
    void ProgressStart(string title, string message, CancellationTokenSource cts);

    /// <summary>Reports progress of the active operation (0-100).</summary>
    void ProgressUpdate(int percent);

    /// <summary>Reports that the active operation completed successfully.</summary>
    void ProgressDone();

    /// <summary>Reports a terminal failure with a user-actionable message.</summary>
    void Failed(string message);

    /// <summary>Offers a manual install/download URL when the installer cannot proceed.</summary>
    void OfferDownload(string message, string url);

    /// <summary>Notifies the user that the installer is about to replace the running binary and exit.</summary>
    void Installing(string message);
}
