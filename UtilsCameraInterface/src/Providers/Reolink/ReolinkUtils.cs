/*
 * Talks to a Reolink camera over its HTTP command API and builds its RTSP preview URL: live JPEG
 * snapshots, reading and writing the recording schedule, and a fixed main-stream URL. Every
 * request takes its base URL, credentials and HttpClient from the one ReolinkAuthenticator given
 * at construction, and calls GetAuthQueryParameters anew each time, so its current value is what
 * gets sent. Failures inside each request's try block, cancellation included, come back as error
 * strings rather than exceptions, with a null error meaning success. Snapshots from recorded video
 * are handed straight to FFmpegUtils.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

using Utils.CameraInterface.Core;
using Utils.CameraInterface.Core.Models;
using Utils.CameraInterface.Providers.Reolink;

using Nornevia;

namespace Utils.CameraInterface.Providers.Reolink
{
    /// <summary>
    /// Utilities for Reolink cameras, including live snapshots, recording enforcement, and provider-specific RTSP URLs.
    /// </summary>
    public class ReolinkUtils
    {
        /// <summary>
        /// Source of BaseUrl, Ip, Username, Password and the auth query string used by every method
        /// below.
        /// </summary>
        private readonly ReolinkAuthenticator _auth;
        private readonly HttpClient _http;

        /// <summary>
        /// Initializes a new instance of the <see cref="ReolinkUtils"/> class.
        /// </summary>
        public ReolinkUtils(ReolinkAuthenticator auth)
        {
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
            // The client is borrowed from the authenticator, so all requests go through the same
            // HttpClient; this class neither creates nor disposes it.
            _http = auth.HttpClient;
        }

        #region Live Snapshot
        /// <summary>
        /// Static, so one generator is shared by all instances; it is used only to build the rs
        /// token for Snap requests.
        /// </summary>
        private static Random _random = new Random();

        /// <summary>
        /// Captures one current JPEG frame from the camera's main stream using the live Snap API.
        /// </summary>
        public async Task<(byte[] Image, string Error)> TakeLiveSnapshotAsync(CancellationToken cancellationToken = default)
        {
            // Because the catch below takes every exception, a cancelled token ends up as an error
            // string here, not as a thrown OperationCanceledException.
            try
            {
                // Generate random 16-character string for RS length requirement
                string rs = new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 16)
                    .Select(s => s[_random.Next(s.Length)]).ToArray());

                // The auth text is appended right after the rs value with no separator, so it has
                // to carry its own leading separator; e.g. BaseUrl?cmd=Snap&channel=0&rs=Ab3...9z
                // followed by the auth parameters.
                string commandUrl = $"{_auth.BaseUrl}?cmd=Snap&channel=0&rs={rs}{_auth.GetAuthQueryParameters()}";
                
                var response = await _http.GetAsync(commandUrl, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                if (!response.IsSuccessStatusCode)
                    return (null, $"HTTP error taking snapshot: {response.StatusCode}");

                // A success status alone is not trusted: a response with no content type, or one
                // not starting with image/, is reported as an error instead of being returned as
                // image bytes.
                string contentType = response.Content.Headers.ContentType?.MediaType;
                if (contentType == null || !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                {
                    string errorText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    return (null, $"Unexpected content type received for snapshot: {response.Content.Headers.ContentType}.");
                }

                byte[] bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                return (bytes, null);
            }
            catch (Exception ex)
            {
                return (null, $"Unexpected error in TakeSnapshotAsync: {ex.Message}");
            }
        }
        #endregion

        #region FFmpeg Video Snapshot
        /// <summary>
        /// Extracts a middle frame from a saved video file stream into a JPEG.
        /// </summary>
        public Task<string> SaveVideoSnapshotAsync(string url, string outputImagePath, CancellationToken cancellationToken = default)
        {
            // Only the URL is taken, not a VideoFile, so the caller resolves the recording's URL
            // first; the fixed 0 is passed through unchanged.
            return FFmpegUtils.SaveVideoSnapshotAsync(url, outputImagePath, 0, cancellationToken);
        }
        #endregion

        #region Recording Enforcement
        /// <summary>
        /// Checks whether the camera currently has schedule recording enabled.
        /// </summary>
        public async Task<(bool IsRecording, string Error)> IsRecordingEnabledAsync(CancellationToken cancellationToken = default)
        {
            // Serialized with default options this becomes
            // [{"cmd":"GetRecV20","action":0,"param":{"channel":0}}]: a one-element array of
            // commands for channel 0.
            var payload = new[]
            {
                new
                {
                    cmd = "GetRecV20",
                    action = 0,
                    param = new { channel = 0 }
                }
            };

            string auth = _auth.GetAuthQueryParameters();
            string url = _auth.BaseUrl + "?cmd=GetRecV20" + auth;

            var content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json");

            try
            {
                var response = await _http.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // A non-2xx status throws here and is turned into an error string by the catch.
                response.EnsureSuccessStatusCode();

                string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                using var doc = JsonDocument.Parse(json);

                // The reply must be a non-empty JSON array; only its first element is examined.
                if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                    return (false, $"Invalid response format error in IsRecordingEnabledAsync: {json}");

                var firstElement = doc.RootElement[0];
                // A code of 0 means success; a missing or non-integer code falls to the else
                // branch, which reports the element's error field.
                if (firstElement.TryGetProperty("code", out var codeProp) && codeProp.TryGetInt32(out int code) && code == 0)
                {
                    if (firstElement.TryGetProperty("value", out var valueProp))
                    {
                        if (valueProp.TryGetProperty("Rec", out var recProp))
                        {
                            // The Rec object is re-read from its raw JSON into the DTO, so the
                            // match between JSON names and DTO members decides what is filled in.
                            var recConfig = JsonSerializer.Deserialize<ReolinkRecV20ConfigDto>(recProp.GetRawText());
                            if (recConfig != null && recConfig.Enable == 1 && recConfig.Schedule?.Table != null)
                            {
                                // Only an exact match with the all-ones table counts as recording;
                                // a partly filled schedule yields false with no error.
                                bool isFullRecording = recConfig.Schedule.Table.Timing == ReolinkScheduleConstants.AllOnesTable;
                                return (isFullRecording, null);
                            }
                        }
                    }
                }
                else
                {
                    string apiError = firstElement.TryGetProperty("error", out var errProp) ? errProp.ToString() : "Unknown API error structure.";
                    return (false, $"API error in IsRecordingEnabledAsync: {apiError}");
                }
            }
            catch (Exception ex)
            {
                return (false, $"Unexpected error in IsRecordingEnabledAsync: {ex.Message}");
            }

            // Reached when the call succeeded but value or Rec is missing, the DTO is null, Enable
            // is not 1, or the schedule table is null: reported as not recording, with no error.
            return (false, null);
        }

        /// <summary>
        /// Enables or disables camera schedule recording.
        /// </summary>
        public async Task<string> SetRecordingEnabledAsync(bool enable, CancellationToken cancellationToken = default)
        {
            string allOnesTable = ReolinkScheduleConstants.AllOnesTable;
            string allZerosTable = ReolinkScheduleConstants.AllZerosTable;

            // A complete config is sent on every call: Overwrite, PreRec and SaveDay are fixed,
            // and the motion and AI tables are set to all zeros whether enabling or disabling, so
            // any such schedule on the camera is replaced.
            var recConfig = new ReolinkRecV20ConfigDto
            {
                Enable = enable ? 1 : 0,
                Overwrite = 1,
                PreRec = 0,
                SaveDay = 0,
                Schedule = new ReolinkRecV20ScheduleDto
                {
                    Channel = 0,
                    Table = new ReolinkRecV20ScheduleTableDto
                    {
                        Timing = enable ? allOnesTable : allZerosTable,
                        MD = allZerosTable,
                        AIPeople = allZerosTable,
                        AIVehicle = allZerosTable
                    }
                }
            };

            // Unlike the Get payload there is no action field; the body is
            // [{"cmd":"SetRecV20","param":{"Rec":{...}}}].
            var payload = new[]
            {
                new
                {
                    cmd = "SetRecV20",
                    param = new { Rec = recConfig }
                }
            };

            string auth = _auth.GetAuthQueryParameters();
            string url = _auth.BaseUrl + "?cmd=SetRecV20" + auth;

            // Null-valued DTO members are left out of the body instead of being sent as null.
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });

            var content = new StringContent(json, Encoding.UTF8, "application/json");

            try
            {
                var response = await _http.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                response.EnsureSuccessStatusCode();

                string resJson = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                using var doc = JsonDocument.Parse(resJson);

                if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                    return $"Invalid response format error in SetRecordingEnabledAsync: {resJson}";

                var firstElement = doc.RootElement[0];
                // Same success rule as the read: only an integer code of 0 gives a null result.
                if (firstElement.TryGetProperty("code", out var codeProp) && codeProp.TryGetInt32(out int code) && code == 0)
                {
                    return null; // Success
                }

                string apiError = firstElement.TryGetProperty("error", out var errProp) ? errProp.ToString() : "Unknown API error structure.";
                return $"API error in SetRecordingEnabledAsync: {apiError}";
            }
            catch (Exception ex)
            {
                return $"Unexpected error in SetRecordingEnabledAsync: {ex.Message}";
            }
        }
        #endregion

        #region Provider specific URLs

        /// <summary>
        /// Returns the RTSP main-stream URL for Reolink preview.
        /// </summary>
        public (string LiveUrl, string Error) GetLiveStreamUrl()
        {
            int rtspPort = 554;
            string previewChannel = "01";
            string stream = "main"; // main or sub
            // Credentials are percent-escaped before being placed in the URL, so characters such
            // as @ or : in them do not change how the URL parses.
            string url = $"rtsp://{Uri.EscapeDataString(_auth.Username ?? string.Empty)}:{Uri.EscapeDataString(_auth.Password ?? string.Empty)}@{_auth.Ip}:{rtspPort}/Preview_{previewChannel}_{stream}";
            // No path here produces an error, so Error is null on every return.
            return (url, null);
        }

        #endregion
    }
}
