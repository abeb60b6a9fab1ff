using System.Collections.Generic;

/// <summary>
/// The names a tutorial tip page may give as its arrow target in Data/tutorial_tips.json: one per
/// page, "none" for a page that points at nothing. A name outside this list is a typo in the file.
/// </summary>
public static class TutorialTargets
{
    static readonly HashSet<string> Known = new HashSet<string>
    {
        "none",
        "party_list", "jobs_panel", "field_menu", "formation",
        "map", "floor_counter", "gold_counter", "key_item_bar",
        "command_menu", "ability_list", "turn_list", "enemy", "party", "statuses", "rows",
        "rewards", "sigils", "stats",
        "shop", "inn", "chest", "event", "recruit",
    };

    public static bool IsKnown(string name) => name != null && Known.Contains(name);
}
