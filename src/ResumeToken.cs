using System;
using MoonSharp.Interpreter;

/// <summary>
/// What a blocking Lua call hands back to its script to yield on: the game resumes the script
/// through it once the UI or the battle has produced the answer. The executor installs
/// <see cref="Resume"/> when the script yields the token; an answer that arrives before that is
/// kept and read when the script yields.
/// </summary>
[MoonSharpUserData]
public class ResumeToken
{
    /// <summary>Set by the executor: hands the answer to the waiting script.</summary>
    public Action<DynValue> Resume;
    public DynValue ResumedVal = DynValue.Nil;
    public bool HasResumed;

    public ResumeToken(Action<DynValue> resume = null)
    {
        Resume = resume;
    }

    /// <summary>Delivers the answer once; later answers are ignored.</summary>
    public void TryResume(DynValue value)
    {
        if (HasResumed) return;
        if (Resume != null) Resume(value);
        else
        {
            ResumedVal = value;
            HasResumed = true;
        }
    }
}
