/*
 * Serializable entry flagging counter-hit status across its inherited frame range.
 */
using System;
using UnityEngine;

namespace Footsies
{
    [Serializable]
    public class StatusData : FrameDataBase
    {
        public bool counterHit;
    }
}
