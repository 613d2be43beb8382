using HawkNetworking;
using Xunit;

namespace LargerLobbyMod.Tests
{
    public class LobbyTests : GameTest
    {
        [Theory]
        [InlineData("100", 100)]
        [InlineData("0", 8)]
        public void HostingRaisesTheLobbySizeThroughTheHarmonyPrefix(string maxPlayers, int expected)
        {
            Reset("[General]", "MaxPlayers = " + maxPlayers);
            new Plugin().Load();
            var eos = new EOSNetworkManager();

            eos.HostServer(8, "Host");

            Assert.Equal(expected, eos.GetMaxPlayerCount());
        }
    }
}
