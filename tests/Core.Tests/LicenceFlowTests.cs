/*
 * Activating a made-up key through LicenceFlow, with a Manager rooted in the temp folder, must
 * fail with a message that mentions the refusal.
 */
using Once.UserBase;

public class LicenceFlowTests
{
    [Fact]
    public async Task ActivationFailsWithTheServiceRefusal()
    {
        var (ok, message) = await LicenceFlow.ActivateAsync(new Manager(Path.GetTempPath(), Path.GetTempPath()), "TEST-KEY-0001");
        Assert.False(ok);
        Assert.Contains("refused", message);
    }
}
