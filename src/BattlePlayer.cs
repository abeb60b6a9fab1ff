/// <summary>
/// A party member fighting in a battle. The battle works on its own HP, MP and position, which
/// are copied from the member here and copied back after a victory.
/// </summary>
[System.Serializable]
public class BattlePlayer : BattleUnit
{
    public readonly PartyMember partyMember;

    public BattlePlayer(PartyMember partyMember) : base(partyMember)
    {
        this.partyMember = partyMember;
        CurrHP = partyMember.CurrHP;
        CurrMP = partyMember.CurrMP;
        // A copy, so row swaps during the fight (a Back Attack, a knockback) leave the member's
        // own formation slot as it was.
        var slot = partyMember.Position;
        if (slot != null)
            Position = new BattlePosition(slot.Side, slot.Row, slot.Column, slot.customWorldX, slot.customWorldY);
    }
}
