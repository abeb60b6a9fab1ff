/*
 * Transition effect that can also be played backward as a coroutine.
 */
using System.Collections;

public interface IReversibleTransitionEffect : ITransitionEffect
{
    IEnumerator PlayReverse();
}
