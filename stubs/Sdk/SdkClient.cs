// Stands in for the online platform SDK's client: the account (REST) API, the game-server connection, their
// managers, the player seats and the game state. Both talk to the server stand-in (stubs/Server) over TCP at
// the address of the setting GAME_SERVER (environment variable, "host:port", default 127.0.0.1:7777). What
// arrives is queued and raised on the game's frame loop by PlayRealManager.Update, never on another thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using ProtoBuf;
using ProtoBuf.Meta;
using UnityEngine;
using UnityEngine.UI;
using com.zenmerix;
using com.zenmerix.async;
using com.zenmerix.game.push;
using RentaBex.Common;
using RentaBex.Common.Plugin.Domain;
using RentaBex.Common.Plugin.Network;
using RentaBex.PlayReal.Plugin.Domain;
using RentaBex.PlayReal.Plugin.Domain.GameState;
using RentaBex.PlayReal.Plugin.Domain.Players;
using RentaBex.PlayReal.Plugin.Network;

namespace RentaBex.Common
{
    /// <summary>
    /// One TCP connection to the server stand-in. A reader thread queues what arrives; Pump runs it on the
    /// caller's (the frame loop's) thread: events by name on the owner, replies on their callbacks.
    /// </summary>
    public class WireLink
    {
        public static string Address => Environment.GetEnvironmentVariable("GAME_SERVER") ?? "127.0.0.1:7777";

        readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        readonly Dictionary<int, Delegate> replies = new Dictionary<int, Delegate>();
        readonly object owner;
        TcpClient tcp;
        bool connected;
        int lastReplyId;
        int outstanding;
        Action onClosed;

        public WireLink(object owner)
        {
            this.owner = owner;
        }

        public bool IsOpen => tcp != null;

        public void Open(Action onOpen, Action onFailed, Action onClosed)
        {
            TcpClient client = new TcpClient { NoDelay = true };
            tcp = client;
            this.onClosed = onClosed;
            string[] address = Address.Split(':');
            new Thread(() =>
            {
                try
                {
                    client.Connect(address[0], int.Parse(address[1]));
                }
                catch (Exception)
                {
                    if (Close(client)) inbox.Enqueue(onFailed);
                    return;
                }
                inbox.Enqueue(() => { if (tcp == client) { connected = true; onOpen(); } });
                try
                {
                    for (WireFrame read = Wire.Read(client.GetStream()); read != null; read = Wire.Read(client.GetStream()))
                    {
                        WireFrame frame = read;
                        if (frame.t == "Done") Interlocked.Decrement(ref outstanding);
                        else inbox.Enqueue(() => { if (tcp == client) Route(frame); });
                    }
                }
                catch (Exception) { }
                if (Close(client)) inbox.Enqueue(onClosed);
            }) { IsBackground = true }.Start();
        }

        /// <summary>Closes the open connection; true when there was one (its end is then the caller's to report).</summary>
        public bool Close()
        {
            return Close(tcp);
        }

        bool Close(TcpClient client)
        {
            lock (inbox)
            {
                if (client == null || tcp != client)
                {
                    return false;
                }
                tcp = null;
                connected = false;
                outstanding = 0;
            }
            client.Close();
            return true;
        }

        public void Enqueue(Action action)
        {
            inbox.Enqueue(action);
        }

        /// <summary>Sends a request; a callback gets the server's reply. Nothing is sent while not connected.</summary>
        public void Send(string type, WireRequest request, Delegate callback = null)
        {
            TcpClient client = tcp;
            if (!connected || client == null)
            {
                return;
            }
            int replyId = 0;
            if (callback != null)
            {
                replyId = ++lastReplyId;
                replies[replyId] = callback;
            }
            Interlocked.Increment(ref outstanding);
            try
            {
                Wire.Write(client.GetStream(), type, replyId, request);
            }
            catch (Exception)
            {
                if (Close(client)) inbox.Enqueue(onClosed);
            }
        }

        /// <summary>
        /// The server ends its handling of each request with "Done": the answers to what was sent are waited for
        /// here (as if the network were faster than a frame), so they are raised in this frame.
        /// </summary>
        public void Pump()
        {
            SpinWait.SpinUntil(() => Volatile.Read(ref outstanding) <= 0, 2000);
            while (inbox.TryDequeue(out Action action))
            {
                action();
            }
        }

        void Route(WireFrame frame)
        {
            Delegate target;
            if (frame.r != 0)
            {
                replies.Remove(frame.r, out target);
            }
            else
            {
                FieldInfo field = owner.GetType().GetField(frame.t, BindingFlags.Instance | BindingFlags.NonPublic);
                target = field?.GetValue(owner) as Delegate;
            }
            if (target == null)
            {
                return;
            }
            ParameterInfo[] parameters = target.GetType().GetMethod("Invoke").GetParameters();
            try
            {
                target.DynamicInvoke(parameters.Length == 0 ? null : new[] { frame.As(parameters[0].ParameterType) });
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}

namespace RentaBex.Common.Plugin.Utils
{
    public class Tuple<T1, T2>
    {
        public T1 Item1;
        public T2 Item2;

        public Tuple(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }
    }
}

namespace RentaBex.Common.Plugin.Utils.Extensions
{
    /// <summary>The game imports this namespace and uses nothing of it.</summary>
    static class ExtensionsNamespace
    {
    }
}

namespace RentaBex.Common.Plugin.Domain
{
    /// <summary>Avatar pictures are not downloaded by the stand-in: the target keeps the picture it shows.</summary>
    public static class DynamicAvatarLoader
    {
        public static void LoadPlayerAvatar(MonoBehaviour host, string url, Image target)
        {
        }
    }
}

namespace RentaBex.Common.Plugin.Network
{
    /// <summary>The account service: connect, search, authenticate, accounts, saved data, ranks, friends.</summary>
    public class RestAPI
    {
        readonly WireLink link;

        public event Action<ApiResponseUser> AccountCreatedEvent;
        public event Action<string> AccountCreationErrorEvent;
        public event Action<string> AuthenticationErrorEvent;
        public event Action<AuthenticationTokens> AuthenticationSuccessEvent;
        public event Action<AuthenticationTokens> ConnectionSuccessEvent;
        public event Action<ApiResponseUser> EmailFoundEvent;
        public event Action EmailNotFoundEvent;
        public event Action<ApiResponseUser> LoginFoundEvent;
        public event Action LoginNotFoundEvent;
        public event Action<ApiResponseUser> SteamUserFoundEvent;
        public event Action LostPasswordEmailSentEvent;
        public event Action<string> LostPasswordErrorEvent;
        public event Action<string> ErrorEvent;
        public event Action RequestTimedOutEvent;

        public RestAPI()
        {
            link = new WireLink(this);
        }

        public void Pump()
        {
            link.Pump();
        }

        /// <summary>Asks for an anonymous token; an unreachable service is reported as a timed-out request.</summary>
        public void Connect()
        {
            if (link.IsOpen)
            {
                Call("Connect", new WireRequest());
                return;
            }
            link.Open(() => Call("Connect", new WireRequest()), () => RequestTimedOutEvent?.Invoke(), () => ErrorEvent?.Invoke("Connection lost"));
        }

        void Call(string type, WireRequest request, Delegate callback = null)
        {
            link.Send(type, request, callback);
        }

        public void SearchByEmail(string token, string email) { Call("SearchByEmail", new WireRequest { token = token, email = email }); }
        public void SearchByLogin(string token, string login, bool exact = false) { Call("SearchByLogin", new WireRequest { token = token, login = login, flag = exact }); }
        public void Authentication(string login, string password) { Call("Authentication", new WireRequest { login = login, password = password }); }
        public void AuthenticationWithRefreshToken(string refreshToken) { Call("AuthenticationWithRefreshToken", new WireRequest { token = refreshToken }); }
        public void AuthenticationWithSteam(uint appId, string ticket) { Call("AuthenticationWithSteam", new WireRequest { id = appId, login = ticket }); }
        public void CreateAccount(string token, string email, string password, bool newsletter, string login) { Call("CreateAccount", new WireRequest { token = token, email = email, password = password, flag = newsletter, login = login }); }
        public void ResetPassword(string token, int userId) { Call("ResetPassword", new WireRequest { token = token, id = userId }); }
        public void LinkWithSteamAccount(string token, string steamUserId, Action onDone) { Call("LinkWithSteamAccount", new WireRequest { token = token, login = steamUserId }, onDone); }
        public void UnlinkWithSteamAccount(string token, string steamUserId, Action onDone) { Call("UnlinkWithSteamAccount", new WireRequest { token = token, login = steamUserId }, onDone); }
        public void GetUserDetails(string token, long userId, Action<UserDetails> onDone) { Call("GetUserDetails", new WireRequest { token = token, id = userId }, onDone); }
        public void GetGameData(string token, Action<OnlineSaveData> onDone) { Call("GetGameData", new WireRequest { token = token }, onDone); }
        public void GetSpecifiedUserData(string token, int userId, Action<OnlineSaveData> onDone) { Call("GetSpecifiedUserData", new WireRequest { token = token, id = userId }, onDone); }
        public void SetGameData(string token, List<KeyValuePair<string, string>> values, Action onDone) { Call("SetGameData", new WireRequest { token = token, values = values }, onDone); }
        public void GetPlayerRanking(string token, int userId, Action<PlayerRanking> onDone) { Call("GetPlayerRanking", new WireRequest { token = token, id = userId }, onDone); }
        public void GetRanking(string token, Action<IEnumerable<RankEntry>> onDone) { Call("GetRanking", new WireRequest { token = token }, onDone); }
        public void GetScoresFromLeaderboard(string token, string lb, string period, int first, int count, Action<ApiResponseUser[]> onDone) { Call("GetScoresFromLeaderboard", new WireRequest { token = token, lb = lb, period = period, first = first, count = count }, onDone); }
        public void GetUserScoreFromLeaderboard(string token, int userId, string lb, string period, Action<ApiResponseUser> onDone) { Call("GetUserScoreFromLeaderboard", new WireRequest { token = token, id = userId, lb = lb, period = period }, onDone); }
        public void PublishScore(string token, string lb, long score, string period, string context, Action onDone = null) { Call("PublishScore", new WireRequest { token = token, lb = lb, score = score, period = period, text = context }, onDone); }
        public void AddFriend(string token, int id, Action onDone) { Call("AddFriend", new WireRequest { token = token, id = id }, onDone); }
        public void RemoveFriend(string token, int id, Action onDone) { Call("RemoveFriend", new WireRequest { token = token, id = id }, onDone); }
        public void GetFriendsList(string token, Action<List<Buddies>> onDone) { Call("GetFriendsList", new WireRequest { token = token }, onDone); }
    }
}

namespace RentaBex.AccountManagement.Plugin.Manager
{
    public class AccountManager
    {
        /// <summary>A new one comes with each PlayRealManager (each start of the game).</summary>
        public static AccountManager Instance { get; internal set; } = new AccountManager();
        public RestAPI RestAPI { get; } = new RestAPI();
    }
}

namespace RentaBex.PlayReal.Plugin.Domain
{
    public enum GameType { None, Distant }
}

namespace RentaBex.PlayReal.Plugin.Domain.GameState
{
    public interface IEvent
    {
    }

    [ProtoContract]
    public class GameStateBase
    {
        [ProtoMember(1)] public List<IEvent> Events = new List<IEvent>();
        [ProtoMember(2)] public List<int> NextPlayers = new List<int>();

        public void CheckGameState()
        {
            Events = Events ?? new List<IEvent>();
            NextPlayers = NextPlayers ?? new List<int>();
        }
    }
}

namespace RentaBex.PlayReal.Plugin.Domain.GameConfiguration
{
    /// <summary>The game imports this namespace and uses nothing of it.</summary>
    static class GameConfigurationNamespace
    {
    }
}

namespace RentaBex.PlayReal.Plugin.Domain.Players
{
    public interface IPlayerSeat
    {
        int LocalId { get; }
        Player DoWPlayer { get; }
        string Name { get; }
    }

    /// <summary>A seat of a game: its id is the seat id of the player sitting there.</summary>
    public abstract class PlayerSeat : IPlayerSeat
    {
        protected PlayerSeat(Player player)
        {
            DoWPlayer = player;
        }

        public int LocalId => DoWPlayer.id;
        public Player DoWPlayer { get; }
        public string Name => DoWPlayer.name;
    }

    public class LocalPlayerSeat : PlayerSeat
    {
        public LocalPlayerSeat(Player player) : base(player) { }
    }

    public class DistantPlayerSeat : PlayerSeat
    {
        public DistantPlayerSeat(Player player, bool online) : base(player) { Online = online; }
        public bool Online { get; set; }
    }

    public class RobotPlayerSeat : PlayerSeat
    {
        public RobotPlayerSeat(Player player) : base(player) { }
    }
}

namespace RentaBex.PlayReal.Plugin.Manager.Persistence
{
    /// <summary>What the client keeps of its session and current game.</summary>
    public class Persistence
    {
        public IGameDetails CurrentGameDetails { get; set; }
        public List<int> InvitationAcceptedByPlayers { get; set; }
        public GameType GameType { get; set; }
        public Session Session { get; set; }
        public Player ConnectedPlayer { get; set; }
        public List<IPlayerSeat> PlayerSeats { get; set; }
        public GameStateBase GameState { get; set; }
    }
}

namespace RentaBex.PlayReal.Plugin.Manager
{
    /// <summary>Holds the game-server connection and the persistence; raises the SDK's events each frame.</summary>
    public class PlayRealManager : MonoBehaviour
    {
        public static PlayRealManager Instance { get; private set; }
        public ServerConnection ServerConnection { get; } = new ServerConnection();
        public global::RentaBex.PlayReal.Plugin.Manager.Persistence.Persistence Persistence { get; } = new global::RentaBex.PlayReal.Plugin.Manager.Persistence.Persistence();

        void Awake()
        {
            Instance = this;
            RentaBex.AccountManagement.Plugin.Manager.AccountManager.Instance = new RentaBex.AccountManagement.Plugin.Manager.AccountManager();
        }

        void Update()
        {
            ServerConnection.Pump();
            RentaBex.AccountManagement.Plugin.Manager.AccountManager.Instance.RestAPI.Pump();
        }
    }
}

namespace RentaBex.PlayReal.Plugin.Utils
{
    public static class AvatarPortraitLoader
    {
        public const string dowAvatarsLocation = "avatars/{0}.png";
        public const string uploadedAvatarsLocation = "avatars/uploaded/{0}.png";
        public const string defaultAvatarLocation = "avatars/default.png";
    }
}

namespace com.zenmerix.game.push
{
    public class Devices
    {
        public enum Type { MOBILE_PHONE }
    }
}

namespace com.zenmerix.screen
{
    /// <summary>The game imports this namespace and uses nothing of it.</summary>
    static class ScreenNamespace
    {
    }
}

namespace com.zenmerix.embeddedserver.modules
{
    /// <summary>The game imports this namespace and uses nothing of it.</summary>
    static class ModulesNamespace
    {
    }
}

namespace RentaBex.PlayReal.Plugin.Network
{
    /// <summary>Same numbers as the game's NetworkManager.ConnectionState, into which it is cast.</summary>
    public enum ConnectionState
    {
        CantConnect = -1,
        NotConnected = 0,
        Connected = 2,
        Authenticated = 4,
    }

    /// <summary>Reads and writes the game's data (its state and messages) with protobuf-net.</summary>
    public class GameDataModel
    {
        readonly RuntimeTypeModel model = RuntimeTypeModel.Create();

        /// <summary>The events of the game state are its subtypes, numbered in the order of their names.</summary>
        public GameDataModel()
        {
            MetaType events = model.Add(typeof(IEvent), false);
            int tag = 1;
            foreach (System.Type type in typeof(IEvent).Assembly.GetTypes().Where(t => t.IsClass && typeof(IEvent).IsAssignableFrom(t)).OrderBy(t => t.FullName))
            {
                events.AddSubType(tag++, type);
            }
        }

        public object Deserialize(Stream source, object value, System.Type type)
        {
            return model.Deserialize(source, value, type);
        }

        public byte[] Serialize(object value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                model.Serialize(stream, value);
                return stream.ToArray();
            }
        }
    }

    /// <summary>The game-server connection: requests go out at once, answers come back as events.</summary>
    public class ServerConnection
    {
        readonly WireLink link;

        public ConnectionState ConnectionState { get; set; } = ConnectionState.NotConnected;
        public GameDataModel GameDataModel { get; } = new GameDataModel();

        public event Action ConnectedToServerEvent;
        public event Action<ConnectionState> ConnectionStateChanged;
        public event Action<PingRequest> PingEvent;
        public event Action<ErrorRequest> ErrorEvent;
        public event Action DisconnectedFromServerEvent;
        public event Action<AsyncConnectedRequest> AsyncConnectedEvent;
        public event Action<AsyncConnectionErrorRequest> AsyncConnectionErrorEvent;
        public event Action<ActionRequiredRequest> ActionRequiredEvent;
        public event Action CantReconnectToServerEvent;
        public event Action ReconnectedToServerEvent;
        public event Action<List<StatusReport>> GameStatusReportAllEvent;
        public event Action<StatusReport> GameStatusReportEvent;
        public event Action<LobbyEnteredRequest> LobbyEnteredEvent;
        public event Action<LobbyExitedRequest> LobbyExitedEvent;
        public event Action<LobbyGameCreatedRequest> LobbyGameCreatedEvent;
        public event Action<GameList> LobbyGameListEvent;
        public event Action<List<SmallPlayer>> LobbyPlayerListEvent;
        public event Action<GameCreatedRequest> GameCreatedEvent;
        public event Action<ActionCommitedRequest> ActionCommitedEvent;
        public event Action<LobbyNewPlayerRequest> LobbyNewPlayerEvent;
        public event Action<PlayerPresenceUpdateRequest> PlayerPresenceUpdatedEvent;
        public event Action<GameAbortedRequest> GameAbortedEvent;
        public event Action<PlayerReplacedRequest> PlayerReplacedEvent;
        public event Action<ClientDataRequest> ClientDataEvent;
        public event Action<GameOutcomeRequest> GameOutcomeEvent;
        public event Action<PlayerTimeoutRequest> PlayerTimeoutEvent;
        public event Action<ClocksStatusRequest> ClocksStatusEvent;
        public event Action<AsyncBuddyListContentRequest> AsyncBuddyListContentEvent;
        public event Action<AsyncBuddyPresencePartialUpdateRequest> AsyncBuddyPresencePartialUpdateEvent;
        public event Action<InvitationAnsweredRequest> InvitationAnsweredEvent;
        public event Action<ClientChatRequest> ClientChatEvent;
        public event Action<PlayerInfoRequest> PlayerInfoEvent;
        public event Action<GameList> ObservableGameListEvent;

        public ServerConnection()
        {
            link = new WireLink(this);
            AsyncConnectedEvent += request => State(ConnectionState.Authenticated);
        }

        public void Pump()
        {
            link.Pump();
        }

        void State(ConnectionState state)
        {
            ConnectionState = state;
            ConnectionStateChanged?.Invoke(state);
        }

        /// <summary>A server that cannot be reached is reported as CantConnect; a lost link as NotConnected.</summary>
        public void Connect()
        {
            if (link.IsOpen)
            {
                return;
            }
            link.Open(() => { State(ConnectionState.Connected); ConnectedToServerEvent?.Invoke(); },
                () => State(ConnectionState.CantConnect), Disconnected);
        }

        void Disconnected()
        {
            State(ConnectionState.NotConnected);
            DisconnectedFromServerEvent?.Invoke();
        }

        /// <summary>May be called from any thread: the end of the connection is reported on the frame loop.</summary>
        public void Disconnect()
        {
            if (link.Close())
            {
                link.Enqueue(Disconnected);
            }
        }

        public void Reconnect()
        {
            Disconnect();
            Connect();
        }

        void Send(string type, long gameId = 0, WireRequest request = null)
        {
            request = request ?? new WireRequest();
            request.id = gameId;
            link.Send(type, request);
        }

        public void PingToServer() { Send("Ping"); }
        public void AuthenticateUser(string login, string password, Session session, Devices.Type deviceType, byte[] deviceToken) { Send("AuthenticateUser", 0, new WireRequest { login = login, password = password, data = deviceToken }); }
        public void AuthenticateUserByToken(string login, string accessToken, Devices.Type deviceType, byte[] deviceToken) { Send("AuthenticateUserByToken", 0, new WireRequest { login = login, token = accessToken, data = deviceToken }); }
        public void EnterLobbyRequest() { Send("EnterLobbyRequest"); }
        public void ExitLobbyRequest() { Send("ExitLobbyRequest"); }
        public void SubscribeToObservableGameListRequest(bool subscribe) { Send("SubscribeToObservableGameListRequest", 0, new WireRequest { flag = subscribe }); }
        public void WhatsNewPussycat() { Send("WhatsNewPussycat"); }
        public void WhatsNewPussycat(long gameId) { Send("WhatsNewPussycat", gameId); }
        public void CreateOnlineGame(GameConfiguration configuration, string password, byte[] userData) { Send("CreateOnlineGame", 0, new WireRequest { configuration = configuration, password = password, data = userData }); }
        public void LobbyJoinGameRequest(long gameId, string password, byte[] userData) { Send("LobbyJoinGameRequest", gameId, new WireRequest { password = password, data = userData }); }
        public void LobbyLeaveGameRequest(long gameId) { Send("LobbyLeaveGameRequest", gameId); }
        public void CreateInvitationGame(GameConfiguration configuration, List<int> invitees) { Send("CreateInvitationGame", 0, new WireRequest { configuration = configuration, ids = invitees }); }
        public void AcceptInvitation(long gameId) { Send("AcceptInvitation", gameId); }
        public void DeclineInvitation(long gameId) { Send("DeclineInvitation", gameId); }
        public void SwitchedToGameRequest(long gameId) { Send("SwitchedToGameRequest", gameId); }
        public void ResumeSyncGameRequest(long gameId) { Send("ResumeSyncGameRequest", gameId); }
        public void LeaveSyncGameRequest(long gameId) { Send("LeaveSyncGameRequest", gameId); }
        public void GameForfeitRequest(long gameId) { Send("GameForfeitRequest", gameId); }
        public void GetClocksRequest(long gameId) { Send("GetClocksRequest", gameId); }
        public void MultiCastChatRequest(string text, long gameId) { Send("MultiCastChatRequest", gameId, new WireRequest { text = text }); }
        public void AsyncBuddyListRequest() { Send("AsyncBuddyListRequest"); }
        public void RegisterPresenceRequest(List<int> accountIds) { Send("RegisterPresenceRequest", 0, new WireRequest { ids = accountIds }); }
        public void SubscribePresenceServiceRequest() { Send("SubscribePresenceServiceRequest"); }
        public void UnsubscribePresenceServiceRequest() { Send("UnsubscribePresenceServiceRequest"); }
        public void GameOutcomeConfirmationRequest(long gameId, int seat) { Send("GameOutcomeConfirmationRequest", gameId, new WireRequest { first = seat }); }

        /// <summary>The state is serialized now: what the server keeps is the state as it was at this commit.</summary>
        public void CommitAction<T>(long gameId, int actorSeat, List<int> nextPlayers, T state)
        {
            Send("CommitAction", gameId, new WireRequest { first = actorSeat, ids = new List<int>(nextPlayers), data = GameDataModel.Serialize(state) });
        }

        public void MultiCastDataRequest(long gameId, List<int> recipientSeats, object message)
        {
            Send("MultiCastDataRequest", gameId, new WireRequest { ids = recipientSeats, data = GameDataModel.Serialize(message) });
        }

        /// <summary>The scoreboard travels as seat, score, seat, score...</summary>
        public void GameOverRequest(long gameId, List<RentaBex.Common.Plugin.Utils.Tuple<int, int>> scoreboard, object state, bool rated)
        {
            Send("GameOverRequest", gameId, new WireRequest { ids = scoreboard.SelectMany(s => new[] { s.Item1, s.Item2 }).ToList(), data = GameDataModel.Serialize(state), flag = rated });
        }
    }
}

/// <summary>Stands in for the Steam client: Steam is not running here.</summary>
public class SteamManager
{
    public static SteamManager Instance { get; } = new SteamManager();
    public uint GetAppID() { return 0; }
    public string GetSessionTicket() { return string.Empty; }
    public string GetUserID() { return string.Empty; }
}
