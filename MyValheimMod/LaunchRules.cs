/*
 * Pure flight decisions. These are whether thrust applies, whether a charge may launch, the drain
 * rate clamped to [0.1, 30], and charge progress from 0 to 1, where 0.35 s of a 0.7 s minimum
 * gives 0.5.
 */
using System;
namespace MyValheimMod {
 public static class LaunchRules {
  public static bool CanPropel(bool active,bool emergency,bool blocked,bool casting,bool throwing)=>active&&!emergency&&!blocked&&!casting&&!throwing;
  public static bool Ready(float elapsed,float minimum,float energy,float cost,bool infinite)=>elapsed>=minimum&&(infinite||energy>=cost);
  public static float Drain(bool propelled,float hover,float thrust)=>Math.Max(.1f,Math.Min(30f,propelled?thrust:hover));
  public static float Progress(float elapsed,float minimum)=>Math.Max(0,Math.Min(1,elapsed/Math.Max(.2f,minimum)));
 }
}
