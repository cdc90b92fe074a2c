/*
 * Holds one static flag, Active, read and set by other code.
 */
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MyValheimMod;

internal static class MjolnirHotkeyScope
{
    internal static bool Active;
}
