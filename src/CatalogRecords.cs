/*
 * Plain field-only records: a constellation line as an Id with Vector2 points, and a star entry.
 */
using UnityEngine;

namespace StarNav
{
    public struct ConstellationLine
    {
        public string Id;
        public Vector2[] Points;
    }

    public struct StarRecord
    {
        public int Hip;
        public float RaDeg;
        public float DecDeg;
        public float Mag;
        public float BV;
        public string Name;
    }
}
