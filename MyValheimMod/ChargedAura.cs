/*
 * Draws flickering lightning arcs around the local player's body while the storm reports the aura
 * ready, and hides them otherwise. Eight line renderers are created lazily in local space once the
 * arc material exists. They are then reshaped about every 0.045 seconds from random start points
 * on an ellipse around the body. The renderers are destroyed along with the component.
 */
using System;
using UnityEngine;

namespace MyValheimMod
{
    public sealed class ChargedAura : MonoBehaviour
    {
        private readonly System.Random random = new System.Random();
        private LineRenderer[] arcs;
        private float next;
        private bool visible;
        private float Noise() => (float)random.NextDouble() * 2f - 1f;
        private void LateUpdate()
        {
            MjolnirPlugin plugin = MjolnirPlugin.Active;
            // Resetting visible means the next ready frame re-enables every arc.
            if (!plugin || plugin.Storm == null || !plugin.Storm.AuraReady || !Player.m_localPlayer || gameObject != Player.m_localPlayer.gameObject) { SetVisible(false); visible = false; return; }
            if (arcs == null)
            {
                if (!MjolnirLightning.ArcMaterial()) return;
                arcs = new LineRenderer[8];
                for (int i = 0; i < arcs.Length; i++) { arcs[i] = MjolnirLightning.NewLine(transform, "Mjolnir_ChargedAura", .015f); arcs[i].useWorldSpace = false; }
            }
            if (!visible) { SetVisible(true); visible = true; }
            if (Time.time < next) return;
            next = Time.time + 0.045f;
            for (int i = 0; i < arcs.Length; i++)
            {
                // About a quarter of the arcs are hidden on each refresh, which gives the flicker.
                arcs[i].enabled = random.NextDouble() > .25;
                float ring=(float)random.NextDouble()*Mathf.PI*2f; float h=.25f+(float)random.NextDouble()*1.4f;
                // The start lies on an ellipse with radii 0.38 and 0.32, at a height between 0.25
                // and 1.65.
                Vector3 start=new Vector3(Mathf.Cos(ring)*.38f,h,Mathf.Sin(ring)*.32f);
                Vector3 end=start+new Vector3(Noise()*.22f,.15f+(float)random.NextDouble()*.35f,Noise()*.22f);
                // Jitter is scaled by sin(f·π), so the ends (f of 0 and 1) sit exactly on start
                // and end and the middle bends most.
                for(int q=0;q<8;q++){ float f=q/7f; Vector3 jitter=new Vector3(Noise(),Noise(),Noise())*.09f*Mathf.Sin(f*Mathf.PI); arcs[i].SetPosition(q, Vector3.Lerp(start,end,f)+jitter); }
            }
        }
        private void SetVisible(bool show)
        {
            if (arcs != null) foreach (LineRenderer r in arcs) if (r) r.enabled = show;
        }
        private void OnDestroy()
        {
            if (arcs != null) foreach (LineRenderer r in arcs) if (r) UnityEngine.Object.Destroy(r.gameObject);
        }
    }
}
