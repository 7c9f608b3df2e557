/*
 * Every class here only carries data: fields are tagged with protobuf member numbers, the event
 * classes implement IEvent so they can travel as events of the shared game state, and KAMessage
 * pairs a GameStateBase with the KAMessageType naming its last event. Both players must use the
 * same numbers, so changing a ProtoMember or reordering KAMessageType changes how the other side
 * reads a message.
 */
using System.Collections.Generic;
using ProtoBuf;
using RentaBex.PlayReal.Plugin.Domain.GameState;

// The game's messages between the two players of an online match: the events of the game state and the
// message that carries the whole state with the type of its last event. Serialized with protobuf-net.
namespace KingAssassinsDTO
{
    /// <summary>
    /// A board cell as two integer coordinates, used inside KAEventCharacterAction.
    /// </summary>
    [ProtoContract]
    public class Vector
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
    }
}

namespace KingAssassinsDTO.Events
{
    [ProtoContract]
    public class KAEventCharacterAction : IEvent
    {
        [ProtoMember(1)] public int ActionType;
        [ProtoMember(2)] public int ActionCost;
        [ProtoMember(3)] public int Pos1X;
        [ProtoMember(4)] public int Pos1Y;
        [ProtoMember(5)] public int Pos2X;
        [ProtoMember(6)] public int Pos2Y;
        [ProtoMember(7)] public int Direction;
        [ProtoMember(8)] public Vector StartPosition;
        [ProtoMember(9)] public Vector DestinationPosition;
    }

    [ProtoContract]
    public class KAEventEndTurn : IEvent
    {
        [ProtoMember(1)] public bool KingTurn;
        /// <summary>
        /// Starts as an empty array rather than null, so code reading a freshly built event can
        /// take its Length.
        /// </summary>
        [ProtoMember(2)] public int[] BoardState = new int[0];
    }

    [ProtoContract]
    public class KAEventNewActionCard : IEvent
    {
        [ProtoMember(1)] public int ActionCardID;
    }

    [ProtoContract]
    public class KAEventSetupCitizens : IEvent
    {
        /// <summary>
        /// Lists start empty, so an event built without entries reads as an empty list, not null.
        /// </summary>
        [ProtoMember(1)] public List<int> CitizensIds = new List<int>();
    }

    [ProtoContract]
    public class KAEventSetupActionCards : IEvent
    {
        [ProtoMember(1)] public List<int> ActionCardsIds = new List<int>();
    }

    [ProtoContract]
    public class KAEventAssassinChoosen : IEvent
    {
        [ProtoMember(1)] public List<int> AssassinsX = new List<int>();
        [ProtoMember(2)] public List<int> AssassinsY = new List<int>();
    }

    [ProtoContract]
    public class KAEventKingStartPositionChosen : IEvent
    {
        [ProtoMember(1)] public int StartPositionID;
    }

    [ProtoContract]
    public class KAEventGameFinished : IEvent
    {
        [ProtoMember(1)] public int Reason;
    }
}

namespace KingAssassinsDTO.Message
{
    /// <summary>
    /// No explicit values are given, so each name is stored as its position counting from 0
    /// (CitizensIds is 0, GameFinished is 13); a new entry belongs at the end.
    /// </summary>
    public enum KAMessageType
    {
        CitizensIds,
        Deck,
        AssassinsChoosen,
        KingStartPositionChosen,
        NewActionCard,
        EndTurn,
        CharacterMove,
        CitizenCaptured,
        PushCitizens,
        AssassinRevealed,
        CharacterKilled,
        CharacterSuicide,
        KingEnterCastle,
        GameFinished,
    }

    [ProtoContract]
    public class KAMessage
    {
        [ProtoMember(1)] public GameStateBase GameState;
        [ProtoMember(2)] public KAMessageType MessageType;

        public KAMessage(GameStateBase gameState, KAMessageType messageType)
        {
            GameState = gameState;
            MessageType = messageType;
        }

        /// <summary>
        /// protobuf-net needs a parameterless constructor to build the object when reading a
        /// message; being private, it leaves the public constructor as the only one for other code.
        /// </summary>
        private KAMessage()
        {
        }
    }
}
