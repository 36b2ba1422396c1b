/*
 * Serializable frame-range entry with float and integer rectangles, an attack ID and a proximity
 * flag.
 */
using System;
using UnityEngine;

namespace Footsies
{
    [Serializable]
    public class HitboxData : FrameDataBase
    {
        public Rect rect;
        public RectInt rectInt;
        public int attackID;
        public bool proximity;
    }
}
