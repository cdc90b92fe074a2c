// Stand-in for MagicaCloth2's cloth component: the serialized settings and the calls CapeMotion
// makes. No cloth is simulated; ResetCloth and SetParameterChange are counted.
using System;
using UnityEngine;

namespace MagicaCloth2
{
    public enum ClothUpdateMode { Normal, UnityPhysics, Unscaled }

    [Serializable] public class CurveSerializeData { public float value; }
    [Serializable] public class InertiaConstraint { public float worldInertia = 1f, localInertia = 1f, centrifualAcceleration; }
    [Serializable] public class WindSettings { public float influence = 1f, movingWind; }

    [Serializable]
    public class ClothSerializeData
    {
        public ClothUpdateMode updateMode = ClothUpdateMode.UnityPhysics;
        public float stablizationTimeAfterReset = 0.1f;
        public CurveSerializeData damping = new CurveSerializeData { value = 0.05f };
        public InertiaConstraint inertiaConstraint = new InertiaConstraint();
        public WindSettings wind = new WindSettings();
    }

    public class MagicaCloth : Behaviour
    {
        public ClothSerializeData SerializeData = new ClothSerializeData();
        public float worldInertiaProperty = 1f, localInertiaProperty = 1f, dampingProperty = 0.05f, windInfluenceProperty = 1f;
        public int resets, parameterChanges;
        public bool IsValid() => true;
        public void SetParameterChange() => parameterChanges++;
        public void ResetCloth(bool keepPose) => resets++;
    }
}
