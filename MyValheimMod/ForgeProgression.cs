/*
 * Sets a weapon's quality-scaled stats and shows its forge progression in a HUD title and an IMGUI
 * guide. ForgeRules holds every per-quality number: it clamps any quality into 1..4 and derives
 * damage, durability, station level, cost multiplier and rank from that. ForgeProgression reads
 * the local player's current weapon, clamps its quality and formats these values. DrawGuide uses
 * GUILayout, so it must run inside OnGUI.
 */
using System;
using UnityEngine;
using Object=UnityEngine.Object;
using GUILayout=UnityEngine.GUILayout;

namespace MyValheimMod
{
    public static class ForgeProgression
    {
        public static int Quality(int q) { return ForgeRules.Quality(q); }

        /// <summary>
        /// The base values and per-level increments match the ForgeRules formulas, so quality 4
        /// gives 85 blunt, 35 lightning and 400 durability.
        /// </summary>
        public static void Configure(ItemDrop.ItemData.SharedData item)
        {
            item.m_maxQuality = 4;
            item.m_damages.m_blunt = 55f;
            item.m_damages.m_lightning = 20f;
            item.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 10f, m_lightning = 5f };
            item.m_maxDurability = 200f; item.m_durabilityPerLevel = 50f;
        }

        public static string HudTitle()
        {
            Player p=Player.m_localPlayer; ItemDrop.ItemData w=p?p.GetCurrentWeapon():null;
            // With no player or weapon, the quality falls back to 1. Clamping keeps the numeral
            // index within 0..3.
            int q=w!=null?Quality(w.m_quality):1;
            string roman=new[]{UiText.Text("I"),UiText.Text("II"),UiText.Text("III"),UiText.Text("IV")}[q-1];
            return UiText.Text("MJÖLNIR ")+roman+UiText.Text(" | ")+ForgeRules.Rank(q);
        }
        public static void DrawGuide()
        {
            GUILayout.Space(12); GUILayout.Label(UiText.Text("PROGRESSAO NA FORJA NEGRA"));
            Player p=Player.m_localPlayer; ItemDrop.ItemData w=p?p.GetCurrentWeapon():null;
            if(w!=null && MjolnirPlugin.IsMjolnir(w))
            {
                int q=Quality(w.m_quality);
                GUILayout.Label(UiText.Text("Estagio atual: ")+q+UiText.Text("/4 - ")+ForgeRules.Rank(q));
                GUILayout.Label(UiText.Text("Dano base: ")+ForgeRules.Blunt(q)+UiText.Text(" contundente + ")+ForgeRules.Lightning(q)+UiText.Text(" eletrico | Durabilidade: ")+ForgeRules.Durability(q));
                if(q<4)
                {
                    // From quality 3 the target is 4, so the factor is 4 and the costs are 32, 24,
                    // 16, 16 and 4.
                    int factor=ForgeRules.UpgradeFactor(q+1);
                    GUILayout.Label(UiText.Text("Proxima melhoria: forja negra nivel ")+ForgeRules.Station(q+1));
                    GUILayout.Label((8*factor)+UiText.Text(" Metal negro | ")+(6*factor)+UiText.Text(" Prata | ")+(4*factor)+UiText.Text(" Flametal | ")+(4*factor)+UiText.Text(" Eitr refinado | ")+factor+UiText.Text(" Pedra do trovao"));
                }
                else GUILayout.Label(UiText.Text("Qualidade maxima: Senhor do Trovao."));
            }
            GUILayout.Label(UiText.Text("Use a aba Melhorar da forja negra, com a arma no inventario e os materiais descobertos. Cada qualidade: +10 contundente, +5 eletrico e +50 durabilidade. Os poderes continuam disponiveis."));
        }
    }
    public static class ForgeRules
    {
        /// <summary>
        /// Any value of 0 or below reads as 1, and any value above 4 reads as 4.
        /// </summary>
        public static int Quality(int q) { return Math.Max(1, Math.Min(4, q)); }
        public static int Blunt(int q) { return 55 + 10 * (Quality(q) - 1); }
        public static int Lightning(int q) { return 20 + 5 * (Quality(q) - 1); }
        public static int Durability(int q) { return 200 + 50 * (Quality(q) - 1); }
        public static int Station(int q) { return Quality(q) + 1; }
        /// <summary>
        /// Target 1 costs nothing and targets 2 and 3 give factors 1 and 2. Target 4 jumps to 4
        /// rather than 3.
        /// </summary>
        public static int UpgradeFactor(int target) { return Quality(target) == 1 ? 0 : (Quality(target) == 4 ? 4 : Quality(target) - 1); }
        public static string Rank(int q) { return new[]{UiText.Text("FORJADO"),UiText.Text("DESPERTO"),UiText.Text("TEMPESTADE"),UiText.Text("SENHOR DO TROVAO")}[Quality(q)-1]; }
    }
}
