using System;
using System.Collections.Generic;

/// <summary>
/// The run's party, in formation order: the first member leads and is the one shown in the field.
/// </summary>
[Serializable]
public class Party
{
    public List<PartyMember> PartyMembers = new List<PartyMember>();
}
