/*
 * Serializable entry holding buffer and execute flags and action IDs for its inherited frame
 * range.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Footsies
{
    [Serializable]
    public class CancelData : FrameDataBase
    {
        public bool buffer;
        public bool execute;
        public List<int> actionID = new List<int>();
    }
}
