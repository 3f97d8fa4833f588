/*
 * With no setUp, World writes no config, so the file read here is the one that start created
 * itself. It must carry an InstalledUtc stamp, and HomeSeer must hold two action types.
 */
using System.IO;
using Xunit;

namespace HSPI_IxneTec
{
    public class StartTests
    {
        [Fact]
        public void StartCreatesTheStampedConfigurationAndRegistersBothActionTypes()
        {
            using (var world = new World())
            {
                string json = File.ReadAllText(Path.Combine(world.Folder, "Data", "IxneTec", "IxneTec.json"));
                PluginConfig saved = Newtonsoft.Json.JsonConvert.DeserializeObject<PluginConfig>(json);
                Assert.NotEqual(string.Empty, saved.InstalledUtc);
                Assert.Equal(2, world.House.ActionTypeNames().Count);
            }
        }
    }
}
