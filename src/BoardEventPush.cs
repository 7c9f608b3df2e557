/// <summary>
/// An empty subtype of BaseBoardEvent that only inherits its character field.
/// </summary>
public class BoardEventPush : BaseBoardEvent
{

}
