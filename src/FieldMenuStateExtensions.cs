/*
 * Reports whether a FieldMenu state works on one chosen party member: true only for the six states
 * listed, false for all others.
 */
using static FieldMenu;

public static class FieldMenuStateExtensions
{
    public static bool RequiresSelectedUnit(this FieldMenuState state)
    {
        return state == FieldMenuState.Status ||
               state == FieldMenuState.Passives ||
               state == FieldMenuState.Equipment ||
               state == FieldMenuState.Jobs ||
               state == FieldMenuState.Abilities ||
               state == FieldMenuState.PickSigil;
    }
}
