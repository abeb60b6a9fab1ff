using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Runs a coroutine with its nested coroutines flattened into it: a yielded IEnumerator is run in
/// place, in the same frame, instead of being handed to the engine as a new coroutine that starts a
/// frame later. Only real waits (null, a yield instruction) take a frame, so chains of hooks that
/// never wait finish at once.
/// </summary>
public static class InlineCoroutine
{
    public static IEnumerator Run(IEnumerator routine)
    {
        var stack = new Stack<IEnumerator>();
        stack.Push(routine);
        while (stack.Count > 0)
        {
            IEnumerator top = stack.Peek();
            if (!top.MoveNext())
            {
                stack.Pop();
                continue;
            }
            if (top.Current is IEnumerator nested)
            {
                stack.Push(nested);
                continue;
            }
            yield return top.Current;
        }
    }
}
