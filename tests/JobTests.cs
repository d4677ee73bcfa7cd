using Xunit;

namespace DynamicStorageMeatRack.Tests
{
    public class JobTests
    {
        [Fact]
        public void Start_BindsEveryEntryAndInstallsEveryHook()
        {
            string log = World.BootLog;
            Assert.Contains("DynamicStorage Meat Rack 1.1.0 loaded.", log);
            Assert.DoesNotContain("hook failed", log);
            Assert.DoesNotContain("not found", log);
        }
    }
}
