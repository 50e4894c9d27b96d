/*
 * Holds camera credentials and a shared HttpClient for the camera's api.cgi endpoint. ConnectAsync
 * checks the credentials by logging in and logging out again straight away, so no session token
 * stays held on success. Later requests can carry the credentials in the query string built by
 * GetAuthQueryParameters. When a public-key hash is supplied, requests go over HTTPS and the
 * server certificate is accepted only if its key hash matches that value.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Utils.CameraInterface.Providers.Reolink;

public class ReolinkAuthenticator
{
    /// <summary>
    /// One HttpClient per authenticator; other Reolink classes reach it through the HttpClient
    /// property, together with BaseUrl.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _apiCgiUrl;
    internal HttpClient HttpClient => _http;
    internal string BaseUrl => _apiCgiUrl;
    internal string Ip { get; private set; }
    internal string Username { get; private set; }
    internal string Password { get; private set; }
    /// <summary>
    /// Set only between a successful login and the logout in ConnectAsync. After a successful
    /// ConnectAsync it is null again.
    /// </summary>
    internal string? Token { get; private set; }

    /// <param name="ip">Camera IP address.</param>
    /// <param name="username">Camera username.</param>
    /// <param name="password">Camera password.</param>
    /// <param name="pinnedSpkiSha256Hash">Optional: Hash of the allowed Public Key (SPKI) of the self-signed camera server.</param>
    public ReolinkAuthenticator(string ip, string username, string password, string? pinnedSpkiSha256Hash = null)
    {
        Ip = ip ?? throw new ArgumentNullException(nameof(ip));
        Username = username ?? throw new ArgumentNullException(nameof(username));
        Password = password ?? throw new ArgumentNullException(nameof(password));

        // A non-blank hash switches on both HTTPS and the pin check. Without one, requests use
        // plain HTTP and no certificate callback is installed.
        bool isPinning = !string.IsNullOrWhiteSpace(pinnedSpkiSha256Hash);

        var handler = new HttpClientHandler();
        if (isPinning)
        {
            // The callback ignores chain and sslPolicyErrors, so a self-signed certificate is
            // accepted whenever its key hash matches the pin, and rejected otherwise.
            handler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
                IsPublicKeyPinned(cert, pinnedSpkiSha256Hash);
        }

        _http = new HttpClient(handler);
        _apiCgiUrl = $"{(isPinning ? "https" : "http")}://{Ip}/api.cgi";
    }

    public async Task<string?> ConnectAsync(CancellationToken cancellationToken = default)
    {
        // The camera API takes a JSON array of command objects; this one sends a single Login
        // command with the stored credentials.
        var anonymousBody = new[]
        {
            new
            {
                cmd   = "Login",
                param = new
                {
                    user = new { Version = "0", username = Username, password = Password }
                }
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(anonymousBody), Encoding.UTF8, "application/json");

        try
        {
            var response = await _http
                .PostAsync($"{_apiCgiUrl}?cmd=Login", content, cancellationToken)
                .ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            // A non-2xx status throws here and ends up in the catch below as an "unexpected error"
            // string.
            response.EnsureSuccessStatusCode();

            string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            using var doc = JsonDocument.Parse(json);

            // The reply must be a non-empty JSON array, and only its first element is inspected.
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
            {
                return $"Invalid response format error in ConnectAsync: {json}";
            }

            var first = doc.RootElement[0];

            // Success is recognised only by the path value.Token.name, which holds the session
            // token.
            if (first.TryGetProperty("value", out var valueElem)
                && valueElem.TryGetProperty("Token", out var tokenElem)
                && tokenElem.TryGetProperty("name", out var nameElem))
            {
                Token = nameElem.GetString();

                // The token is used only to log straight back out, which checks the credentials
                // without leaving a session open. If logout fails, its message is returned and
                // Token stays set.
                var logoutMessage = await LogoutAsync(cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                if (logoutMessage != null)
                {
                    return logoutMessage;
                }

                Token = null;

                return null;
            }

            // A failed login is recognised by error.detail, whose text is passed back to the
            // caller.
            if (first.TryGetProperty("error", out var errorElem)
                && errorElem.TryGetProperty("detail", out var detailElem))
            {
                return $"Authentification error in ConnectAsync: {detailElem.GetString()}";
            }
        }
        catch (Exception ex)
        {
            return $"Unexpected error in ConnectAsync: {ex.Message}";
        }

        // Reached when the first element has neither a token nor an error detail.
        return "Unexpected error in ConnectAsync.";
    }

    private async Task<string?> LogoutAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(Token))
        {
            return "Authentification error in LogoutAsync: token is not initialized.";
        }
        try
        {
            // The logout call passes the session token in the query string and sends an empty JSON
            // body.
            string url = $"{_apiCgiUrl}?cmd=Logout&token={Token}";

            var content = new StringContent("", Encoding.UTF8, "application/json");

            var response = await _http.PostAsync(url, content, cancellationToken)
                .ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            string body = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            if (!response.IsSuccessStatusCode)
            {
                return $"API error in IsRecordingEnabledAsync: RspCode: {response.StatusCode}, Detail: {body}.";
            }

            // Indexing throws if the body is not a non-empty array; the catch turns that into an
            // error string.
            using var doc = JsonDocument.Parse(body);
            var first = doc.RootElement[0];

            // Logout counts as successful only if the top-level code is 0 and value.rspCode is
            // 200.
            if (first.TryGetProperty("code", out var codeElem) && codeElem.GetInt32() == 0
                    && first.TryGetProperty("value", out var valElem)
                    && valElem.TryGetProperty("rspCode", out var rspCodeElem) && rspCodeElem.GetInt32() == 200)
            {
                return null;
            }

            return $"Unexpected error in ConnectAsync.";
        }
        catch (Exception ex)
        {
            return $"Unexpected error in ConnectAsync: {ex.Message}";
        }
    }

    /// <summary>
    /// Both values are URL-escaped, so "a b&amp;c" becomes "a%20b%26c". The leading "&amp;" means
    /// the result is appended to a URL that already has a query string. If either value is empty it
    /// logs an error and returns an empty string.
    /// </summary>
    public string GetAuthQueryParameters()
    {
        if (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
        {
            return $"&user={Uri.EscapeDataString(Username)}&password={Uri.EscapeDataString(Password)}";
        }
        else
        {
            Console.Error.WriteLine("Error: Attempted to get auth query parameters but Username or Password was not set in ReolinkAuthenticator.");
            return string.Empty;
        }
    }

    /// <summary>
    /// Hashes the certificate's DER-encoded SubjectPublicKeyInfo with SHA-256, Base64-encodes the
    /// hash and compares it with the configured value. It returns false and logs the reason for a
    /// null certificate or a mismatch.
    /// </summary>
    private bool IsPublicKeyPinned(X509Certificate2? serverCertificate, string? configuredPinnedSpkiHash)
    {
        if (serverCertificate == null)
        {
            Console.Error.WriteLine($"Public Key Pinning check failed for {Ip}: Server certificate was null.");
            return false;
        }

        byte[] publicKeyBytes = serverCertificate.PublicKey.ExportSubjectPublicKeyInfo();

        if (publicKeyBytes == null)
        {
            Console.Error.WriteLine($"Public Key Pinning check failed for {Ip}: Could not retrieve public key (SPKI) from server certificate.");
            return false;
        }

        using SHA256 sha256 = SHA256.Create();
        byte[] actualSpkiHashBytes = sha256.ComputeHash(publicKeyBytes);
        string actualSpkiHash = Convert.ToBase64String(actualSpkiHashBytes);

        bool pinMatches = string.Equals(actualSpkiHash, configuredPinnedSpkiHash, StringComparison.OrdinalIgnoreCase);

        if (!pinMatches)
        {
            Console.Error.WriteLine($"Public Key Pinning Mismatch for {Ip}. Server SPKI Hash: {actualSpkiHash}. Expected SPKI Hash: {configuredPinnedSpkiHash}");
            return false;
        }

        return true;
    }
}
