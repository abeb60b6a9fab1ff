using System;
using UnityEngine;

/// <summary>
/// Lays out the field crawl's generated bar: a walled room with the entry on its left, the exit in
/// its right wall and scattered pillars that never block the row joining the two. Pillars come
/// from the run's Room stream, so a seed repeats the layout.
/// </summary>
public class SimpleMapGenerator
{
    /// <summary>Chance of a pillar on an inner cell off the entry row.</summary>
    private const float PillarChance = 0.08f;

    [Serializable]
    public class GeneratedMap
    {
        public int width;
        public int height;
        /// <summary>Row by row, bottom row first.</summary>
        public bool[] walkable;
        public Vector2Int entry;
        public Vector2Int exit;

        public bool IsWalkable(int x, int y) =>
            x >= 0 && y >= 0 && x < width && y < height && walkable[y * width + x];
    }

    public static GeneratedMap Generate(int width, int height)
    {
        int row = height / 2;
        var map = new GeneratedMap
        {
            width = width,
            height = height,
            walkable = new bool[width * height],
            entry = new Vector2Int(1, row),
            exit = new Vector2Int(width - 1, row)
        };
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                bool wall = x == 0 || y == 0 || x == width - 1 || y == height - 1;
                bool open = wall
                    ? x == map.exit.x && y == map.exit.y
                    : y == row || !ExpeditionRNG.Chance(ExpeditionRNG.RNGType.Room, PillarChance);
                map.walkable[y * width + x] = open;
            }
        }
        return map;
    }
}
