/*
 * One regeneration step. The percent is clamped to 0–100, and nothing is added while busy or
 * within the delay.
 */
using System;
namespace MyValheimMod
{
    public static class RegenerationRules
    {
        public static float Step(float percent,float dt,float now,float lastSpend,float rate,float delay,bool busy)
        {
            if(float.IsNaN(percent)||float.IsInfinity(percent))percent=0;percent=Math.Max(0f,Math.Min(100f,percent));
            if(busy||float.IsNaN(dt)||float.IsInfinity(dt)||dt<=0||now-lastSpend<delay)return percent;
            if(float.IsNaN(rate)||float.IsInfinity(rate))rate=4f;
            // The step is capped at 0.25 s and the rate at 0.5–10, so rate 4 over 0.1 s adds 0.4%.
            return Math.Min(100f,percent+Math.Min(dt,.25f)*Math.Max(.5f,Math.Min(10f,rate)));
        }
    }
}
