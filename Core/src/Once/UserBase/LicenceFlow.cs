using Once.UserBase;

namespace Once.UserBase;

/// <summary>
/// Utility methods to orchestrate licence loading and activation against the
/// licensing service, exposed so services and commands can reuse them.
/// </summary>
public static class LicenceFlow
{
  /// <summary>
  /// Refreshes the current server time and attempts to load the licence from
  /// a local signed payload. When the payload is loaded and the licence is
  /// expired, or its lease or end date falls within the next seven days, the
  /// licence is refreshed from the remote service and persisted on success.
  /// </summary>
  /// <param name="manager">Required Manager instance.</param>
  /// <returns>Whether a local licence payload was loaded, and whether the licence is expired.</returns>
  public static async Task<(bool loaded, bool expired)> CheckAndRefreshAsync(Manager manager, Action<string>? log = null, double timeoutSeconds = 30.0, CancellationToken cancellationToken = default)
  {
    var loaded = false;
    // Defaults to expired so that a missing or unloadable payload is reported as expired as well
    // as not loaded.
    var expired = true;

    // Keep manager's understanding of "now" in sync with the server clock.
    await manager.UpdateServerAndTime(timeoutSeconds, cancellationToken);

    if (manager.CheckIfPayloadFileExists())
    {
      try
      {
        // Load exceptions are logged rather than rethrown, leaving loaded false.
        loaded = manager.LoadFromFile();
        if (!loaded) log?.Invoke("unable to load licence from signed_payload.txt");
      }
      catch (Exception ex)
      {
        log?.Invoke($"failed to load signed_payload.txt: {ex.Message}");
      }
    }
    else
    {
      log?.Invoke("signed_payload.txt does not exist");
    }

    if (loaded)
    {
      expired = manager.IsLicenceExpired;
      // The seven-day window is measured from server time: a lease ending in three days triggers a
      // refresh, one ending in ten does not.
      var refreshBefore = manager.CurrentDate.AddDays(7.0);

      // Refresh from the remote service when the licence is expired or when
      // the stored lease or licence ends within the next seven days.
      if (expired || manager.DownloadedExpirationTime < refreshBefore || manager.LicenceEndTime < refreshBefore)
      {
        log?.Invoke("refreshing licence from remote");
        var (ok, msg) = await manager.LoadFromRemote(null, timeoutSeconds, cancellationToken);
        log?.Invoke($"refresh result: ok={ok}, msg={msg}");

        // When the token is rejected, adopt the shared payload and retry
        // with its token.
        if (!ok && msg.StartsWith("Invalid LicenceToken", StringComparison.OrdinalIgnoreCase) && TryAdoptFallback(manager, log))
        {
          (ok, msg) = await manager.LoadFromRemote(null, timeoutSeconds, cancellationToken);
          log?.Invoke($"retry result: ok={ok}, msg={msg}");
        }

        if (ok)
        {
          try
          {
            // A save failure is only logged; the refreshed licence stays in memory for this run.
            if (!manager.SaveToFile())
              log?.Invoke("unable to persist refreshed licence to signed_payload.txt");
          }
          catch (Exception ex)
          {
            log?.Invoke($"failed to persist refreshed licence: {ex.Message}");
          }
        }

        // Read again even after a failed refresh, since the remote load or fallback may have
        // changed the manager's licence.
        expired = manager.IsLicenceExpired;
      }

      log?.Invoke($"signed_payload.txt exists: expired={expired} (current={manager.CurrentDate}, end={manager.LicenceEndTime}, lease_end={manager.DownloadedExpirationTime})");
    }

    return (loaded, expired);
  }

  /// <summary>
  /// Loads the shared fallback payload and switches to it when it carries a
  /// different token and, if the current licence is an Autocam licence, is an
  /// Autocam licence as well. Returns true when the manager now holds the
  /// fallback payload; the caller should retry its request with the manager's
  /// token. Otherwise the local payload is reloaded.
  /// </summary>
  private static bool TryAdoptFallback(Manager manager, Action<string>? log)
  {
    var previousToken = manager.LicenceToken;
    var wasAutocam = IsAutocamProduct(manager);
    if (!manager.LoadFromFallbackFile()) return false;
    // An ordinal token match means the fallback would only repeat the rejected request. An Autocam
    // licence may only be swapped for another Autocam licence.
    var adopted = !string.Equals(manager.LicenceToken, previousToken, StringComparison.Ordinal)
      && (!wasAutocam || IsAutocamProduct(manager));
    if (!adopted)
    {
      // Restores the local payload so the manager does not keep the rejected fallback state; the
      // result of this reload is ignored.
      manager.LoadFromFile();
      return false;
    }
    log?.Invoke("token rejected; adopting the shared licence payload and retrying");
    return true;
  }

  private static bool IsAutocamProduct(Manager manager) =>
    manager.LicenceProductName.Contains("Autocam", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Activates a licence using the supplied token by loading from the remote
  /// service and persisting the signed payload on success. An installed
  /// Autocam licence with a different token is deactivated and removed first.
  /// </summary>
  /// <param name="manager">Required Manager instance.</param>
  /// <param name="token">The licence token (Licence Key).</param>
  /// <returns>(Success, Message)</returns>
  public static async Task<(bool, string)> ActivateAsync(Manager manager, string token, CancellationToken cancellationToken = default)
  {
    // Stays false when loading throws, so a malformed payload is replaced without remote
    // deactivation.
    var hasInstalledLicence = false;
    if (manager.CheckIfPayloadFileExists())
    {
      try
      {
        hasInstalledLicence = manager.LoadFromFile();
      }
      catch
      {
        // Ignore malformed local licence state before replacing it.
      }
    }

    if (hasInstalledLicence && IsAutocamProduct(manager) &&
        !string.Equals(manager.LicenceToken, token, StringComparison.Ordinal))
    {
      try
      {
        var (deactivated, deactivateMessage) = await manager.DeactivateLicenceOnRemote();
        // A rejected token on deactivation counts as already deactivated, so replacement goes on;
        // any other failure aborts before the local file is touched.
        if (!deactivated && !deactivateMessage.StartsWith("Invalid LicenceToken", StringComparison.OrdinalIgnoreCase))
          return (false, "unable to deactivate current license (" + deactivateMessage + ")");
        manager.RemovePayloadFile();
      }
      catch (Exception ex)
      {
        return (false, "unable to replace current license (" + ex.Message + ")");
      }
    }
    var (ok, msg) = await manager.LoadFromRemote(token, 30.0, cancellationToken);
    if (!ok) return (false, msg);
    try
    {
      if (!manager.SaveToFile()) return (false, "unable to save license");
    }
    catch (Exception ex)
    {
      return (false, "unable to save license (" + ex.Message + ")");
    }
    return (true, "Success!");
  }
}
