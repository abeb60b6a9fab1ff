/// <summary>
/// Contract for anything that can be adjusted by an integer direction.
/// </summary>
public interface IHorizontalAdjustable
{
    void Adjust(int direction);
}
