/*
 * Serializable frame-range entry holding a horizontal velocity as both float and integer.
 */
using System;
using UnityEngine;

namespace Footsies
{
    [Serializable]
    public class MovementData : FrameDataBase
    {
        public float velocity_x;
        public int   velocity_x_int;
    }
}
