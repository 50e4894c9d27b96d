/*
 * Holds process-wide GUI state in static members: the user-notification callback, the current
 * processing request, a shared dialog service, and case-insensitive dirty settings keys. It also
 * keeps optional source-clip metadata. Log forwards messages to the core logger.
 */
using Avalonia.Media;
using Core.Runtime;
using Core.Utils.Logging;

namespace GUI;

public static class GlobalVariableHolder
{
	public static Action<string, Color> NotifyUser;

	public static DateTime AppStartTime = DateTime.Now;
	/// <summary>
	/// Reads through the current request on each access, so it follows whatever request is active.
	/// </summary>
	public static PipelineOptions Options => ProcessingRequest.Options;
	public static ProcessingStartRequest ProcessingRequest { get; private set; } = ProcessingStartRequest.CreateDefault();
	public static DialogService DialogService = new();
	public static string? OutputStreamKey;
	public static HashSet<string> DirtySettingsKeys { get; } = new(StringComparer.OrdinalIgnoreCase);
	public static ProcessingMode? SeededPolygonMode;
	// Source-clip metadata (FPS, dims, duration).
	public static double? SourceFps;
	public static int? SourceWidth;
	public static int? SourceHeight;
	public static double? SourceDurationSeconds;

	public static void Log(string message)
	{
		// Passes true as the logger's second argument.
		Logger.Log(message, true);
	}
}
