// Stand-in for Once.UserBase.Manager, the client of the maker's licence service (not available here).
// Remote calls always refuse, the clock is the local one, and no payload ever verifies because no
// verification key ships: nothing passes the licence check.
namespace Once.UserBase;

public class Manager(string payloadDirectory, string fallbackPayloadDirectory)
{
    const string PayloadFileName = "signed_payload.txt";
    const string Refusal = "licence service refused the request: no licence service is reachable";

    // This product's payload, and the payload shared by the maker's products as the fallback.
    string PayloadPath => Path.Combine(payloadDirectory, PayloadFileName);

    public DateTime CurrentDate { get; private set; } = DateTime.UtcNow;
    public DateTime DownloadedExpirationTime { get; } = DateTime.MinValue;
    public DateTime LicenceEndTime { get; } = DateTime.MinValue;
    public string LicenceToken { get; } = "";
    public string LicenceProductName { get; } = "";
    public bool IsLicenceEnded => LicenceEndTime < CurrentDate;
    public bool IsLicenceExpired => IsLicenceEnded || DownloadedExpirationTime < CurrentDate;

    public Task UpdateServerAndTime(double timeoutSeconds, CancellationToken ct)
    {
        CurrentDate = DateTime.UtcNow;
        return Task.CompletedTask;
    }

    public bool CheckIfPayloadFileExists() => File.Exists(PayloadPath);
    public bool LoadFromFile() => Verify(File.ReadAllText(PayloadPath));
    public bool LoadFromFallbackFile()
    {
        string path = Path.Combine(fallbackPayloadDirectory, PayloadFileName);
        return File.Exists(path) && Verify(File.ReadAllText(path));
    }
    // Only a verified payload is saved, and none ever is.
    public bool SaveToFile() => false;
    public void RemovePayloadFile() => File.Delete(PayloadPath);

    public Task<(bool ok, string msg)> LoadFromRemote(string? token, double timeoutSeconds, CancellationToken ct) => Task.FromResult((false, Refusal));
    public Task<(bool ok, string msg)> DeactivateLicenceOnRemote() => Task.FromResult((false, Refusal));

    // Signature check without the maker's public key: nothing verifies.
    static bool Verify(string payload) => false;
}
