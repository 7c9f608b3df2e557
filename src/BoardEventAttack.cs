/// <summary>
/// Declares a base board event holding a character, and an empty attack subtype.
/// </summary>
public class BaseBoardEvent
{
    public BaseCharacterScript character;
}

public class BoardEventAttack : BaseBoardEvent
{

}
