using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using com.zenmerix.game.push;
using RentaBex.Common.Plugin.Network;
using RentaBex.PlayReal.Plugin.Network;
using Xunit;
using PlayRealPersistence = RentaBex.PlayReal.Plugin.Manager.Persistence.Persistence;

/// The game's online code against the server stand-in, in-process on loopback: two game-server clients (the
/// game's PlayRealGameController each) meet through the lobby and play.
public class NetworkTests : IDisposable
{
    readonly PlatformServer.GameServer platform = new PlatformServer.GameServer(0);
    readonly RestAPI rest = new RestAPI();
    readonly List<ServerConnection> links = new List<ServerConnection>();
    string anonymousToken, accessToken;

    public NetworkTests()
    {
        platform.Start();
        Environment.SetEnvironmentVariable("GAME_SERVER", "127.0.0.1:" + platform.Port);
        rest.ConnectionSuccessEvent += tokens => anonymousToken = tokens.access_token;
        rest.AuthenticationSuccessEvent += tokens => accessToken = tokens.access_token;
        rest.Connect();
        Until(() => anonymousToken != null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GAME_SERVER", null);
        platform.Stop();
    }

    /// Runs the SDK's frame-loop pump until the condition holds (what arrives is handled only there).
    void Until(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed.TotalSeconds < 10, "no answer from the server");
            rest.Pump();
            links.ForEach(l => l.Pump());
            Thread.Sleep(5);
        }
    }

    /// A logged-in game-server client: the account is created and authenticated through the REST API.
    PlayRealGameController Client(string login)
    {
        accessToken = null;
        rest.CreateAccount(anonymousToken, login + "@mail.test", "secret", false, login);
        rest.Authentication(login, "secret");
        Until(() => accessToken != null);

        ServerConnection link = new ServerConnection();
        links.Add(link);
        PlayRealGameController client = new PlayRealGameController();
        client.Init(link, new PlayRealPersistence());
        client.Connect();
        Until(() => client.IsConnected);
        client.AuthenticateWithAccessToken(login, accessToken, null, Devices.Type.MOBILE_PHONE, null);
        Until(() => client.IsLoggedIn);
        return client;
    }

    [Fact]
    public void LobbyListJoinAndACommitReachingTheOtherSeat()
    {
        PlayRealGameController king = Client("arthur"), assassins = Client("mordred");
        List<NetworkManager.OnlineGameData> lobby = null;
        assassins.onGameListReceived += list => lobby = list;
        king.EnterLobby();
        assassins.EnterLobby();
        king.CreateGame(2, true, new byte[6], true);
        Until(() => lobby != null && lobby.Count == 1);
        Assert.Equal("arthur", lobby[0].kingPlayerName);
        Assert.Equal(2, lobby[0].MapId);
        Assert.False(lobby[0].isMyGame);

        int started = 0;
        bool granted = false;
        List<int> citizens = null;
        king.onGameStarted += rated => started++;
        assassins.onGameStarted += rated => started++;
        assassins.onActionRequired += () => granted = true;
        king.onCitizensReceived += ids => citizens = ids;
        assassins.JoinGame(lobby[0].GameID, new byte[6]);
        Until(() => started == 2 && granted && king.PlayersSeats.Count == 2);
        Assert.Equal(GameManager.EPlayerRole.King, king.GetLocalPlayerRole());
        Assert.Equal(GameManager.EPlayerRole.Assassins, assassins.GetLocalPlayerRole());

        assassins.SendCitizensIds(new List<int> { 4, 8, 15 });
        Until(() => citizens != null);
        Assert.Equal(new List<int> { 4, 8, 15 }, citizens);
    }
}
