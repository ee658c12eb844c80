// Stand-in for Unity's UnityEngine.Physics, LayerMask, QueryTriggerInteraction and CharacterController: the
// stand-in world has no colliders, so no line cast hits; layers are named by a table the game's stand-in may
// extend; a character controller reports the grounded state and velocity its owner gives it.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public struct LayerMask
    {
        /// <summary>Layer names by index: Unity's built-in ones; the game's stand-in fills its own.</summary>
        internal static readonly string[] Names = "Default,TransparentFX,Ignore Raycast,,Water,UI,,,,,,,,,,,,,,,,,,,,,,,,,,".Split(',');

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
    }

    public class CharacterController : Component
    {
        public bool isGrounded { get; internal set; }
        public Vector3 velocity { get; internal set; }
    }
}
