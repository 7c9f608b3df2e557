// Stands in for the online platform SDK's data types (game server and account service) and for its wire
// protocol. Plain data only. This one file is compiled into the game and into the server stand-in
// (stubs/Server), so both sides speak through the same types: length-prefixed JSON frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace com.zenmerix
{
    public class Avatar
    {
        public string image;
        public string location;
        public int id;
    }

    /// <summary>A player; inside a game, id is the seat id and w_w_w_id the account id.</summary>
    public class Player
    {
        public int id;
        public int w_w_w_id;
        public string name;
        public Avatar avatar;
        public int karma;
        public int nb_games;
        public int rank;
        public int rank_score;
    }

    public interface IGameDetails
    {
        long game_id { get; set; }
        async.GameConfiguration configuration { get; set; }
    }
}

namespace com.zenmerix.async
{
    public enum GameStatus { Open, Invited, InProgress, Finished }

    public class GameConfiguration
    {
        public enum GameMode { IndividualPlayerGame, Friendly }
        public string name;
        public int min_players;
        public int max_players;
        public int timeout;
        public int first_player;
        public bool rated;
        public bool lurkable;
        public GameMode game_mode;
        public byte[] data;
    }

    public class GameDetails : IGameDetails
    {
        public long game_id { get; set; }
        public List<Player> players { get; set; } = new List<Player>();
        public GameConfiguration configuration { get; set; }
    }

    public class GameList { public List<GameDetails> games = new List<GameDetails>(); }

    public class SmallPlayer
    {
        public string name;
        public int rank;
        public int w_w_w_id;
        public int karma;
        public int nb_games;
    }

    public class StatusReport : IGameDetails
    {
        public class Clock { public long remaining; }
        public class PlayerClock { public int player_id; public Clock clock = new Clock(); }

        public long game_id { get; set; }
        public List<Player> players { get; set; } = new List<Player>();
        public GameConfiguration configuration { get; set; }
        public GameStatus status;
        public byte[] data;
        public List<int> next_player_ids = new List<int>();
        public List<int> forfeiters = new List<int>();
        public List<int> left_players = new List<int>();
        public List<int> timed_out_players = new List<int>();
    }

    public class PingRequest { public long time; }
    public class ErrorRequest { public string message; }
    public class AsyncConnectedRequest { public Player player; public RentaBex.PlayReal.Plugin.Domain.Session session; }
    public class AsyncConnectionErrorRequest
    {
        public string message;
        public override string ToString() { return message; }
    }
    public class ActionRequiredRequest { public long game_id; public List<Player> players; public byte[] state; public StatusReport.Clock player_clock; }
    public class ActionCommitedRequest { public long game_id; }
    public class LobbyEnteredRequest { }
    public class LobbyExitedRequest { }
    public class LobbyGameCreatedRequest { public GameDetails game; }
    public class LobbyNewPlayerRequest { public GameDetails game; }
    public class GameCreatedRequest { public GameDetails details; public int invited_by; }
    public class InvitationAnsweredRequest { public bool accept; public long game_id; }
    public class PlayerPresenceUpdateRequest { public long game_id; public List<int> in_game = new List<int>(); }
    public class GameAbortedRequest { }
    public class PlayerTimeoutRequest
    {
        public enum PlayerStatus { Forfeiter, Timeout }
        public long game_id;
        public byte[] state;
        public List<int> next_player_ids = new List<int>();
    }
    public class PlayerReplacedRequest { public long game_id; public int player_id; public bool become_robot; public PlayerTimeoutRequest.PlayerStatus status; }
    public class ClientDataRequest { public long game_id; public byte[] data; }
    public class RankingUpdate { public int player_id; public int new_nb_games; public int old_rank_score; public int new_rank_score; }
    public class GameOutcomeRequest { public long game_id; public List<RankingUpdate> ranking_update = new List<RankingUpdate>(); public byte[] data; }
    public class ClocksStatusRequest { public List<StatusReport.PlayerClock> clock = new List<StatusReport.PlayerClock>(); }
    public class BuddyList { public List<Player> player = new List<Player>(); public List<int> present = new List<int>(); }
    public class AsyncBuddyListContentRequest { public BuddyList buddies = new BuddyList(); }
    public class AsyncBuddyPresencePartialUpdateRequest { public List<int> present = new List<int>(); public List<int> absent = new List<int>(); }
    public class ClientChatRequest { public Player sender; public string text; }
    public class PlayerInfoRequest { }
}

namespace RentaBex.PlayReal.Plugin.Domain
{
    public class Session { public string id; }
}

namespace RentaBex.Common.Plugin.Domain
{
    public class ApiResponseUser
    {
        public int user_id;
        public string login_name;
        public string email;
        public string avatar;
        public long rank;
        public long score;
        public string context;
    }

    public class AuthenticationTokens { public string access_token; public string refresh_token; }

    /// <summary>The saved statistics of a player; every value is a string.</summary>
    public class OnlineSaveData
    {
        public string name;
        public string gamesPlayed;
        public string gamesWon;
        public string kingPlayed;
        public string kingWon;
        public string assassinsPlayed;
        public string assassinsWon;
        public string bestRank;
    }

    public class Buddies { public int user_id; public string login_name; }
    public class UserDetails { public ApiResponseUser user; }
    public class PlayerRanking { public long rank; public long score; public string ranking; }
    public class RankEntry { public int id; public string name; public int karma; public int nbgames; public int rank; public long score; }
}

namespace RentaBex.Common.Plugin.Network
{
    /// <summary>What a client asks: the operation travels as the frame's type, its arguments here.</summary>
    public class WireRequest
    {
        public string token, login, password, email, text, lb, period;
        public long id, score;
        public int first, count;
        public bool flag;
        public List<int> ids;
        public byte[] data;
        public com.zenmerix.async.GameConfiguration configuration;
        public List<KeyValuePair<string, string>> values;
    }

    public class WireFrame
    {
        public string t;
        public int r;
        public JsonElement p;

        public T As<T>() { return p.ValueKind == JsonValueKind.Undefined ? default(T) : p.Deserialize<T>(Wire.Options); }
        public object As(Type type) { return p.ValueKind == JsonValueKind.Undefined ? null : p.Deserialize(type, Wire.Options); }
    }

    /// <summary>A frame is a 4-byte length and a JSON object {t: type, r: reply id, p: payload}.</summary>
    public static class Wire
    {
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public static void Write(Stream stream, string type, int replyId, object payload)
        {
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(new { t = type, r = replyId, p = payload }, Options);
            byte[] frame = new byte[body.Length + 4];
            BitConverter.TryWriteBytes(frame, body.Length);
            body.CopyTo(frame, 4);
            lock (stream)
            {
                stream.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>Returns null when the other side closed the connection.</summary>
        public static WireFrame Read(Stream stream)
        {
            byte[] head = new byte[4];
            if (!Fill(stream, head))
            {
                return null;
            }
            byte[] body = new byte[BitConverter.ToInt32(head, 0)];
            return Fill(stream, body) ? JsonSerializer.Deserialize<WireFrame>(body, Options) : null;
        }

        static bool Fill(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }
    }
}
