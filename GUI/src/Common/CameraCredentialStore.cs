using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Core.Utils.Logging;
using Core.Runtime;

namespace GUI.Common
{
    /// <summary>
    /// The saved login credentials of the cameras, keyed by IP address, in
    /// <c>camera_credentials.json</c> in the persistent data directory.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The username is kept in the index. The password is stored where the platform keeps secrets:
    /// </para>
    /// <list type="bullet">
    /// <item><description><b>macOS</b>: the keychain, as a generic password under
    /// <see cref="KeychainService"/> with the IP as the account</description></item>
    /// <item><description><b>Linux</b>: a plaintext file at
    /// camera_pw_&lt;IP with ':' replaced by '_'&gt;.txt in the persistent data directory (mode 600)</description></item>
    /// <item><description><b>Windows</b>: System.Security.Cryptography.ProtectedData.Protect
    /// (DataProtectionScope.CurrentUser, entropy null), base64 in the index</description></item>
    /// </list>
    /// </remarks>
    internal static class CameraCredentialStore
    {
        /// <summary>
        /// One camera's credentials as recorded in the index. Outside Windows the password is not
        /// kept in this file.
        /// </summary>
        /// <param name="Stale">
        /// Set when the saved credentials were used and asked for again.
        /// </param>
        /// <param name="WindowsCipher">
        /// The saved password encrypted for the current Windows user. Empty elsewhere, where the
        /// password is stored outside the index.
        /// </param>
        internal sealed record SavedCamera(
            string Ip,
            string Manufacturer,
            string Model,
            string Username,
            bool Stale = false,
            string? WindowsCipher = null);

        /// <summary>
        /// The generic-password service a camera's password is stored under in the macOS keychain.
        /// </summary>
        private const string KeychainService = "Autocam Camera";

        /// <summary>
        /// The shared credential index this app reads and writes, in the persistent data directory.
        /// </summary>
        private static string FilePath => Path.Combine(EnvironmentResolver.AutocamPersistentPath,
            "camera_credentials.json");

        /// <summary>The saved credentials for the camera at this IP, if there are any.</summary>
        public static SavedCamera? Find(string ip) =>
            Load().Cameras?.FirstOrDefault(c => c.Ip == ip);

        /// <summary>
        /// The saved password for this camera. Returns null when none is saved or it cannot be read.
        /// </summary>
        public static string? LoadPassword(SavedCamera entry)
        {
            try
            {
                string? password = RetrievePassword(entry);
                if (string.IsNullOrEmpty(password)) return null;
                // Registering the password lets later log lines mask it. Empty values are never
                // registered because they return null first.
                LogRedactor.Register(password);
                return password;
            }
            catch (Exception ex)
            {
                Logger.Log($"Credential store: could not read the password for {entry.Ip}: {ex.Message}",
                    logToErrorStream: true);
                return null;
            }
        }

        /// <summary>
        /// Records the credentials a successful open just used, so the next open can reuse them.
        /// </summary>
        public static void Save(string ip, string? manufacturer, string? model, string username,
            string password)
        {
            try
            {
                string? cipher = StorePassword(ip, password);
                // Manufacturer and model can be null here and are then written as null in the
                // index.
                var entry = new SavedCamera(ip, manufacturer!, model!, username, false, cipher);
                // The old entry for this IP is dropped before the new one is appended, so the
                // index holds at most one entry per IP and Stale starts false again. The password
                // is stored first, so if storing throws, the index is left as it was.
                Update(cameras => [..cameras.Where(c => c.Ip != ip), entry]);
            }
            catch (Exception ex)
            {
                Logger.Log($"Credential store: could not save the password for {ip}: {ex.Message}",
                    logToErrorStream: true);
            }
        }

        /// <summary>
        /// Forgets a camera's credentials: its entry in the index and the password the platform
        /// keeps for it, so a camera can be removed without leaving a secret behind.
        /// </summary>
        public static void Delete(string ip)
        {
            try
            {
                DeletePassword(ip);
            }
            catch (Exception ex)
            {
                Logger.Log($"Credential store: could not delete the password for {ip}: {ex.Message}",
                    logToErrorStream: true);
            }

            // The index entry is removed even when deleting the platform password failed, so this
            // camera stops being offered.
            Update(cameras => [..cameras.Where(c => c.Ip != ip)]);
        }

        /// <summary>
        /// Marks this camera's saved credentials as stale.
        /// </summary>
        public static void MarkStale(string ip) =>
            Update(cameras => [..cameras.Select(c => c.Ip == ip ? c with { Stale = true } : c)]);

        /// <summary>The saved cameras as written to the index file.</summary>
        private sealed record CredentialIndex(SavedCamera[]? Cameras = null);

        private static CredentialIndex Load()
        {
            try
            {
                // A missing file, or JSON that deserializes to null, gives an empty index. A file
                // that cannot be read or parsed also gives an empty index, and the next Update
                // then overwrites it.
                return File.Exists(FilePath)
                    ? System.Text.Json.JsonSerializer.Deserialize<CredentialIndex>(
                        File.ReadAllText(FilePath)) ?? new()
                    : new();
            }
            catch (Exception ex)
            {
                Logger.Log($"Credential store: could not read {FilePath}: {ex.Message}",
                    logToErrorStream: true);
                return new();
            }
        }

        private static void Update(Func<SavedCamera[], SavedCamera[]> change)
        {
            try
            {
                // Each change reloads the file, so it applies to the latest saved state rather
                // than to a cached copy.
                var index = Load();
                // A null Cameras array is treated as empty, so the change function always receives
                // an array.
                var updated = change(index.Cameras ?? []);
                File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(
                    index with { Cameras = updated }));
            }
            catch (Exception ex)
            {
                Logger.Log($"Credential store: could not write {FilePath}: {ex.Message}",
                    logToErrorStream: true);
            }
        }

        /// <summary>
        /// Stores the password where the platform keeps secrets, and returns what belongs in the
        /// shared index.
        /// </summary>
        private static string? StorePassword(string ip, string password)
        {
            if (OperatingSystem.IsWindows())
            {
                // With entropy null and CurrentUser scope, only the same Windows user account can
                // decrypt the password.
                byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null,
                    DataProtectionScope.CurrentUser);
                // The password is encrypted as binary data, and base64 stores that data as a plain
                // string in the JSON index.
                return Convert.ToBase64String(cipher);
            }

            if (OperatingSystem.IsMacOS())
            {
                // Add-or-replace, so an existing item is updated in place rather than duplicated.
                int exit = RunSecurityFromInput(["add-generic-password", "-U",
                    "-s", KeychainService, "-a", ip, "-w", password]);
                // Throwing here makes Save log the failure and skip the index update, so no entry
                // exists without a password behind it.
                if (exit != 0) throw new InvalidOperationException($"the keychain rejected the item");
                return null;
            }

            // Linux: a plaintext file in the persistent data directory with its mode restricted
            // to the current user.
            string path = PasswordFilePath(ip);
            File.WriteAllText(path, password);
            // The mode is set to read and write for the owner only, which is mode 600.
            File.SetUnixFileMode(path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return null;
        }

        /// <summary>Reads a saved password back out of the platform's secret store, or null.</summary>
        private static string? RetrievePassword(SavedCamera entry)
        {
            if (OperatingSystem.IsWindows())
            {
                // An entry with no cipher, for example one written on another OS, yields null
                // instead of throwing.
                return string.IsNullOrEmpty(entry.WindowsCipher)
                    ? null
                    : Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(entry.WindowsCipher), null,
                        DataProtectionScope.CurrentUser));
            }

            if (OperatingSystem.IsMacOS())
            {
                int exit = RunSecurity(["find-generic-password",
                    "-s", KeychainService, "-a", entry.Ip, "-w"], out string output);
                // The tool prints the password followed by a newline. Only trailing newlines are
                // trimmed, so spaces that belong to the password are kept.
                return exit == 0 ? output.TrimEnd('\n') : null;
            }

            // Only the IP decides the file name, so the entry's username plays no part in finding
            // the password.
            string path = PasswordFilePath(entry.Ip);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        private static void DeletePassword(string ip)
        {
            if (OperatingSystem.IsWindows())
            {
                // Windows stored the password in the index, which Update rewrites without this
                // camera.
                return;
            }

            if (OperatingSystem.IsMacOS())
            {
                // The exit code is ignored, so deleting a camera that has no keychain item is not
                // treated as an error.
                RunSecurity(["delete-generic-password", "-s", KeychainService, "-a", ip],
                    out _);
                return;
            }

            // File.Delete does not throw when the file does not exist.
            File.Delete(PasswordFilePath(ip));
        }

        /// <summary>
        /// The plaintext password file under Linux, in the persistent data directory, mode 600.
        /// </summary>
        private static string PasswordFilePath(string ip) =>
            Path.Combine(EnvironmentResolver.AutocamPersistentPath,
                $"camera_pw_{ip.Replace(':', '_')}.txt");

        /// <summary>
        /// Runs /usr/bin/security in interactive mode and writes this command to its standard input,
        /// so the arguments stay off the command line. Returns nonzero when the tool reports an error.
        /// </summary>
        private static int RunSecurityFromInput(string[] args)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "/usr/bin/security",
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            startInfo.ArgumentList.Add("-i");

            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("could not start /usr/bin/security");
            // Each argument is double-quoted with backslash and quote escaped, so it is read as one
            // argument by the tool's command parser.
            process.StandardInput.Write(string.Join(" ", args.Select(a =>
                "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")) + "\n");
            process.StandardInput.Close();
            process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // In interactive mode a failed command may still exit 0, so an error message counts
            // as failure.
            return process.ExitCode != 0 ? process.ExitCode : (error.Trim().Length > 0 ? 1 : 0);
        }

        /// <summary>
        /// Runs /usr/bin/security with these arguments and returns its exit code and standard output.
        /// </summary>
        private static int RunSecurity(string[] args, out string output)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "/usr/bin/security",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList passes each value as one argument without shell parsing, so a password
            // containing spaces or quotes reaches the keychain unchanged.
            foreach (string arg in args) startInfo.ArgumentList.Add(arg);

            // Process.Start can return null, and that case is turned into an exception so the
            // callers' catch blocks log it.
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("could not start /usr/bin/security");
            output = process.StandardOutput.ReadToEnd();
            // Standard error is read and discarded so the tool's messages never reach the app's
            // output; only the exit code reports failure.
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
