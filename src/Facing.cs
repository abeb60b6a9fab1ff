/// <summary>
/// The direction the field player faces; it picks the idle frame and the cell it interacts with.
/// </summary>
public enum Facing
{
    Down,
    Up,
    Left,
    Right
}
