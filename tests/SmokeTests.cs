using Solbetec.SystemInfo;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void OsIsUnix()
    {
        Assert.Equal(OS.PlatformInfo.Unix, OS.GetOperatingSystem());
    }
}
