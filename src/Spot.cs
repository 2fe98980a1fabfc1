using UnityEngine;

namespace DefinitelyNotCheats
{
    // A found position and facing, or why there isn't one.
    internal struct Spot
    {
        /// <summary>
        /// When this is false, Error holds why there's no spot.
        /// </summary>
        public bool Ok;
        public Vector3 Pos;
        public float YRot;
        public string Text;
        public string Error;
    }
}
