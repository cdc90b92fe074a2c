/*
 * Tracks a charge from 0 to 100 percent that kills build up, each kill adding 100/Goal percent.
 * The charge can drain over time, be spent in parts, or be consumed whole once full. A per-session
 * set of creature ids stops one creature from counting twice, and BeginSession resets both that
 * set and the charge.
 */
using System;
using System.Collections.Generic;

namespace MyValheimMod
{
    public sealed class ChargeMeter
    {
        private readonly HashSet<int> awarded = new HashSet<int>();
        private double percent;
        public int Goal { get; private set; } = 5;
        /// <summary>
        /// The small epsilon absorbs rounding: with Goal 3, two kills give 66.666…, and times 3
        /// over 100 that is just under 2, which floors to 2 only because of it.
        /// </summary>
        public int Kills => (int)Math.Floor(percent * Goal / 100d + 1e-6);
        public float Percent => (float)percent;
        public bool HasCharge => percent > 1e-5;
        public bool Ready => percent >= 99.99999;
        public float Fraction => (float)(percent / 100d);
        public void SetGoal(int goal) => Goal = Math.Max(2, Math.Min(12, goal));
        public void Load(int kills) => LoadPercent(kills * 100f / Goal);
        public void LoadPercent(float value) => percent = float.IsNaN(value) || float.IsInfinity(value) ? 0 : Math.Max(0, Math.Min(100, value));
        public bool AddKill()
        {
            if (Ready) return false;
            percent = Math.Min(100, percent + 100d / Goal);
            return true;
        }
        /// <summary>
        /// The id is recorded before AddKill, so a creature killed while the meter is full is still
        /// marked and cannot count later in the session.
        /// </summary>
        public bool AwardKill(int creatureId) { return awarded.Add(creatureId) && AddKill(); }
        public void BeginSession() { awarded.Clear(); Clear(); }
        public bool Drain(float dt, float rate)
        {
            if (!HasCharge || float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f || float.IsNaN(rate) || float.IsInfinity(rate)) return false;
            rate = Math.Max(.5f, Math.Min(10f, rate));
            percent = Math.Max(0, percent - (double)dt * rate);
            if (percent < 1e-5) percent = 0;
            return true;
        }

        public bool SpendPercent(float cost)
        {
            // The 1e-5 tolerance lets a cost a hair above the stored charge succeed, and the
            // result is clamped at zero.
            if (float.IsNaN(cost) || float.IsInfinity(cost) || cost <= 0f || cost > 100f || percent + 1e-5 < cost) return false;
            percent = Math.Max(0, percent - cost);
            return true;
        }

        public bool SpendOne()
        {
            if (!HasCharge) return false;
            percent = Math.Max(0, percent - 100d / Goal);
            return true;
        }

        public bool Consume()
        {
            if (!Ready) return false;
            Clear();
            return true;
        }
        public void Clear() { percent = 0; }
    }
}
