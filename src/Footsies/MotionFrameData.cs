/*
 * Serializable entry assigning a motion ID to its inherited frame range.
 */
using System;
using UnityEngine;

namespace Footsies
{
    [Serializable]
    public class MotionFrameData : FrameDataBase
    {
        public int motionID;
    }
}
