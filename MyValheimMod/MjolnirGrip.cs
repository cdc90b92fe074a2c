using HarmonyLib;
using UnityEngine;

namespace MyValheimMod
{
    /// <summary>
    /// Holds Mjölnir in the local player's hand. Runs late, after all animation
    /// has been applied, so it overrides whatever pose the game computed for the
    /// hand this frame.
    /// </summary>
    public class MjolnirGrip : MonoBehaviour
    {
        private void LateUpdate()
        {
            // Active may be missing or destroyed; Unity's bool check then skips the grip for this
            // frame.
            var plugin = MjolnirPlugin.Active;
            if (plugin) plugin.ApplyGrip(transform);
        }
    }
}
