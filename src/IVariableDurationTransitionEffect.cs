/// <summary>
/// Transition effect whose running time callers can both read and set.
/// </summary>
public interface IVariableDurationTransitionEffect : ITransitionEffect
{
    float Duration { get; set; }
}
