/*
 * Loads the plugin into an empty game folder and checks what startup leaves behind: a config file
 * with a commented General section, the listed defaults and exactly 32 settings, a README in the
 * LUT folder, the code-injection flag and the initialization log line.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace TSCustomLut.Tests
{
    public sealed class StartTests : HostTest
    {
        [Fact]
        public void StartingInAnEmptyGameFolderWritesTheConfigAndTheLutFolderAndMarksTheGameModded()
        {
            LoadPlugin();

            string cfg = File.ReadAllText(ConfigPath);
            Assert.Contains("[General]\n\n## Hotkey to open/close the TSCustomLut window.\nToggleKey = F4\n", cfg);
            foreach (string entry in new[] { "Language = EN", "WindowX = -1", "Enabled = true", "Tonemapper = ACESFilmic", "SelectedLut = None",
                         "Exposure = 0", "AutoExposureLowPercentile = 0.15", "IndoorDarkenEv = 0.75", "ShadowTintStrength = 0.45" })
            {
                Assert.Contains("\n" + entry + "\n", cfg);
            }

            // The pattern matches each line that starts with letters followed by " = ", so adding
            // or removing a setting changes this count.
            Assert.Equal(32, Regex.Matches(cfg, "\n[A-Za-z]+ = ").Count);
            Assert.True(File.Exists(Path.Combine(LutDir, "README.txt")));
            Assert.True(AppStateManager.UsingCodeInjection);
            Assert.Contains("[Info   :TSCustomLut] TSCustomLut v1.0.0 initialized (hotkey: F4).", Log);
        }
    }
}
