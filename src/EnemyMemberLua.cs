/*
 * Lua wrapper for an enemy member that stores its minion flag as the presence of the "minion"
 * status, not as a field.
 */
using UnityEngine;

public class EnemyMemberLua : UnitMemberLua
{
    public EnemyMember enemyMember;

    public EnemyMemberLua(BaseMember member) : base(member)
    {
        enemyMember = (EnemyMember)member;
    }

    public bool getIsMinion()
    {
        return enemyMember.HasStatus("minion");
    }

    public void setIsMinion(bool value)
    {
        StatusHeader statusHeader = GameDatabase.Instance.GetStatus("minion");
        // If the database has no "minion" status, setting the flag does nothing in either
        // direction.
        if (statusHeader == null) return;

        if (value)
        {
            if (!enemyMember.HasStatus("minion"))
                enemyMember.FieldApplyStatus(new StatusInstance(statusHeader));
        }
        else
        {
            enemyMember.RemoveStatus("minion");
        }
    }
}
