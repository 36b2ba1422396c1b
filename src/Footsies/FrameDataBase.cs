using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// Subclasses hold data that applies only inside startEndFrame, both ends included.
    /// </summary>
    public abstract class FrameDataBase
    {
        /// <summary>
        /// The frame range which these data are valid[inclusive, inclusive]
        /// x: start frame, y: end frame
        /// </summary>
        public Vector2Int startEndFrame;
    }
}
