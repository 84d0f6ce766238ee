using UnityEngine;

namespace StarNav
{
    public struct StarRecord
    {
        public int Hip;
        public float RaDeg;
        public float DecDeg;
        public float Mag;
        public float BV; // colour index, 0 when unknown
        public string Name; // catalog/common name, may be empty
    }

    public struct ConstellationLine
    {
        public string Id;
        public Vector2[] Points; // (RA rad, Dec rad)
    }
}
