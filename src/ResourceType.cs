/// <summary>
/// Names the two unit resources, MP and HP.
/// </summary>
public enum ResourceType
{
    MP,
    HP
}
