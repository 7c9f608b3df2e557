/// <summary>
/// The kinds of actions a piece can take and the push directions. EActionType is a flag set, so
/// everything a piece may do towards one tile fits in one value.
/// </summary>
public static class ActionsRules
{
    [System.Flags]
    public enum EActionType
    {
        None = 0,
        Move = 1 << 0,
        Climb = 1 << 1,
        Arrest = 1 << 2,
        Kill = 1 << 3,
        KillKing = 1 << 4,
        HitKing = 1 << 5,
        RevealAssassin = 1 << 6,
        RevealAndKill = 1 << 7,
        EnterCastle = 1 << 8,
        EndTurn = 1 << 9,
        PushDown = 1 << 10,
        PushLeft = 1 << 11,
        PushRight = 1 << 12,
        PushUp = 1 << 13
    }

    /// <summary>
    /// Up is towards row 0, Left towards column 0.
    /// </summary>
    public enum EPushDirection
    {
        None,
        Down,
        Left,
        Right,
        Up
    }

    private const EActionType PushActions =
        EActionType.PushDown | EActionType.PushLeft | EActionType.PushRight | EActionType.PushUp;

    public static bool IsPushAction(EActionType action)
    {
        return (action & PushActions) != 0;
    }

    public static EActionType GetPushActionFromDirection(EPushDirection direction)
    {
        switch (direction)
        {
            case EPushDirection.Down:
                return EActionType.PushDown;
            case EPushDirection.Left:
                return EActionType.PushLeft;
            case EPushDirection.Right:
                return EActionType.PushRight;
            case EPushDirection.Up:
                return EActionType.PushUp;
        }
        return EActionType.None;
    }
}
