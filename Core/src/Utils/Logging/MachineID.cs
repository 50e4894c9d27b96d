using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Core.Utils.Logging;

// --------------------------------------------------------------------------------------
// MachineId - Generates a unique, deterministic ID for this machine based on OS-specific
// hardware identifiers, and caches the result for the session.
//
//   Windows  → W:SHA256 of HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid
//   macOS    → M:SHA256 of IOPlatformUUID (via ioreg)
//   Linux    → L:SHA256 of /etc/machine-id joined to the path of the user's home folder
//   Other OS → ???_Computer (fallback placeholder string)
//
// The raw identifier is salted and SHA-256 hashed so the stored ID never exposes the
// actual hardware UUID. A prefix character (W / M / L) records which OS produced the ID.
// --------------------------------------------------------------------------------------
public static class MachineId
{
    /// <summary>
    /// Empty means not yet computed; once set, every later call returns this value even if a
    /// different salt is passed.
    /// </summary>
    private static string MACHINE_ID = string.Empty; // Session cache
    
    // Gets the machine ID, or constructs it at runtime on the first call.
    public static string Get(string salt = "Once.Salt")
    {
        // The cache is keyed on nothing, so the first caller's salt fixes the ID for the whole
        // session.
        if (!string.IsNullOrEmpty(MACHINE_ID)) return MACHINE_ID;

        // --- macOS ---
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            try
            {
                var process = new System.Diagnostics.Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.FileName = "ioreg";
                process.StartInfo.Arguments = "-d2 -c IOPlatformExpertDevice";
                process.Start();

                // Output is read to the end before waiting for exit so a full pipe buffer cannot
                // stall the child process.
                string rawOutput = process.StandardOutput.ReadToEnd();
                // Takes the text between the quoted IOPlatformUUID key and the next quote; if the
                // key is absent the index throws and the catch supplies the fallback.
                string uuid = rawOutput.Split("\"IOPlatformUUID\" = \"")[1].Split("\"")[0].Trim();

                MACHINE_ID = "M:" + HashString(uuid, salt);
                process.WaitForExit();
            }
            catch
            {
                // Any failure, including ioreg being absent, yields this fixed unhashed string
                // instead of throwing.
                MACHINE_ID = "MacOSMachine";
            }
        }

        // --- Windows ---
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            string? uuid = null;

            try
            {
                // Try registry first
                using var key = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");

                // A missing key or value gives null here, which the next check turns into an
                // exception to reach the PowerShell path.
                uuid = key?.GetValue("MachineGuid")?.ToString();

                if (string.IsNullOrWhiteSpace(uuid))
                    throw new InvalidOperationException("MachineGuid missing");
            }
            catch
            {
                // Fallback: query through PowerShell if registry API failed
                try
                {
                    var process = new System.Diagnostics.Process
                    {
                        StartInfo =
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            FileName = "powershell",
                            Arguments = "-Command \"(Get-ItemProperty -Path 'HKLM:\\SOFTWARE\\Microsoft\\Cryptography').MachineGuid\""
                        }
                    };
                    process.Start();

                    // Reading before WaitForExit avoids blocking on a full output pipe; Trim drops
                    // the trailing newline so it does not change the hash.
                    string output = process.StandardOutput.ReadToEnd().Trim();
                    uuid = output;
                    process.WaitForExit();
                    if (string.IsNullOrWhiteSpace(uuid))
                    {
                        throw new InvalidOperationException("MachineGuid missing"); // trigger final fallback
                    }
                }
                catch
                {
                    // ignored
                }
            }
            finally
            {
                // Runs on every path, so a registry or PowerShell failure still sets an ID; the
                // unhashed fallback carries no W: prefix.
                MACHINE_ID = string.IsNullOrWhiteSpace(uuid)
                    ? "WindowsMachine"
                    : "W:" + HashString(uuid, salt);
            }
        }

        // --- Linux / WSL ---
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // The home path is mixed in so different users on one host get different IDs.
            string userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            string machineId = "";
            List<string> possibleMachineIdPaths = new List<string>()
            {
                "/etc/machine-id", 
                "/var/lib/dbus/machine-id" 
            };

            // The first existing file wins; if neither exists the ID depends only on the home
            // path.
            foreach (string path in possibleMachineIdPaths)
            {
                if (File.Exists(path))
                {
                    // File contents, including any trailing newline, are hashed as read, so they
                    // must stay byte-identical for the ID to stay stable.
                    machineId = File.ReadAllText(path);
                    break;
                }
            }

            // Include user profile path so users on same Linux PC are separate
            string uniqueId = userProfilePath + " @ " + machineId;
            MACHINE_ID = "L:" + HashString(uniqueId, salt);
        }

        // --- Other OS ---
        else
        {
            // All unrecognised platforms share this one value, so IDs here are not unique.
            MACHINE_ID = "???_Computer";
        }

        return MACHINE_ID;
    }
    
    // Gets a deterministic SHA256 hash of a string and returns it.
    // Applies a salt before hashing to help prevent rainbow table attacks
    // and ensure IDs are unique to our application anyway.
    public static string HashString(string text, string salt = "")
    {
        // Empty input gives an empty string rather than the hash of the salt alone.
        if (string.IsNullOrEmpty(text)) return string.Empty;

        // Produces 64 lowercase hex characters; the salt is appended to the text, not prepended.
        return BitConverter
            .ToString(SHA256.HashData(Encoding.UTF8.GetBytes(text + salt)))
            .Replace("-", string.Empty)
            .ToLower();
    }
}
