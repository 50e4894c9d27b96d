/*
 * Checks that CreatePartsFileAsync writes a list that ffmpeg's concat demuxer accepts, even with a
 * path containing an apostrophe and a blank entry among the inputs. A null result is the expected
 * success value.
 */
using Nornevia;

namespace Camera.Tests;

public class FFmpegUtilsTests
{
    [Fact]
    public async Task PartsFileIsAConcatListThatFfmpegReads()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string first = Path.Combine(dir, "a.mp4"), second = Path.Combine(dir, "it's b.mp4"), list = Path.Combine(dir, "parts.txt"), merged = Path.Combine(dir, "merged.mp4");
        Media.Clip(first, 1);
        Media.Clip(second, 2);
        Assert.Null(await FFmpegUtils.CreatePartsFileAsync([first, " ", second], list));
        // The "-safe 0" option allows absolute paths in the list, and joining the 1 s and 2 s
        // clips by stream copy must give about 3 s.
        Media.Run("ffmpeg", "-v", "error", "-f", "concat", "-safe", "0", "-i", list, "-c", "copy", merged);
        Assert.Equal(3.0, Media.Duration(merged), 1);
        Directory.Delete(dir, true);
    }
}
