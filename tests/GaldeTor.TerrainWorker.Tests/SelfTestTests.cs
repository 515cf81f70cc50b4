using Xunit;

namespace GaldeTor.TerrainWorker.Tests;

public class SelfTestTests
{
    [Fact]
    public void SelfTestPassesEveryCheckOfEveryWarpMode()
    {
        string work = Path.Combine(Path.GetTempPath(), "galdetor-self-test-" + Guid.NewGuid().ToString("N"));

        var (code, stdout, stderr) = Worker.Run("--self-test", work);

        Assert.True(code == 0, stdout + stderr);
        Assert.Contains(" 0 failures.", stdout);
        Assert.False(Directory.Exists(work));
    }
}
