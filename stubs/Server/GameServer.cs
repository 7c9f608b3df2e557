// Stands in for the online platform's servers: the account (REST) service and the game server, in memory,
// on 127.0.0.1. Both speak the frames of stubs/Sdk/SdkData.cs; every answer is serialized when it is sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.zenmerix;
using com.zenmerix.async;
using RentaBex.Common.Plugin.Domain;
using RentaBex.Common.Plugin.Network;
using RentaBex.PlayReal.Plugin.Domain;
using PlayerStatus = com.zenmerix.async.PlayerTimeoutRequest.PlayerStatus;

namespace PlatformServer
{
    public class GameServer
    {
        class Account
        {
            public int Id, Karma = 50, Games, Score = 1500, Resets;
            public string Login, Email, Password, Access, Refresh, Steam;
            public HashSet<int> Friends = new HashSet<int>();
            public Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        class Seat { public Account Account; public bool Robot; public long ClockMs; public byte[] UserData; }

        class Game
        {
            public long Id;
            public int InvitedBy;
            public GameConfiguration Config;
            public GameStatus Status;
            public SortedDictionary<int, Seat> Seats = new SortedDictionary<int, Seat>();
            public byte[] State;
            public List<int> Next = new List<int> { 1, 2 };
            public List<int> Forfeiters = new List<int>(), Left = new List<int>(), TimedOut = new List<int>();
            public DateTime ClockSince;
        }

        class Client
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
            public Account Account;
            public bool InLobby, Observing, Presence;
            public List<int> Watched = new List<int>();
            public long Current;
        }

        public const int CLOCK_TICK_SECONDS = 3;
        static readonly HashSet<string> RestCalls = new HashSet<string> { "LinkWithSteamAccount", "UnlinkWithSteamAccount",
            "GetUserDetails", "GetGameData", "GetSpecifiedUserData", "SetGameData", "GetPlayerRanking", "GetRanking",
            "GetScoresFromLeaderboard", "GetUserScoreFromLeaderboard", "PublishScore", "AddFriend", "RemoveFriend", "GetFriendsList" };
        readonly TcpListener listener;
        readonly List<Account> accounts = new List<Account>();
        readonly HashSet<string> anonymousTokens = new HashSet<string>();
        readonly List<Game> games = new List<Game>();
        readonly List<Client> clients = new List<Client>();
        readonly Dictionary<string, ApiResponseUser> scores = new Dictionary<string, ApiResponseUser>();
        long nextGameId = 1;
        bool running;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public GameServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7777;
            GameServer server = new GameServer(port);
            server.Start();
            Console.WriteLine("Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            running = true;
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            new Thread(TimerLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            running = false;
            listener.Stop();
            lock (this)
            {
                clients.ForEach(c => c.Tcp.Close());
            }
        }

        void AcceptLoop()
        {
            while (running)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                tcp.NoDelay = true;
                Client client = new Client { Tcp = tcp, Stream = tcp.GetStream() };
                lock (this) { clients.Add(client); }
                new Thread(() => ReadLoop(client)) { IsBackground = true }.Start();
            }
        }

        void ReadLoop(Client c)
        {
            try
            {
                WireFrame frame;
                while ((frame = Wire.Read(c.Stream)) != null)
                {
                    lock (this)
                    {
                        try { Handle(c, frame.t, frame.As<WireRequest>() ?? new WireRequest(), frame.r); }
                        catch (Exception e) when (!(e is System.IO.IOException)) { Console.WriteLine("Refused " + frame.t + ": " + e.Message); }
                        Send(c, "Done", null);
                    }
                }
            }
            catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException) { }
            lock (this) { Drop(c); }
        }

        /// <summary>Pings the authenticated clients, runs the clocks and pushes the lobby lists.</summary>
        void TimerLoop()
        {
            while (running)
            {
                Thread.Sleep(CLOCK_TICK_SECONDS * 1000);
                lock (this)
                {
                    foreach (Client c in clients.Where(c => c.Account != null).ToList())
                    {
                        Send(c, "PingEvent", new PingRequest { time = DateTime.UtcNow.Ticks });
                    }
                    foreach (Game g in games.Where(g => g.Status == GameStatus.InProgress).ToList())
                    {
                        TickClock(g);
                    }
                    PushLobby();
                }
            }
        }

        void Drop(Client c)
        {
            if (!clients.Remove(c))
            {
                return;
            }
            c.Tcp.Close();
            if (c.Account != null && !clients.Any(o => o.Account == c.Account))
            {
                Presence(c.Account, false);
            }
            if (c.InLobby)
            {
                PushLobby();
            }
            Game current = Find(c.Current);
            if (current != null)
            {
                PresenceInGame(current);
            }
        }

        void Send(Client c, string type, object payload, int replyId = 0)
        {
            try { Wire.Write(c.Stream, type, replyId, payload); }
            catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException) { }
        }

        void SendTo(Account a, string type, object payload)
        {
            foreach (Client c in clients.Where(c => a != null && c.Account == a))
            {
                Send(c, type, payload);
            }
        }

        void SendToSeats(Game g, IEnumerable<int> seats, string type, object payload)
        {
            foreach (int s in seats.Distinct())
            {
                if (g.Seats.TryGetValue(s, out Seat seat) && !seat.Robot)
                {
                    SendTo(seat.Account, type, payload);
                }
            }
        }

        Account ById(long id) { return accounts.Find(a => a.Id == id); }
        Account ByToken(string token) { return token == null ? null : accounts.Find(a => a.Access == token); }
        Game Find(long id) { return games.Find(g => g.Id == id); }
        int SeatOf(Game g, Account a) { return g.Seats.FirstOrDefault(s => s.Value.Account == a).Key; }

        int RankOf(Account a)
        {
            return a.Games == 0 ? 0 : 1 + accounts.Count(o => o.Games > 0 && o.Score > a.Score);
        }

        Player PlayerOf(Account a, int seat)
        {
            return new Player { id = seat, w_w_w_id = a.Id, name = a.Login, avatar = new Avatar(), karma = a.Karma,
                nb_games = a.Games, rank = RankOf(a), rank_score = a.Score };
        }

        ApiResponseUser UserOf(Account a)
        {
            return a == null ? null : new ApiResponseUser { user_id = a.Id, login_name = a.Login, email = a.Email,
                avatar = string.Empty, rank = a.Games >= 20 ? RankOf(a) : 0, score = a.Score };
        }

        OnlineSaveData SaveOf(Account a)
        {
            if (a == null)
            {
                return null;
            }
            Func<string, string> v = k => a.Data.TryGetValue(k, out string s) ? s : null;
            return new OnlineSaveData { name = a.Login, gamesPlayed = v("gamesPlayed"), gamesWon = v("gamesWon"),
                kingPlayed = v("kingPlayed"), kingWon = v("kingWon"), assassinsPlayed = v("assassinsPlayed"),
                assassinsWon = v("assassinsWon"), bestRank = v("bestRank") };
        }

        List<Player> Players(Game g) { return g.Seats.Select(s => PlayerOf(s.Value.Account, s.Key)).ToList(); }
        GameDetails Details(Game g) { return new GameDetails { game_id = g.Id, players = Players(g), configuration = g.Config }; }

        StatusReport Report(Game g)
        {
            return new StatusReport { game_id = g.Id, players = Players(g), configuration = g.Config, status = g.Status,
                data = g.State, next_player_ids = g.Next, forfeiters = g.Forfeiters, left_players = g.Left,
                timed_out_players = g.TimedOut };
        }

        AuthenticationTokens NewTokens(Account a)
        {
            a.Access = Guid.NewGuid().ToString("N");
            a.Refresh = Guid.NewGuid().ToString("N");
            return new AuthenticationTokens { access_token = a.Access, refresh_token = a.Refresh };
        }

        void Handle(Client c, string type, WireRequest q, int rid)
        {
            Account me = ByToken(q.token);
            bool known = me != null || (q.token != null && anonymousTokens.Contains(q.token));
            Account a;
            Game g = Find(q.id);
            switch (type)
            {
                // ---------- account service ----------
                case "Connect":
                    string anonymous = "anon-" + Guid.NewGuid().ToString("N");
                    anonymousTokens.Add(anonymous);
                    Send(c, "ConnectionSuccessEvent", new AuthenticationTokens { access_token = anonymous });
                    return;
                case "SearchByEmail":
                case "SearchByLogin":
                    bool byMail = type == "SearchByEmail";
                    string wanted = byMail ? q.email : q.login;
                    a = known ? accounts.Find(x => string.Equals(byMail ? x.Email : x.Login, wanted, StringComparison.OrdinalIgnoreCase)) : null;
                    string what = byMail ? "Email" : "Login";
                    Send(c, what + (a != null ? "FoundEvent" : "NotFoundEvent"), UserOf(a));
                    return;
                case "Authentication":
                    a = accounts.Find(x => string.Equals(x.Login, q.login, StringComparison.OrdinalIgnoreCase) && x.Password == q.password);
                    if (a != null) Send(c, "AuthenticationSuccessEvent", NewTokens(a));
                    else Send(c, "AuthenticationErrorEvent", "Wrong login or password");
                    return;
                case "AuthenticationWithRefreshToken":
                    a = string.IsNullOrEmpty(q.token) ? null : accounts.Find(x => x.Refresh == q.token);
                    if (a != null) Send(c, "AuthenticationSuccessEvent", NewTokens(a));
                    else Send(c, "AuthenticationErrorEvent", "Invalid refresh token");
                    return;
                case "AuthenticationWithSteam":
                    a = string.IsNullOrEmpty(q.login) ? null : accounts.Find(x => x.Steam == q.login);
                    if (a != null) Send(c, "AuthenticationSuccessEvent", NewTokens(a));
                    else Send(c, "AuthenticationErrorEvent", "No account is linked to this Steam user");
                    return;
                case "CreateAccount":
                    string error = !known ? "Invalid token"
                        : string.IsNullOrWhiteSpace(q.login) ? "A login is required"
                        : q.email == null || !q.email.Contains("@") ? "Invalid e-mail"
                        : q.password == null || q.password.Length < 4 ? "The password is too short"
                        : accounts.Any(x => string.Equals(x.Login, q.login, StringComparison.OrdinalIgnoreCase)) ? "This login is taken"
                        : accounts.Any(x => string.Equals(x.Email, q.email, StringComparison.OrdinalIgnoreCase)) ? "This e-mail is taken"
                        : null;
                    if (error != null)
                    {
                        Send(c, "AccountCreationErrorEvent", error);
                        return;
                    }
                    a = new Account { Id = accounts.Count + 1, Login = q.login, Email = q.email, Password = q.password };
                    accounts.Add(a);
                    Send(c, "AccountCreatedEvent", UserOf(a));
                    return;
                case "ResetPassword":
                    a = known ? ById(q.id) : null;
                    if (a == null)
                    {
                        Send(c, "LostPasswordErrorEvent", "Unknown user");
                        return;
                    }
                    a.Resets++;
                    Console.WriteLine("Password reset mail recorded for " + a.Email + " (" + a.Resets + ")");
                    Send(c, "LostPasswordEmailSentEvent", null);
                    return;
            }
            if (RestCalls.Contains(type))
            {
                if (!known)
                {
                    Send(c, "ErrorEvent", "Invalid token");
                    return;
                }
                Send(c, "Reply", Rest(type, q, me), rid);
                return;
            }
            GameRequest(c, type, q, g);
        }

        object Rest(string type, WireRequest q, Account me)
        {
            string key = q.lb + "/" + q.period + "/";
            switch (type)
            {
                case "LinkWithSteamAccount": me.Steam = q.login; return null;
                case "UnlinkWithSteamAccount": me.Steam = null; return null;
                case "GetUserDetails": return new UserDetails { user = UserOf(ById(q.id)) };
                case "GetGameData": return SaveOf(me);
                case "GetSpecifiedUserData": return SaveOf(ById(q.id));
                case "SetGameData":
                    q.values.ForEach(kv => me.Data[kv.Key] = kv.Value);
                    return null;
                case "GetPlayerRanking":
                    Account who = ById(q.id);
                    return who == null ? new PlayerRanking() : new PlayerRanking { rank = RankOf(who), score = who.Score,
                        ranking = who.Games >= 20 ? "established" : "provisional" };
                case "GetRanking":
                    return accounts.Where(x => x.Games > 0).OrderByDescending(x => x.Score).Select(x => new RankEntry { id = x.Id,
                        name = x.Login, karma = x.Karma, nbgames = x.Games, rank = RankOf(x), score = x.Score }).ToList();
                case "GetScoresFromLeaderboard":
                    List<ApiResponseUser> board = scores.Where(s => s.Key.StartsWith(key)).Select(s => s.Value).OrderByDescending(s => s.score).ToList();
                    for (int i = 0; i < board.Count; i++) board[i].rank = i + 1;
                    return board.Skip(q.first).Take(q.count > 0 ? q.count : board.Count).ToArray();
                case "GetUserScoreFromLeaderboard":
                    return scores.TryGetValue(key + q.id, out ApiResponseUser score) ? score : null;
                case "PublishScore":
                    scores[key + me.Id] = new ApiResponseUser { user_id = me.Id, login_name = me.Login, score = q.score, context = q.text };
                    return null;
                case "AddFriend": if (ById(q.id) != null && q.id != me.Id) me.Friends.Add((int)q.id); return null;
                case "RemoveFriend": me.Friends.Remove((int)q.id); return null;
                case "GetFriendsList": return me.Friends.Select(id => ById(id)).Select(f => new Buddies { user_id = f.Id, login_name = f.Login }).ToList();
            }
            return null;
        }

        void GameRequest(Client c, string type, WireRequest q, Game g)
        {
            Account me = c.Account;
            if (me == null && type != "AuthenticateUserByToken" && type != "AuthenticateUser" && type != "Ping")
            {
                Send(c, "ErrorEvent", new ErrorRequest { message = "Not authenticated: " + type });
                return;
            }
            int mySeat = g == null ? 0 : SeatOf(g, me);
            switch (type)
            {
                case "AuthenticateUserByToken":
                case "AuthenticateUser":
                    Account a = type == "AuthenticateUser"
                        ? accounts.Find(x => string.Equals(x.Login, q.login, StringComparison.OrdinalIgnoreCase) && x.Password == q.password)
                        : accounts.Find(x => x.Access == q.token && string.Equals(x.Login, q.login, StringComparison.OrdinalIgnoreCase));
                    if (a == null)
                    {
                        Send(c, "AsyncConnectionErrorEvent", new AsyncConnectionErrorRequest { message = "Authentication refused" });
                        return;
                    }
                    bool wasOnline = clients.Any(x => x.Account == a);
                    c.Account = a;
                    Send(c, "AsyncConnectedEvent", new AsyncConnectedRequest { player = PlayerOf(a, 0), session = new Session { id = Guid.NewGuid().ToString("N") } });
                    if (!wasOnline) Presence(a, true);
                    break;
                case "Ping":
                    Send(c, "PingEvent", new PingRequest { time = DateTime.UtcNow.Ticks });
                    break;
                case "EnterLobbyRequest":
                case "ExitLobbyRequest":
                    c.InLobby = type == "EnterLobbyRequest";
                    Send(c, c.InLobby ? "LobbyEnteredEvent" : "LobbyExitedEvent", new LobbyEnteredRequest());
                    PushLobby();
                    break;
                case "SubscribeToObservableGameListRequest":
                    c.Observing = q.flag;
                    if (q.flag) Send(c, "ObservableGameListEvent", new GameList { games = Observable() });
                    break;
                case "WhatsNewPussycat":
                    if (q.id == 0)
                    {
                        Send(c, "GameStatusReportAllEvent", games.Where(x => SeatOf(x, me) != 0 && (x.Status == GameStatus.InProgress
                            || (x.Status == GameStatus.Invited && SeatOf(x, me) != x.InvitedBy))).Select(Report).ToList());
                    }
                    else if (g != null)
                    {
                        Send(c, "GameStatusReportEvent", Report(g));
                        if (g.Status == GameStatus.InProgress && mySeat == g.Next[0]) Grant(g);
                    }
                    break;
                case "CreateOnlineGame":
                    g = new Game { Id = nextGameId++, Config = q.configuration, Status = GameStatus.Open };
                    g.Seats[q.configuration.first_player] = new Seat { Account = me, UserData = q.data };
                    games.Add(g);
                    Send(c, "LobbyGameCreatedEvent", new LobbyGameCreatedRequest { game = Details(g) });
                    PushLobby();
                    break;
                case "LobbyJoinGameRequest":
                    if (g == null || g.Status != GameStatus.Open || mySeat != 0)
                    {
                        Send(c, "ErrorEvent", new ErrorRequest { message = "This game cannot be joined" });
                        return;
                    }
                    Account creator = g.Seats.Values.First().Account;
                    g.Seats[3 - g.Config.first_player] = new Seat { Account = me, UserData = q.data };
                    StartGame(g);
                    SendTo(creator, "LobbyNewPlayerEvent", new LobbyNewPlayerRequest { game = Details(g) });
                    SendToSeats(g, g.Seats.Keys, "GameCreatedEvent", new GameCreatedRequest { details = Details(g) });
                    PushLobby();
                    break;
                case "LobbyLeaveGameRequest":
                    if (g != null && g.Status == GameStatus.Open && mySeat != 0)
                    {
                        games.Remove(g);
                        PushLobby();
                    }
                    break;
                case "CreateInvitationGame":
                    Account invitee = ById(q.ids[0]);
                    if (invitee == null || invitee == me)
                    {
                        Send(c, "ErrorEvent", new ErrorRequest { message = "Unknown invitee" });
                        return;
                    }
                    g = new Game { Id = nextGameId++, Config = q.configuration, Status = GameStatus.Invited, InvitedBy = q.configuration.first_player };
                    g.Seats[g.InvitedBy] = new Seat { Account = me };
                    g.Seats[3 - g.InvitedBy] = new Seat { Account = invitee };
                    games.Add(g);
                    SendToSeats(g, g.Seats.Keys, "GameCreatedEvent", new GameCreatedRequest { details = Details(g), invited_by = g.InvitedBy });
                    break;
                case "AcceptInvitation":
                case "DeclineInvitation":
                    bool accept = type == "AcceptInvitation";
                    // The inviter's decline withdraws the invitation.
                    if (g == null || g.Status != GameStatus.Invited || mySeat == 0 || (accept && mySeat == g.InvitedBy))
                    {
                        return;
                    }
                    if (accept) StartGame(g);
                    else g.Status = GameStatus.Finished;
                    SendToSeats(g, g.Seats.Keys, "InvitationAnsweredEvent", new InvitationAnsweredRequest { accept = accept, game_id = g.Id });
                    if (accept) Grant(g);
                    break;
                case "SwitchedToGameRequest":
                case "ResumeSyncGameRequest":
                case "LeaveSyncGameRequest":
                    c.Current = type == "LeaveSyncGameRequest" ? 0 : q.id;
                    if (g != null) PresenceInGame(g);
                    break;
                case "GameForfeitRequest":
                    if (g == null || mySeat == 0) return;
                    if (g.Status == GameStatus.Open || g.Status == GameStatus.Invited)
                    {
                        g.Status = GameStatus.Finished;
                        PushLobby();
                    }
                    else if (g.Status == GameStatus.InProgress && !g.Seats[mySeat].Robot)
                    {
                        TickClock(g);
                        g.Forfeiters.Add(mySeat);
                        g.Seats[mySeat].Robot = true;
                        SendToSeats(g, g.Seats.Keys, "PlayerReplacedEvent", new PlayerReplacedRequest { game_id = g.Id, player_id = mySeat, become_robot = true, status = PlayerStatus.Forfeiter });
                        // A game that no player is left in is over.
                        if (g.Seats.Values.All(s => s.Robot)) g.Status = GameStatus.Finished;
                    }
                    break;
                case "CommitAction":
                    int actor = q.first;
                    if (g == null || g.Status != GameStatus.InProgress || !g.Seats.ContainsKey(actor) || (actor != mySeat && !g.Seats[actor].Robot))
                    {
                        Send(c, "ErrorEvent", new ErrorRequest { message = "Commit refused" });
                        return;
                    }
                    TickClock(g);
                    g.State = q.data;
                    g.Next = q.ids;
                    Send(c, "ActionCommitedEvent", new ActionCommitedRequest { game_id = g.Id });
                    Grant(g);
                    break;
                case "MultiCastDataRequest":
                    if (g != null && mySeat != 0) SendToSeats(g, q.ids, "ClientDataEvent", new ClientDataRequest { game_id = g.Id, data = q.data });
                    break;
                case "MultiCastChatRequest":
                    if (g != null && mySeat != 0) SendToSeats(g, g.Seats.Keys, "ClientChatEvent", new ClientChatRequest { sender = PlayerOf(me, mySeat), text = q.text });
                    break;
                case "GetClocksRequest":
                    if (g == null) return;
                    TickClock(g);
                    Send(c, "ClocksStatusEvent", new ClocksStatusRequest { clock = g.Seats.Select(s => new StatusReport.PlayerClock { player_id = s.Key, clock = new StatusReport.Clock { remaining = s.Value.ClockMs } }).ToList() });
                    break;
                case "GameOverRequest":
                    if (g != null && g.Status == GameStatus.InProgress && mySeat != 0) Finish(g, q);
                    break;
                case "AsyncBuddyListRequest":
                    BuddyList buddies = new BuddyList();
                    foreach (Account f in me.Friends.Select(id => ById(id)))
                    {
                        buddies.player.Add(PlayerOf(f, 0));
                        if (clients.Any(x => x.Account == f)) buddies.present.Add(f.Id);
                    }
                    Send(c, "AsyncBuddyListContentEvent", new AsyncBuddyListContentRequest { buddies = buddies });
                    break;
                case "RegisterPresenceRequest":
                    c.Watched = q.ids ?? new List<int>();
                    break;
                case "SubscribePresenceServiceRequest":
                case "UnsubscribePresenceServiceRequest":
                    c.Presence = type == "SubscribePresenceServiceRequest";
                    break;
            }
        }

        void StartGame(Game g)
        {
            g.Status = GameStatus.InProgress;
            g.ClockSince = DateTime.UtcNow;
            foreach (Seat s in g.Seats.Values) s.ClockMs = g.Config.timeout * 1000L;
        }

        /// <summary>Hands the turn to the first of the next players (the first grant of a match goes to seat 1).</summary>
        void Grant(Game g)
        {
            int s = g.Next[0];
            if (g.Seats.TryGetValue(s, out Seat seat))
            {
                SendToSeats(g, new[] { s }, "ActionRequiredEvent", new ActionRequiredRequest { game_id = g.Id, players = Players(g), state = g.State,
                    player_clock = new StatusReport.Clock { remaining = seat.ClockMs } });
            }
        }

        /// <summary>Runs the clock of the seat that must play; a human seat at zero times out and becomes a robot.</summary>
        void TickClock(Game g)
        {
            DateTime now = DateTime.UtcNow;
            if (g.Status == GameStatus.InProgress && g.Seats.TryGetValue(g.Next[0], out Seat seat) && !seat.Robot)
            {
                seat.ClockMs = Math.Max(0, seat.ClockMs - (long)(now - g.ClockSince).TotalMilliseconds);
                if (seat.ClockMs == 0)
                {
                    g.TimedOut.Add(g.Next[0]);
                    SendToSeats(g, g.Seats.Keys, "PlayerTimeoutEvent", new PlayerTimeoutRequest { game_id = g.Id, state = g.State, next_player_ids = g.Next });
                    SendToSeats(g, g.Seats.Keys, "PlayerReplacedEvent", new PlayerReplacedRequest { game_id = g.Id, player_id = g.Next[0], become_robot = true, status = PlayerStatus.Timeout });
                    seat.Robot = true;
                }
            }
            g.ClockSince = now;
        }

        /// <summary>Accepts the first game over only; a rated game moves both ratings (Elo, K = 32).</summary>
        void Finish(Game g, WireRequest q)
        {
            g.Status = GameStatus.Finished;
            if (q.data != null) g.State = q.data;
            Dictionary<int, int> result = new Dictionary<int, int>();
            for (int i = 0; i + 1 < q.ids.Count; i += 2) result[q.ids[i]] = q.ids[i + 1];
            List<Seat> seats = g.Seats.Values.ToList();
            List<int> before = seats.Select(s => s.Account.Score).ToList();
            GameOutcomeRequest outcome = new GameOutcomeRequest { game_id = g.Id, data = g.State };
            int n = 0;
            foreach (KeyValuePair<int, Seat> s in g.Seats)
            {
                Account a = s.Value.Account;
                int old = before[n], opponent = before[1 - n];
                n++;
                a.Games++;
                if (q.flag)
                {
                    double expected = 1 / (1 + Math.Pow(10, (opponent - old) / 400.0));
                    a.Score = old + (int)Math.Round(32 * ((result.TryGetValue(s.Key, out int r) ? r : 0) - expected));
                }
                outcome.ranking_update.Add(new RankingUpdate { player_id = a.Id, new_nb_games = a.Games, old_rank_score = old, new_rank_score = a.Score });
            }
            SendToSeats(g, g.Seats.Keys, "GameOutcomeEvent", outcome);
        }

        List<GameDetails> Observable()
        {
            return games.Where(g => g.Status == GameStatus.InProgress && g.Config.lurkable)
                .Select(g => new GameDetails { game_id = g.Id, configuration = g.Config, players = Players(g).OrderByDescending(p => p.id).ToList() }).ToList();
        }

        void PushLobby()
        {
            GameList open = new GameList { games = games.Where(g => g.Status == GameStatus.Open).Select(Details).ToList() };
            List<SmallPlayer> players = clients.Where(c => c.InLobby && c.Account != null).Select(c => c.Account).Distinct()
                .Select(a => new SmallPlayer { name = a.Login, rank = RankOf(a), w_w_w_id = a.Id, karma = a.Karma, nb_games = a.Games }).ToList();
            GameList observable = new GameList { games = Observable() };
            foreach (Client c in clients.ToList())
            {
                if (c.InLobby)
                {
                    Send(c, "LobbyGameListEvent", open);
                    Send(c, "LobbyPlayerListEvent", players);
                }
                if (c.Observing) Send(c, "ObservableGameListEvent", observable);
            }
        }

        /// <summary>Tells who logged in or out to the clients watching them, with all their watched buddies online.</summary>
        void Presence(Account a, bool online)
        {
            foreach (Client c in clients.Where(c => c.Presence && c.Watched.Contains(a.Id)).ToList())
            {
                AsyncBuddyPresencePartialUpdateRequest update = new AsyncBuddyPresencePartialUpdateRequest();
                update.present.AddRange(c.Watched.Where(id => clients.Any(o => o.Account != null && o.Account.Id == id)));
                if (!online) update.absent.Add(a.Id);
                Send(c, "AsyncBuddyPresencePartialUpdateEvent", update);
            }
        }

        void PresenceInGame(Game g)
        {
            List<int> inGame = g.Seats.Where(s => clients.Any(c => c.Account == s.Value.Account && c.Current == g.Id)).Select(s => s.Key).ToList();
            SendToSeats(g, g.Seats.Keys, "PlayerPresenceUpdatedEvent", new PlayerPresenceUpdateRequest { game_id = g.Id, in_game = inGame });
        }
    }
}
