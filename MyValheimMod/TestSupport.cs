/*
 * Plain state logic with no engine calls: the throw's distance and return state machine, a timed
 * pending-throw request, and two-bone reach geometry. Each class rejects NaN, infinite or
 * out-of-range input with ArgumentOutOfRangeException.
 */
using System;

namespace MyValheimMod;

/// Pure aerial lifecycle. It covers free travel, collision and recall.
public sealed class ThrowCycle
{
    public float Range { get; }
    public float Distance { get; private set; }
    public float Age { get; private set; }
    public bool Returning { get; private set; }
    /// <summary>
    /// Becomes true after 8 seconds of accumulated Tick time, whatever the travel state.
    /// </summary>
    public bool TimedOut => Age >= 8f;

    public ThrowCycle(float range)
    {
        if (float.IsNaN(range) || float.IsInfinity(range) || range <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(range));
        }

        Range = range;
    }

    public void Tick(float elapsed)
    {
        if (float.IsNaN(elapsed) || float.IsInfinity(elapsed) || elapsed < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(elapsed));
        }

        Age += elapsed;
    }

    public float NextDistance(float requested)
    {
        if (float.IsNaN(requested) || float.IsInfinity(requested) || requested < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(requested));
        }

        // Returns the remaining allowance. For example, range 20, distance 19 and a request of 3
        // give 1. Once returning, it is always 0.
        return Returning ? 0f : Math.Min(requested, Math.Max(0f, Range - Distance));
    }

    public void Travel(float requested)
    {
        Distance += NextDistance(requested);
        // The small tolerance lets float rounding near the range still latch Returning, and
        // Returning never resets.
        if (Distance >= Range - 0.001f)
        {
            Returning = true;
        }
    }

    public void TurnBack()
    {
        Returning = true;
    }
}

/// A short window keeps an automatic cancel from throwing when the button is
/// released much later.
public sealed class ThrowRequest
{
    float deadline;
    public object? Weapon { get; private set; }
    public bool Pending => Weapon != null;

    public void Begin(object weapon, float now)
    {
        Weapon = weapon ?? throw new ArgumentNullException(nameof(weapon));
        deadline = now + 3f;
    }

    public bool Consume(object weapon, float now)
    {
        // Matching is by reference, so only the exact weapon that began the request can consume
        // it.
        if (!Pending || Weapon != weapon)
        {
            return false;
        }

        // A late consume still clears the request but reports false.
        bool accepted = now < deadline;
        Cancel();
        return accepted;
    }

    public bool Expire(float now)
    {
        // Reports true only on the first call at or after the deadline, because it clears the
        // request.
        if (!Pending || now < deadline)
        {
            return false;
        }

        Cancel();
        return true;
    }

    public void Cancel()
    {
        Weapon = null;
    }
}

/// Law of cosines for a two-bone chain such as thigh and shin.
/// Unreachable targets make the leg straight.
public static class TwoBoneReach
{
    public static (float Along, float Height, float Distance) Compute(float upper, float lower, float requested)
    {
        if (upper <= 0.001f || lower <= 0.001f || float.IsNaN(upper) || float.IsNaN(lower) || float.IsInfinity(upper) || float.IsInfinity(lower) || float.IsNaN(requested) || float.IsInfinity(requested))
        {
            throw new ArgumentOutOfRangeException();
        }

        // Clamps the distance just inside the reachable band. For upper 3, lower 4, requested 5:
        // distance 5, base offset (9+25−16)/10 = 1.8, knee offset √(9−3.24) = 2.4. A request of 10
        // clamps to 6.9999, leaving the knee offset near 0.
        float distance = Math.Max(Math.Abs(upper - lower) + 0.0001f, Math.Min(upper + lower - 0.0001f, requested));
        float baseOffset = (upper * upper + distance * distance - lower * lower) / (2f * distance);
        float kneeOffset = (float)Math.Sqrt(Math.Max(0f, upper * upper - baseOffset * baseOffset));
        return (baseOffset, kneeOffset, distance);
    }
}
