/*
 * Tests how run settings are built: flags are parsed and checked for known keys, a JSON config
 * file is loaded, the two are merged with the flags winning, and validation throws on a sport
 * value it does not accept.
 */
using Core.Runtime;

public class PipelineSettingsTests
{
    [Fact]
    public void FlagsOverrideTheConfigFile()
    {
        var config = Path.Combine(Path.GetTempPath(), $"core-tests-{Guid.NewGuid():N}.json");
        File.WriteAllText(config, """{ "mode": "basic", "input": "match.mp4", "sport": "basketball", "output": "config.mp4" }""");
        var flags = PipelineSettings.ParseFlagArguments(["--config", config, "--sport", "handball", "--output", "cli.mp4"]);
        PipelineSettingsValidator.ValidateKnownKeys(flags, PipelineSettingsConfigScope.RunConfig, "CLI");
        // Merge takes the file document first and the flags second, so sport and output come from
        // the flags while mode and input come from the file alone.
        var merged = PipelineSettings.Merge(PipelineSettings.LoadDocument(config, PipelineSettingsConfigScope.RunConfig), flags);
        var options = PipelineSettings.BuildRunRequest(merged).Options;
        Assert.Equal(ProcessingMode.Basic, options.Mode);
        Assert.Equal(["match.mp4"], options.Input);
        Assert.Equal(Sport.Handball, options.Sport);
        Assert.Equal("cli.mp4", options.OutputPath);
    }

    [Fact]
    public void ValidatorRejectsABadValue()
    {
        var flags = PipelineSettings.ParseFlagArguments(["--mode", "basic", "--sport", "curling"]);
        Assert.Throws<PipelineConfigException>(() => PipelineSettingsValidator.ValidateConfig(flags, PipelineSettingsConfigScope.RunConfig));
    }
}
