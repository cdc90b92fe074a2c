/*
 * Turns flight speed into a 0 to 1 lean target, then eases the current lean toward it.
 */
using System;
namespace MyValheimMod {
 public static class SupermanPoseRules {
  public static float Target(float speed,bool forward,bool ascending,bool casting){
   if(!forward || ascending || casting || float.IsNaN(speed) || float.IsInfinity(speed))return 0;
   // Smoothstep between speeds 1 and 12: a speed of 6.5 gives progress 0.5, and so a target of
   // 0.5.
   float progress=Math.Max(0,Math.Min(1,(speed-1)/(12-1))); return progress*progress*(3-2*progress);
  }
  public static float Approach(float current,float target,float delta){
   if(float.IsNaN(current)||float.IsInfinity(current))current=0; // missing state must not latch forever
   if(float.IsNaN(target)||float.IsInfinity(target))target=0; // release horizontal lean if velocity becomes invalid
   current=Math.Max(0,Math.Min(1,current));target=Math.Max(0,Math.Min(1,target));
   if(float.IsNaN(delta)||float.IsInfinity(delta)||delta<=0)return current;
   // Exponential easing at rate 8 when lowering and 4 when raising, so the lean releases twice as
   // fast as it builds.
   return current+(target-current)*(1-(float)Math.Exp(-(target<current?8:4)*delta));
  }
 }
}
