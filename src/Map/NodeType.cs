/*
 * Kinds of map node, from enemy fights to rest sites, shops and bosses.
 */
namespace Map
{
    public enum NodeType
    {
        MinorEnemy,
        EliteEnemy,

        RestSite,
        Treasure,
        Store,
        Boss,
        Mystery,
        Recruit,  
    }
}
