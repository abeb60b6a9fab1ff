/// <summary>
/// Fullscreen covers the whole screen rather than one edge.
/// </summary>
public enum PanelType//Where on screen the panel should be
{
    Left,
    Right,
    Bottom,
    Fullscreen
}
