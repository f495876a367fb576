using TMPro;
using UnityEngine;
using Xunit;

namespace TSCustomLut.Tests
{
    public sealed class LoginBadgeTests : HostTest
    {
        private const string Entry = "\n<indent=5%>TSCustomLut - 1.0.0</indent>";

        [Fact]
        public void TheLoginModListShowsThePluginWhileItRuns()
        {
            LoadPlugin();
            // With no header, a blank line, the header and the entry are appended; quitting
            // removes all three.
            Assert.Equal("Game text\n\nInstalled Mods:" + Entry, Copyright.text);

            Quit();
            Assert.Equal("Game text", Copyright.text);
        }

        [Fact]
        public void AnExistingHeaderGetsOnlyTheEntryAndIsKeptOnQuit()
        {
            Copyright.text = "Game text\n\ninstalled mods:\n<indent=5%>Other - 2.0</indent>";
            LoadPlugin();
            // A lowercase header is matched, so only the entry is appended and later removed.
            Assert.Equal("Game text\n\ninstalled mods:\n<indent=5%>Other - 2.0</indent>" + Entry, Copyright.text);

            Quit();
            Assert.Equal("Game text\n\ninstalled mods:\n<indent=5%>Other - 2.0</indent>", Copyright.text);
        }

        [Fact]
        public void TheEntryIsNeverAddedTwice()
        {
            LoadPlugin();
            TMP_Text again = null;
            Engine.LoadScene("Login", () => again = new GameObject("Copyright Text").AddComponent<TMP_Text>());
            Assert.Equal("\n\nInstalled Mods:" + Entry, again.text);

            Engine.LoadScene("Login", () =>
            {
                again = new GameObject("Copyright Text").AddComponent<TMP_Text>();
                // Text already listing this plugin, even another version, is left as it is.
                again.text = "Installed Mods:\n<indent=5%>TSCustomLut - 0.9.0</indent>";
            });
            Assert.Equal("Installed Mods:\n<indent=5%>TSCustomLut - 0.9.0</indent>", again.text);
        }

        [Fact]
        public void OtherScenesAndAnUnloadedLoginAreLeftAlone()
        {
            LoadPlugin();
            // Kept alive across the Board load, so after quitting with Login unloaded this text
            // keeps its entry.
            Object.DontDestroyOnLoad(Copyright);
            TMP_Text other = null;
            Engine.LoadScene("Board", () =>
            {
                other = new GameObject("Copyright Text").AddComponent<TMP_Text>();
                other.text = "Board text";
            });
            Assert.Equal("Board text", other.text);

            Quit();
            Assert.Equal("Game text\n\nInstalled Mods:" + Entry, Copyright.text);
        }
    }
}
