/// <summary>
/// Implemented by anything in the scene that should react to hover.
/// </summary>
public interface IHoverTarget
{
    /// <summary>
    /// Called when the pointer first rests on this target; OnUnhovered is called when it leaves.
    /// </summary>
    void OnHovered();
    void OnUnhovered();
}
