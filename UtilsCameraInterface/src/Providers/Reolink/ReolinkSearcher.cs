/*
 * Queries the camera's recording index for a time range and turns the JSON reply into VideoFile
 * records. SearchAsync splits the range into calendar-day slices, because SearchSingleDayAsync
 * rejects a slice that crosses midnight, and queries the days in order. It merges the results
 * sorted by start time. The first error from any day ends the whole search and is returned alone;
 * HTTP failures become a message, while cancellation propagates. Each day is one POST of a Search
 * command carrying the authenticator's query parameters.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Utils.CameraInterface.Core.Models;

namespace Utils.CameraInterface.Providers.Reolink;

public class ReolinkSearcher
{
	private readonly ReolinkAuthenticator _auth;
	private readonly HttpClient _http;

	public ReolinkSearcher(ReolinkAuthenticator auth)
	{
		_auth = auth ?? throw new ArgumentNullException(nameof(auth));
		_http = auth.HttpClient;
	}

	/// <summary>
	/// Search for video files within a specified time range.
	/// </summary>
	/// <param name="start">The start of the time range to search.</param>
	/// <param name="end">The end of the time range to search.</param>
	/// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
	/// <returns>A list of found files and an error message (if any).</returns>
	public async Task<(IList<VideoFile>? Files, string? Error)> SearchAsync(
		DateTime start,
		DateTime end,
		CancellationToken cancellationToken = default)
	{
		// Equal start and end are allowed and give a single one-day query.
		if (start > end)
		{
			return (null, "Argument error in SearchAsync: Start date cannot be after end date.");
		}

		var allFiles = new List<VideoFile>();
		DateTime currentQueryDay = start.Date;

		while (currentQueryDay <= end.Date)
		{
			// E.g. day 1 at 22:00 to day 3 at 01:00 gives three slices: day 1 from 22:00 to the
			// last tick of the day, all of day 2, and day 3 from 00:00 to 01:00.
			DateTime startOfDaySearch = (currentQueryDay == start.Date) ? start : currentQueryDay;
			DateTime endOfDaySearch = (currentQueryDay == end.Date)
				? end
				: currentQueryDay.Date.AddDays(1).AddTicks(-1); // End of day

			try
			{
				(IList<VideoFile>? dailyFiles, string? dailyError) =
					await SearchSingleDayAsync(startOfDaySearch, endOfDaySearch, cancellationToken)
						.ConfigureAwait(false)
					;

				cancellationToken.ThrowIfCancellationRequested();

				if (dailyError != null)
				{
					return (null, dailyError);
				}

				if (dailyFiles != null)
				{
					allFiles.AddRange(dailyFiles);
				}
			}
			catch (HttpRequestException httpEx)
			{
				return (null, $"Http error in SearchAsync: {httpEx.Message}");
			}

			// Stops before AddDays would go past DateTime.MaxValue and throw.
			if (currentQueryDay == DateTime.MaxValue.Date) break; // Prevent infinite loop if currentQueryDay overflows
			currentQueryDay = currentQueryDay.AddDays(1);
		}


		return (allFiles.OrderBy(f => f.StartTime).ToList(), null);
	}

	/// <summary>
	/// Returns an error tuple for API-level problems, but lets a non-success HTTP status and a JSON
	/// parse failure surface as exceptions.
	/// </summary>
	private async Task<(IList<VideoFile>? Files, string? Error)> SearchSingleDayAsync(
		DateTime startOfDaySearch,
		DateTime endOfDaySearch,
		CancellationToken cancellationToken)
	{
		if (startOfDaySearch.Date != endOfDaySearch.Date)
		{
			return (null, $"Argument error in SearchSingleDayAsync: Start and end date must be equal.");
		}

		var files = new List<VideoFile>();

		// Use the Reolink CGI API: cmd=Search with POST data containing search conditions
		var payload = new[]
		{
			new
			{
				// The body is a one-element array of commands; times go as separate fields to
				// whole seconds, so a day's end tick is sent as 23:59:59.
				cmd = "Search",
				action = 0,
				param = new
				{
					Search = new
					{
						channel = 0,
						onlyStatus = 0, // 0=regular, 1=has alarm IDs
						streamType = "main",
						StartTime = new
						{
							year = startOfDaySearch.Year,
							mon = startOfDaySearch.Month,
							day = startOfDaySearch.Day,
							hour = startOfDaySearch.Hour,
							min = startOfDaySearch.Minute,
							sec = startOfDaySearch.Second
						},
						EndTime = new
						{
							year = endOfDaySearch.Year,
							mon = endOfDaySearch.Month,
							day = endOfDaySearch.Day,
							hour = endOfDaySearch.Hour,
							min = endOfDaySearch.Minute,
							sec = endOfDaySearch.Second
						}
					}
				}
			}
		};

		var searchContent = new StringContent(
			System.Text.Json.JsonSerializer.Serialize(payload),
			Encoding.UTF8,
			"application/json");

		var url = _auth.BaseUrl + "?cmd=Search" + _auth.GetAuthQueryParameters();
		var response =
			await _http.PostAsync(url, searchContent, cancellationToken)
				.ConfigureAwait(false)
			;
		cancellationToken.ThrowIfCancellationRequested();

		// Throws HttpRequestException on a non-success status, which SearchAsync turns into an
		// error message.
		response.EnsureSuccessStatusCode();

		var content = await response.Content
			.ReadAsStringAsync(cancellationToken)
			.ConfigureAwait(false)
			;
		cancellationToken.ThrowIfCancellationRequested();

		// Invalid JSON throws JsonException, which SearchAsync does not turn into an error
		// message.
		using var doc = JsonDocument.Parse(content);
		var root = doc.RootElement;

		if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
		{
			return (null, "API error in SearchSingleDayAsync: Unexpected response format. Expected JSON array.");
		}
		// Only the first element is read, matching the single command that was sent.
		var respObj = root[0];
		if (!respObj.TryGetProperty("code", out var codeEl) || !codeEl.TryGetInt32(out var code))
		{
			return (null, "API error in SearchSingleDayAsync: 'code' field missing or invalid in response.");
		}

		// A zero code with no File array yields an empty list, not an error.
		if (code == 0)
		{
			// Success
			if (respObj.TryGetProperty("value", out var valueEl) &&
			    valueEl.TryGetProperty("SearchResult", out var resultEl) &&
			    resultEl.TryGetProperty("File", out var filesEl) &&
			    filesEl.ValueKind == JsonValueKind.Array)
			{
				foreach (var fileEl in filesEl.EnumerateArray())
				{
					// An entry missing any of the five fields is logged and skipped rather than
					// failing the whole day.
					if (!fileEl.TryGetProperty("name", out var nameEl) ||
					    !fileEl.TryGetProperty("StartTime", out var startTimeEl) ||
					    !fileEl.TryGetProperty("EndTime", out var endTimeEl) ||
					    !fileEl.TryGetProperty("size", out var sizeEl) ||
					    !fileEl.TryGetProperty("type", out var typeEl))
					{
						// Log or handle missing properties
						Console.Error.WriteLine($"Skipping file entry (SearchSingleDayAsync), missing or invalid properties: {fileEl.ToString()}");
						continue;
					}

					// The size may be a JSON number or a numeric string; anything else skips the
					// entry.
					long sizeInBytes = 0;
					if (sizeEl.ValueKind == JsonValueKind.Number)
					{
						sizeInBytes = sizeEl.GetInt64();
					}
					else if (sizeEl.ValueKind == JsonValueKind.String && long.TryParse(sizeEl.GetString(), out long parsedSize))
					{
						// Size may also come as a numeric string, taken as bytes
						sizeInBytes = parsedSize;
					}
					else
					{
						Console.Error.WriteLine($"Skipping file entry (SearchSingleDayAsync), unparsable size: {sizeEl.ToString()}");
						continue;
					}

					files.Add(new VideoFile
					{
						Name = nameEl.GetString()!, 						// Store full path is source for Playback API
						StartTime = ParseTime(startTimeEl),
						EndTime = ParseTime(endTimeEl),
						SizeBytes = sizeInBytes,
						StreamType = typeEl.GetString()! // "main" or "sub"
					});
				}
			}
		}
		else
		{
			string errorDetail = "Unknown API error";
			// The top-level code is reported unless the error object carries its own rspCode.
			int rspCode = code; // Default to the codeEl if specific detail is missing
			if (respObj.TryGetProperty("error", out var errorEl))
			{
				if (errorEl.TryGetProperty("detail", out var detailEl) && detailEl.ValueKind == JsonValueKind.String)
				{
					errorDetail = detailEl.GetString()!;
				}
				if (errorEl.TryGetProperty("rspCode", out var rspCodeEl) && rspCodeEl.TryGetInt32(out int parsedRspCode))
				{
					rspCode = parsedRspCode;
				}
			}
			return (null, $"API error in SearchSingleDayAsync, RspCode: {rspCode}, Detail: {errorDetail}. Check camera's SD card.");
		}

		return (files, null);
	}

	/// <summary>
	/// Reads six integer fields into a DateTime with an unspecified Kind; a missing field or an
	/// out-of-range value throws.
	/// </summary>
	private static DateTime ParseTime(JsonElement el)
	{
		return new DateTime(
			el.GetProperty("year").GetInt32(),
			el.GetProperty("mon").GetInt32(),
			el.GetProperty("day").GetInt32(),
			el.GetProperty("hour").GetInt32(),
			el.GetProperty("min").GetInt32(),
			el.GetProperty("sec").GetInt32()
		);
	}
}
