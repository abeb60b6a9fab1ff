/*
 * Contract for a transition effect that runs as a Unity coroutine through Play.
 */
using System.Collections;

public interface ITransitionEffect
{
    IEnumerator Play();
}
