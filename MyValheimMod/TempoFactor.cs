/*
 * TempoFactor scales a speed value by a percentage bonus capped at 0–15 and can undo it later.
 * Apply stores the baseline and the value it wrote. Remove returns the baseline only if the
 * current value still matches what was written, so changes made elsewhere in between are kept.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MyValheimMod;

public sealed class TempoFactor
{
    private float baseline, written;
    private bool applied;
    public float Remove(float current)
    {
        // A tolerance of 0.0001 absorbs float noise when matching the written value; applied is
        // cleared either way.
        float result = applied && Math.Abs(current - written) < .0001f ? baseline : current;
        applied = false;
        return result;
    }
    public float Apply(float current, float bonus, bool enabled)
    {
        if (!enabled || current < .01f || float.IsNaN(current) || float.IsInfinity(current)) return current;
        baseline = current;
        // The bonus is clamped to 0–15%, so a bonus of 20 on a current value of 1 gives 1.15.
        bonus = float.IsNaN(bonus) || float.IsInfinity(bonus) ? 0f : Math.Max(0f, Math.Min(15f, bonus));
        written = current * (1f + bonus / 100f);
        applied = true;
        return written;
    }
} // End of TempoFactor
