/*
 * Serializable frame-range entry with float and integer rectangles and a useBaseRect flag.
 */
using System;
using UnityEngine;

namespace Footsies
{
    [Serializable]
    public class PushboxData : FrameDataBase
    {
        public Rect rect;
        public RectInt rectInt;
        public bool useBaseRect;
    }
}
