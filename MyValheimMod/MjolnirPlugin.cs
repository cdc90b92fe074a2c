/*
 * Adds a throwable thunder-hammer weapon to Valheim through BepInEx and Jotunn. Awake binds every
 * setting, loads the model from an asset bundle, builds the ability helpers and applies this
 * assembly's Harmony patches. Once Jotunn reports vanilla prefabs, RegisterMjolnir clones the iron
 * mace, swaps in the model, borrows the flint spear's secondary-attack animation, and registers an
 * equip buff, an overcharge effect and a thunder sound. A throw starts in UpdateThrowInput, which
 * checks CanBeginThrow and starts an attack. When ReleaseFromAnimation is called, it consumes the
 * shared Request and spawns the MjolnirFlight held in Flight. OnDestroy undoes the patches,
 * effects and asset holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MyValheimMod
{
    /// <summary>
    /// The dependency is hard by default, so BepInEx loads Jotunn before this plugin and skips this
    /// plugin if Jotunn is absent.
    /// </summary>
    [BepInPlugin("com.seunome.mjolnir", "Mjölnir - Tallaza", "1.2.4")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class MjolnirPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the start of Awake. OnDestroy clears it only while it still points at this
        /// instance.
        /// </summary>
        internal static MjolnirPlugin Active;

        /// <summary>
        /// ApplyGrip writes these to the model's local transform under the weapon's attach point.
        /// NudgeGrip adds to GripPosition in that same local space.
        /// </summary>
        internal ConfigEntry<Vector3> GripPosition, GripRotation;
        internal ConfigEntry<float> GripScale;
        /// <summary>
        /// The bundle is kept so OnDestroy can unload it. The model is the prefab instantiated
        /// under the attach point during registration.
        /// </summary>
        AssetBundle bundle;
        GameObject model;
        /// <summary>
        /// Either sprite stays null when its PNG is missing or unreadable. LightningIcon exposes
        /// the overcharge sprite under another name.
        /// </summary>
        Sprite inventoryIcon, overchargeIcon;
        internal Sprite LightningIcon { get { return overchargeIcon; } }
        /// <summary>
        /// Tested with Unity's implicit bool, so a destroyed flight component counts as no throw in
        /// progress.
        /// </summary>
        internal MjolnirFlight Flight;
        internal ConfigEntry<float> ThrowRange, ThrowSpeed, ReturnSpeed, ThrowStamina;
        internal ConfigEntry<bool> LightningEnabled;
        internal ConfigEntry<bool> ProtectPlayerBuildings;
        internal ConfigEntry<float> SprintDrainMultiplier, ImpactShake;
        Harmony harmony;
        internal ConfigEntry<bool> CatchAnimationEnabled, ThunderImpactEnabled;
        internal ConfigEntry<float> ThunderVolume;
        /// <summary>
        /// thunderHeld records that Load was called on the soft reference, so OnDestroy calls
        /// Release only in that case.
        /// </summary>
        SoftReferenceableAssets.SoftReference<GameObject> thunderReference;
        bool thunderHeld;
        AudioClip thunderClip;
        UnityEngine.Audio.AudioMixerGroup thunderMixer;
        internal GameObject WeaponModel { get { return model; } }
        /// <summary>
        /// Carries a throw from the moment the attack starts until release consumes it or it is
        /// cancelled or expires.
        /// </summary>
        internal readonly ThrowRequest Request = new ThrowRequest();
        /// <summary>
        /// Earliest Time.time for the next throw. It is set 0.8 s after each successful release.
        /// </summary>
        float nextThrow;
        /// <summary>
        /// Stays null when the spear animation cannot be found. CanBeginThrow then never allows a
        /// throw.
        /// </summary>
        internal string ThrowAnimation;
        internal ConfigEntry<KeyCode> ThrowKey;
        internal Attack AnimatedThrowAttack;
        internal ConfigEntry<float> MovementBonus, AttackBonus;
        internal ConfigEntry<bool> BuffEnabled;
        internal ConfigEntry<int> ImpactBolts;
        /// <summary>
        /// Reset to null if Jotunn refuses to register it. HasAttackBuff and RefreshBuff both
        /// depend on that null check.
        /// </summary>
        SE_Stats lordOfThunder;
        internal StormAbility Storm;
        internal TargetLightning Strike;
        internal ConfigEntry<float> StrikeCost, StrikeCooldown, StrikeDamage, StrikeRange, StrikeRadius;
        internal StormFlight Wings;
        /// <summary>
        /// Remains null unless Jotunn accepted the overcharge effect.
        /// </summary>
        internal StatusEffect Overcharge;
        internal ConfigEntry<bool> InfiniteOvercharge;
        internal ConfigEntry<bool> FlightEnabled, FlightDestruction, FlightTerrain;
        internal ConfigEntry<float> FlightSpeed, FlightFastSpeed, FlightSmashDamage, FlightChargeSeconds, FlightDrainPercent;
        internal ConfigEntry<float> ThrowDamageMultiplier;
        /// <summary>Damage of the Storm Leap.</summary>
        internal ConfigEntry<float> JumpDamage;
        internal ConfigEntry<float> JumpRadius, JumpVelocity;
        internal StormMenu MenuPanel;
        internal ConfigEntry<int> ChargeKills;
        internal ConfigEntry<float> SprintLeapSpeed;
        internal ConfigEntry<float> LandingStructureDamage;
        internal ConfigEntry<bool> LandingDamagesStructures;
        internal ConfigEntry<bool> NordicHud;
        internal ConfigEntry<float> HudScale, HudVerticalOffset;

        /// <summary>
        /// Only the three Visual entries are bound before the bundle check. If the bundle or model
        /// is missing, Awake returns with the abilities, Harmony patches and item registration
        /// never created. Update and OnGUI then do nothing because Storm and MenuPanel are null.
        /// </summary>
        void Awake()
        {
            Active = this;
            GripRotation = Config.Bind("Visual", "Rotation", new Vector3(90f, 0, 0), "Rotacao local em graus.");
            GripPosition = Config.Bind("Visual", "Position", Vector3.zero, "Deslocamento local em metros.");
            GripScale = Config.Bind("Visual", "Scale", 1f, "Escala do modelo.");
            // The bundle file is expected beside the plugin DLL.
            string assetPath = Path.Combine(Path.GetDirectoryName(Info.Location), "mjolnirassets");
            if (!File.Exists(assetPath))
            {
                Logger.LogError("Falta o AssetBundle: " + assetPath + ". Gere-o no Unity conforme LEIA-ME.");
                return;
            }
            bundle = AssetBundle.LoadFromFile(assetPath);
            // The assignment inside the condition sets model only after the bundle loaded. Unity's
            // bool conversion treats a missing asset as false.
            if (!bundle || !(model = bundle.LoadAsset<GameObject>("MjolnirVisual")))
            {
                Logger.LogError("Nao foi possivel carregar MjolnirVisual do AssetBundle.");
                return;
            }

            ThrowRange = Config.Bind("Throw", "Range", 22f, "Alcance em metros (3 a 60).");
            ThrowSpeed = Config.Bind("Throw", "Speed", 24f, "Velocidade de ida em metros por segundo.");
            ReturnSpeed = Config.Bind("Throw", "ReturnSpeed", 32f, "Velocidade de retorno.");
            ThrowStamina = Config.Bind("Throw", "Stamina", 15f, "Custo de vigor por arremesso.");
            LightningEnabled = Config.Bind("Effects", "Lightning", true, "Arcos eletricos visuais.");
            ThrowKey = Config.Bind("Controls", "ThrowKey", KeyCode.G, "Tecla para arremessar com animacao.");
            BuffEnabled = Config.Bind("Buff", "Enabled", true, "Senhor do Trovao enquanto equipado.");
            MovementBonus = Config.Bind("Buff", "MovementPercent", 5f, "Bonus de movimento, limitado a 10%.");
            AttackBonus = Config.Bind("Buff", "AttackSpeedPercent", 8f, "Bonus dos ataques normais, limitado a 15%.");
            ImpactBolts = Config.Bind("Effects", "ImpactBolts", 5, "Quantidade de raios no impacto, de 1 a 8.");
            CatchAnimationEnabled = Config.Bind("Return", "CatchAnimation", true, "Gesto de receber o martelo.");
            ThunderImpactEnabled = Config.Bind("Effects", "ThunderImpact", true, "Impacto visual e sonoro de trovao.");
            ThunderVolume = Config.Bind("Effects", "ThunderVolume", 0.65f, "Volume do trovao de 0 a 1.");
            ThrowDamageMultiplier = Config.Bind("Throw", "DamageMultiplier",
                1.4f, "Multiplicador do dano de arremesso.");
            JumpDamage = Config.Bind("StormJump", "ImpactDamage", 120f, "Dano eletrico central do salto.");
            JumpRadius = Config.Bind("StormJump", "ImpactRadius", 5.5f, "Raio do impacto do salto em metros.");
            JumpVelocity = Config.Bind("StormJump", "ChargedVerticalSpeed", 14f, "Impulso do salto cheio, de 9 a 16 m/s.");
            ChargeKills = Config.Bind("StormJump", "KillsRequired", 5, "Abates diretos para encher o medidor.");
            NordicHud = Config.Bind("HUD", "Enabled", true, "Mostrar medidor nordico com o martelo equipado.");
            HudScale = Config.Bind("HUD", "CompactScale", 0.85f, "Tamanho do HUD compacto.");
            HudVerticalOffset = Config.Bind("HUD", "VerticalOffset", 0f, "Ajuste vertical abaixo do mapa, em pixels.");
            SprintLeapSpeed = Config.Bind("StormJump", "SprintForwardSpeed", 16f, "Impulso frontal correndo com Shift.");
            LandingStructureDamage = Config.Bind("StormJump", "StructureDamage", 100f, "Dano contundente base nas estruturas da aterrissagem.");
            LandingDamagesStructures = Config.Bind("StormJump", "DamageStructures", true, "Dano nas estruturas proximas ao aterrissar.");
            FlightEnabled = Config.Bind("Flight", "Enabled", true, "Enable hammer flight. The flight shortcut is editable in the mod menu.");
            FlightDestruction = Config.Bind("Flight", "Destruction", true, "Colisoes rapidas danificam objetos e inimigos.");
            FlightTerrain = Config.Bind("Flight", "DeformTerrain", false, "PERMANENTE: escava solo nas colisoes e mergulhos.");
            FlightSpeed = Config.Bind("Flight", "Speed", 12f, "Velocidade normal do voo.");
            FlightFastSpeed = Config.Bind("Flight", "FastSpeed", 32f, "Velocidade com Shift.");
            FlightSmashDamage = Config.Bind("Flight", "SmashDamage", 1500f, "Dano bruto de colisao destrutiva.");
            FlightChargeSeconds = Config.Bind("Flight", "SecondsPerCharge", 8f, "Segundos de voo por parte do medidor (3 a 30).");
            // The default is derived from the two entries bound just above, so it must stay after
            // them. With the defaults 5 kills and 8 s, it is 100 / 5 / 8 = 2.5 % per second, so
            // one kill's 20 % share lasts 8 s. BepInEx uses this default only when the entry is
            // not already in the config file.
            FlightDrainPercent = Config.Bind("Flight", "PercentPerSecond", 100f / Mathf.Clamp(ChargeKills.Value, 2, 12) / Mathf.Clamp(FlightChargeSeconds.Value, 3f, 30f), "Consumo percentual por segundo (0.5 a 10).");
            InfiniteOvercharge = Config.Bind("Tests", "InfiniteOvercharge", false, "TESTES: manter carga cheia, sem consumo no voo/salto.");
            ProtectPlayerBuildings = Config.Bind("Safety", "ProtectPlayerBuildings", true, "Protege construcoes feitas por jogadores contra os poderes do Mjolnir.");
            SprintDrainMultiplier = Config.Bind("Flight", "SprintDrainMultiplier", 1.5f, "Multiplicador do consumo com Shift em movimento (1 a 3).");
            ImpactShake = Config.Bind("Effects", "ImpactShake", 0.15f, "Intensidade da camera nos impactos fortes (0 desliga, maximo 0.3).");
            StrikeCost = Config.Bind("LightningSkill", "EnergyCostPercent", 30f, "Custo percentual da habilidade Shift+G (10 a 100).");
            StrikeCooldown = Config.Bind("LightningSkill", "CooldownSeconds", 8f, "Recarga em segundos, inclusive em energia infinita (2 a 30).");
            StrikeDamage = Config.Bind("LightningSkill", "Damage", 90f, "Dano eletrico central (20 a 180).");
            StrikeRange = Config.Bind("LightningSkill", "Range", 40f, "Alcance da mira em metros (5 a 60).");
            StrikeRadius = Config.Bind("LightningSkill", "Radius", 2.5f, "Raio do impacto (0.5 a 4 metros).");
            // Built after every entry is bound. Update and OnGUI test Storm and MenuPanel for null
            // to tell whether Awake got this far.
            Strike = new TargetLightning(this);
            Wings = new StormFlight(this);
            Storm = new StormAbility(this);
            MenuPanel = new StormMenu(this, Config);
            harmony = new Harmony("com.seunome.mjolnir.throw");
            // Applies every Harmony patch class in this assembly under this instance's id, which
            // OnDestroy later passes to UnpatchAll.
            harmony.PatchAll(typeof(MjolnirPlugin).Assembly);

            // Both icons are loaded before the prefab event is subscribed, so they exist by the
            // time RegisterMjolnir assigns them.
            LoadInventoryIcon();
            LoadOverchargeIcon();
            // RegisterMjolnir removes itself from this event on entry, so registration runs once.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterMjolnir;
        }

        /// <summary>
        /// The 2x2 texture is a placeholder that LoadImage resizes to the PNG. The sprite covers
        /// the whole image with a centred pivot at 100 pixels per unit. On any failure the texture
        /// is destroyed and inventoryIcon stays null, so the mace's own icon is kept.
        /// </summary>
        void LoadInventoryIcon()
        {
            string iconPath = Path.Combine(Path.GetDirectoryName(Info.Location), "Mjolnir_icon.png");
            if (!File.Exists(iconPath))
            {
                Logger.LogWarning("Icone nao encontrado: " + iconPath + ". Usando icone da arma base.");
                return;
            }

            Texture2D texture = null;
            try
            {
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage returns false for undecodable data. Throwing sends that case into the
                // same cleanup as other errors.
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(iconPath), false))
                {
                    throw new InvalidDataException("PNG invalido.");
                }
                texture.name = "Mjolnir_InventoryTexture";
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                inventoryIcon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f),
                    100f, 0, SpriteMeshType.FullRect);
                inventoryIcon.name = "Mjolnir_InventoryIcon";
                Logger.LogInfo("Icone do Mjolnir carregado.");
            }
            catch (Exception error)
            {
                // Non-null only if the texture constructor succeeded before the failure.
                if (texture)
                {
                    UnityEngine.Object.Destroy(texture);
                }
                Logger.LogWarning("Falha no icone; mantendo o original: " + error.Message);
            }
        }

        /// <summary>
        /// A missing file or undecodable PNG just returns, leaving overchargeIcon null. The
        /// Overcharge effect then falls back to the inventory icon.
        /// </summary>
        void LoadOverchargeIcon()
        {
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(Info.Location), "Sobrecarga_icon.png");
                if (!File.Exists(path))
                {
                    Logger.LogWarning("Falta Sobrecarga_icon.png; usando icone do martelo.");
                    return;
                }
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false))
                {
                    UnityEngine.Object.Destroy(texture);
                    return;
                }
                texture.wrapMode = TextureWrapMode.Clamp;
                overchargeIcon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            }
            catch (Exception error)
            {
                Logger.LogWarning("Icone Sobrecarga: " + error.Message);
            }
        }

        /// <summary>
        /// Any exception aborts the remaining steps and is only logged. A failure at item
        /// registration therefore also skips the overcharge effect and the thunder sound.
        /// </summary>
        void RegisterMjolnir()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterMjolnir;
            try
            {
                ItemConfig config = new ItemConfig();
                config.Name = "Mjölnir";
                config.Description = "O martelo do deus do trovão.";
                config.CraftingStation = "forge";
                config.MinStationLevel = 2;
                config.Amount = 1;
                // Jotunn's arguments are item, amount, amount per upgrade level (zero here) and
                // whether the material is recovered. StormBalance.TuneRecipe receives the config
                // after these defaults are set.
                config.Requirements = new[]
                {
                    new RequirementConfig("Iron", 12, 0, true),
                    new RequirementConfig("Wood", 4, 0, true),
                    new RequirementConfig("BlackMetal", 6, 0, true),
                    new RequirementConfig("AncientSeed", 1, 0, true)
                };
                StormBalance.TuneRecipe(config);

                // Clones MaceIron under the prefab name ThorMjolnir1H, which is the name IsMjolnir
                // compares against.
                CustomItem customItem = new CustomItem("ThorMjolnir1H", "MaceIron", config);
                // The mace's renderers, including inactive ones, are hidden under attach, so only
                // the instantiated hammer model is visible.
                Transform attach = customItem.ItemPrefab.transform.Find("attach");
                if (!attach)
                {
                    throw new InvalidOperationException("MaceIron nao contem o ponto attach esperado.");
                }
                foreach (Renderer renderer in attach.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.enabled = false;
                }
                // Instantiating with worldPositionStays false keeps the model's transform local to
                // attach, which ApplyGrip relies on. The name MjolnirVisual is what
                // FindEquippedVisual searches for.
                GameObject visual = UnityEngine.Object.Instantiate(model, attach, false);
                visual.name = "MjolnirVisual";
                ApplyGrip(visual.transform);
                visual.AddComponent<MjolnirGrip>();
                visual.AddComponent<MjolnirLightning>();

                ItemDrop.ItemData.SharedData weapon = customItem.ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Each lookup is guarded, so a missing spear prefab, ItemDrop or secondary attack
                // leads to the error branch instead of an exception.
                GameObject spear = PrefabManager.Instance.GetPrefab("SpearFlint");
                ItemDrop spearItem = spear ? spear.GetComponent<ItemDrop>() : null;
                Attack nativeThrow = spearItem ? spearItem.m_itemData.m_shared.m_secondaryAttack : null;
                if (nativeThrow == null || string.IsNullOrEmpty(nativeThrow.m_attackAnimation))
                {
                    Logger.LogError("Animacao SpearFlint indisponivel. Mantendo o item, sem arremesso.");
                }
                else
                {
                    // The clone keeps the spear's animation name and is cleared of costs,
                    // projectile, spawned objects, chains and random variants. It plays as a
                    // horizontal attack that consumes nothing. Stamina is zeroed here because
                    // ReleaseFromAnimation charges ThrowStamina itself.
                    Attack animation = nativeThrow.Clone();
                    ThrowAnimation = animation.m_attackAnimation;
                    animation.m_attackType = Attack.AttackType.Horizontal;
                    animation.m_consumeItem = false;
                    animation.m_attackStamina = 0;
                    animation.m_attackEitr = 0;
                    animation.m_attackAdrenaline = 0;
                    animation.m_attackUseAdrenaline = 0;
                    animation.m_attackHealth = 0;
                    animation.m_attackProjectile = null;
                    animation.m_spawnOnTrigger = null;
                    animation.m_spawnOnHit = null;
                    animation.m_attackChainLevels = 0;
                    animation.m_attackRandomAnimations = 0;
                    AnimatedThrowAttack = animation;
                    Logger.LogInfo("Arremesso G: animacao nativa=" + ThrowAnimation);
                }

                // Speed modifier is the clamped percent over 100, so MovementPercent 5 gives 0.05
                // and 25 is capped at 0.10. With the buff disabled the modifier is 0 and the
                // effect is hidden. The attack-speed figure appears only in the tooltip here.
                lordOfThunder = ScriptableObject.CreateInstance<SE_Stats>();
                lordOfThunder.name = "SE_Mjolnir_LordOfThunder";
                lordOfThunder.m_name = "Senhor do Trovão";
                lordOfThunder.m_icon = inventoryIcon;
                lordOfThunder.m_speedModifier = BuffEnabled.Value
                    ? Mathf.Clamp(MovementBonus.Value, 0f, 10f) / 100f : 0f;
                lordOfThunder.m_hidden = !BuffEnabled.Value;
                lordOfThunder.m_tooltip = "+" + Mathf.Clamp(MovementBonus.Value, 0f, 10f) + "% movimento\n"
                    + "+" + Mathf.Clamp(AttackBonus.Value, 0f, 15f) + "% velocidade de ataque\n"
                    + "Ativo enquanto o Mjölnir estiver equipado.";
                CustomStatusEffect thunder = new CustomStatusEffect(lordOfThunder, false);
                // Only an accepted effect becomes the equip effect. The weapon's own movement
                // modifier is zeroed, leaving movement changes to the buff.
                if (ItemManager.Instance.AddStatusEffect(thunder))
                {
                    weapon.m_equipStatusEffect = lordOfThunder;
                    weapon.m_movementModifier = 0f;
                }
                else
                {
                    lordOfThunder = null;
                    Logger.LogWarning("Nao foi possivel registrar Senhor do Trovao.");
                }

                // Without a loaded PNG, the icons inherited from the mace are kept.
                if (inventoryIcon)
                {
                    weapon.m_icons = new[] { inventoryIcon };
                }
                // Base force and damages are set before ForgeProgression.Configure receives the
                // shared data.
                weapon.m_attackForce = 60f;
                weapon.m_damages.m_blunt = 55f;
                weapon.m_damages.m_lightning = 20f;
                ForgeProgression.Configure(weapon);
                // A rejected item is turned into an exception so the catch logs it and the later
                // steps are skipped.
                if (!ItemManager.Instance.AddItem(customItem))
                {
                    throw new InvalidOperationException("Jotunn rejeitou o registro do item.");
                }
                Logger.LogInfo("Mjolnir registrado: ThorMjolnir1H | Criado por Tallaza");

                // An m_ttl of 0 gives the effect no timed expiry. The icon falls back to the
                // inventory icon, which may itself be null.
                StatusEffect overcharge = ScriptableObject.CreateInstance<StatusEffect>();
                overcharge.name = "SE_Mjolnir_Overcharge";
                overcharge.m_name = "Sobrecarga";
                overcharge.m_icon = overchargeIcon ? overchargeIcon : inventoryIcon;
                overcharge.m_ttl = 0;
                overcharge.m_tooltip = "Energia do trovão armazenada. O voo consome carga. Com o medidor cheio, segure Espaço para o salto carregado.";
                if (ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(overcharge, false)))
                {
                    Overcharge = overcharge;
                }

                PrepareThunder();
            }
            catch (Exception error)
            {
                Logger.LogError("Falha ao registrar Mjolnir: " + error);
            }
        }

        /// <summary>
        /// thunderHeld is set before Load, so OnDestroy releases the reference even if a later step
        /// throws. The clip is the first non-null entry in the ZSFX list, otherwise the AudioSource
        /// clip. The mixer group comes from the AudioSource when one exists. With no clip,
        /// ThunderImpact still shows bolts but plays no sound.
        /// </summary>
        void PrepareThunder()
        {
            try
            {
                thunderReference = AssetManager.Instance.GetSoftReference<GameObject>("sfx_thunder");
                if (!thunderReference.IsValid)
                {
                    throw new InvalidOperationException("sfx_thunder nao encontrado.");
                }
                thunderHeld = true;
                thunderReference.Load();
                GameObject thunder = thunderReference.Asset;
                if (!thunder)
                {
                    throw new InvalidOperationException("sfx_thunder nao carregou.");
                }

                ZSFX sfx = thunder.GetComponentInChildren<ZSFX>(true);
                if (sfx != null && sfx.m_audioClips != null)
                {
                    foreach (AudioClip clip in sfx.m_audioClips)
                    {
                        if (clip)
                        {
                            thunderClip = clip;
                            break;
                        }
                    }
                }
                AudioSource source = thunder.GetComponentInChildren<AudioSource>(true);
                if (!thunderClip && source)
                {
                    thunderClip = source.clip;
                }
                if (source)
                {
                    thunderMixer = source.outputAudioMixerGroup;
                }
                if (!thunderClip)
                {
                    throw new InvalidOperationException("Clip de trovao indisponivel.");
                }
                Logger.LogInfo("Som de impacto do trovao carregado: " + thunderClip.name);
            }
            catch (Exception error)
            {
                Logger.LogWarning("Som de trovao indisponivel: " + error.Message);
            }
        }

        /// <summary>
        /// Bolt count is ImpactBolts times strength, rounded and clamped to 1..8. For example 5 ×
        /// 0.5 = 2.5 rounds to 2 under Unity's round-half-to-even, and 5 × 2 = 10 is capped at 8.
        /// Any exception is logged, so impact feedback never aborts the caller.
        /// </summary>
        internal void ThunderImpact(Vector3 point, float strength = 1f)
        {
            try
            {
                if (!ThunderImpactEnabled.Value)
                {
                    return;
                }
                MjolnirLightning.ThunderBurst(point, Mathf.Clamp(Mathf.RoundToInt(ImpactBolts.Value * strength), 1, 8), strength);
                if (!thunderClip)
                {
                    return;
                }
                // A temporary 3D source with linear falloff from 4 m to 70 m plays the clip.
                // Volume is ThunderVolume times strength limited to 0.2..1, so the defaults at
                // strength 0.5 give 0.65 × 0.5 = 0.325.
                GameObject sound = new GameObject("Mjolnir_ThunderSound");
                sound.transform.position = point;
                AudioSource source = sound.AddComponent<AudioSource>();
                source.clip = thunderClip;
                source.outputAudioMixerGroup = thunderMixer;
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 4f;
                source.maxDistance = 70f;
                source.volume = Mathf.Clamp01(ThunderVolume.Value) * Mathf.Clamp(strength, 0.2f, 1f);
                source.Play();
                // The object is destroyed one second after the clip ends, but never later than 30
                // s.
                UnityEngine.Object.Destroy(sound, Mathf.Min(thunderClip.length + 1f, 30f));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Efeito de impacto: " + error.Message);
            }
        }

        /// <summary>Player-placed buildings are protected by default, without unintended damage.</summary>
        internal bool ProtectedBuilding(Collider collider)
        {
            if (!ProtectPlayerBuildings.Value || !collider)
            {
                return false;
            }
            Piece piece = collider.GetComponentInParent<Piece>();
            return piece && piece.IsPlacedByPlayer();
        }

        /// <summary>Impact feedback: strong impacts electrify and clap, light collisions only flash.</summary>
        internal void FlightImpact(Vector3 point, Vector3 normal, float speed)
        {
            StormVfx.MarkContact(point, normal);
            if (!ThunderImpactEnabled.Value)
            {
                return;
            }
            float strength = FlightPolishRules.ImpactStrength(speed);
            if (speed < 8f)
            {
                MjolnirLightning.Impact(point);
                return;
            }
            ThunderImpact(point, strength);
            if (speed >= 18f)
            {
                LandingDust.Spawn(point, normal);
            }
            if (GameCamera.instance && ImpactShake.Value > 0f)
            {
                GameCamera.instance.AddShake(point, 15f, Mathf.Clamp(ImpactShake.Value, 0f, 0.3f) * strength, false);
            }
        }

        /// <summary>
        /// During storm flight the pose component's catch replaces the animator trigger and the
        /// method returns. On foot the generic interact trigger plays. Errors are only logged.
        /// </summary>
        internal void CatchGesture(Player owner)
        {
            if (!CatchAnimationEnabled.Value || !owner || owner.IsDead())
            {
                return;
            }
            try
            {
                if (Wings.Active)
                {
                    ThorFlightPose pose = owner.GetComponent<ThorFlightPose>();
                    if (pose)
                    {
                        pose.BeginCatch();
                    }
                    return;
                }
                ZSyncAnimation animator = owner.GetZAnim();
                if (animator)
                {
                    animator.SetTrigger("interact");
                }
            }
            catch (Exception error)
            {
                Logger.LogWarning("Gesto de retorno: " + error.Message);
            }
        }


        /// <summary>
        /// Recomputes the buff from the current settings. For example MovementPercent 12 shows
        /// "+10% movimento", and with the buff disabled both figures read 0. The registered
        /// template and any effect on the local player with the same name are both updated, so an
        /// instance already running picks up the change.
        /// </summary>
        internal void RefreshBuff()
        {
            float movement = BuffEnabled.Value ? Mathf.Clamp(MovementBonus.Value, 0f, 10f) / 100f : 0f;
            string tooltip = "+" + (movement * 100f).ToString("0") + "% movimento\n"
                + "+" + (BuffEnabled.Value ? Mathf.Clamp(AttackBonus.Value, 0f, 15f) : 0f).ToString("0") + "% velocidade de ataque";
            if (lordOfThunder)
            {
                lordOfThunder.m_speedModifier = movement;
                lordOfThunder.m_hidden = !BuffEnabled.Value;
                lordOfThunder.m_tooltip = tooltip;
            }
            Player player = Player.m_localPlayer;
            if (!player)
            {
                return;
            }
            foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
            {
                if (effect.name == "SE_Mjolnir_LordOfThunder" && effect is SE_Stats custom)
                {
                    custom.m_speedModifier = movement;
                    custom.m_hidden = !BuffEnabled.Value;
                    custom.m_tooltip = tooltip;
                }
            }
        }

        /// <summary>
        /// The attack bonus applies only while the owner is alive with the hammer wielded, the buff
        /// registered and enabled, and no throw pending or in flight.
        /// </summary>
        internal bool HasAttackBuff(Player owner) { return owner && lordOfThunder && BuffEnabled.Value && !owner.IsDead() && IsMjolnir(owner.GetCurrentWeapon()) && !Flight && !Request.Pending; }
        internal static bool IsMjolnir(ItemDrop.ItemData weapon) { return weapon != null && weapon.m_dropPrefab && weapon.m_dropPrefab.name == "ThorMjolnir1H"; }
        /// <summary>
        /// Gates the start of a throw on cooldown, no active or pending throw, a found animation, a
        /// free and able player, no storm ability or menu, remaining durability and enough stamina.
        /// Stamina is only checked here and is spent at release.
        /// </summary>
        internal bool CanBeginThrow(Player owner, ItemDrop.ItemData weapon)
        {
            return owner && IsMjolnir(weapon) && !Flight && !Request.Pending && !string.IsNullOrEmpty(ThrowAnimation) && Time.time >= nextThrow
                && !owner.IsDead() && !owner.IsTeleporting() && !owner.InCutscene() && owner.CanMove() && !owner.InAttack() && !owner.IsDodgeInvincible() && !Storm.Busy && !MenuPanel.Open
                && (!weapon.m_shared.m_useDurability || weapon.m_durability > 0)
                && owner.HaveStamina(Mathf.Clamp(ThrowStamina.Value, 0f, 100f));
        }

        /// <summary>
        /// Request.Consume runs first, so a release with no matching pending request does nothing.
        /// Everything is checked again because the player may have died, teleported, swapped
        /// weapons or lost stamina during the animation. The equipped model is handed to the new
        /// flight.
        /// </summary>
        internal void ReleaseFromAnimation(Player owner, ItemDrop.ItemData weapon)
        {
            if (!Request.Consume(weapon, Time.time))
            {
                return;
            }
            if (!owner || Flight || owner.IsDead() || owner.IsTeleporting() || owner.GetCurrentWeapon() != weapon)
            {
                return;
            }
            if (weapon.m_shared.m_useDurability && weapon.m_durability <= 0)
            {
                return;
            }
            float stamina = Mathf.Clamp(ThrowStamina.Value, 0f, 100f);
            if (!owner.HaveStamina(stamina))
            {
                return;
            }
            Transform visual = FindEquippedVisual();
            if (!visual)
            {
                return;
            }

            GameObject flightObject = new GameObject("Mjolnir_ReturningHammer");
            try
            {
                MjolnirFlight flight = flightObject.AddComponent<MjolnirFlight>();
                flight.Initialize(this, owner, weapon, visual);
                Flight = flight;
                owner.UseStamina(stamina);
                if (weapon.m_shared.m_useDurability) // Normal wear: one point per flight, like other tools.
                {
                    // Clamped at zero, so durability 0.5 becomes 0 rather than −0.5.
                    weapon.m_durability = Mathf.Max(0f, weapon.m_durability - 1f);
                }
                nextThrow = Time.time + 0.8f;
            }
            catch (Exception error)
            {
                // Destroys the half-built flight object so no orphan hammer stays in the scene.
                UnityEngine.Object.Destroy(flightObject);
                Logger.LogError("Falha no arremesso: " + error);
            }
        }

        /// <summary>
        /// A pending request is dropped when the player is gone, dead, teleporting or no longer
        /// holds the requested weapon. Nothing was charged yet in that case, since stamina and
        /// durability are spent only on release.
        /// </summary>
        void UpdateThrowInput()
        {
            Player player = Player.m_localPlayer;
            if (!player)
            {
                Request.Cancel();
                return;
            }
            if (Request.Pending && (player.IsDead() || player.IsTeleporting() || player.GetCurrentWeapon() != Request.Weapon))
            {
                Request.Cancel();
            }
            if (Request.Expire(Time.time))
            {
                Logger.LogWarning("Arremesso cancelado: animacao nao emitiu o evento em 3 segundos.");
            }
            bool chat = Chat.instance && Chat.instance.HasFocus();
            // The throw key is ignored while another ability or the menu holds input, and while
            // any inventory, menu, console, text input or chat has focus.
            if (Strike.Busy || TargetLightning.ChordHeld || MenuPanel.Open || Storm.Busy || !Keybinds.ThrowDown(ThrowKey.Value) || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || chat)
            {
                return;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (CanBeginThrow(player, weapon))
            {
                // The flag is true only for the duration of this StartAttack call. The finally
                // block clears it even if the call throws. The second argument requests the
                // secondary attack.
                MjolnirHotkeyScope.Active = true;
                try
                {
                    player.StartAttack(null, true);
                }
                finally
                {
                    MjolnirHotkeyScope.Active = false;
                }
            }
        }

        /// <summary>
        /// Scale is uniform, so GripScale 1.2 gives (1.2, 1.2, 1.2).
        /// </summary>
        internal void ApplyGrip(Transform target)
        {
            target.localPosition = GripPosition.Value;
            target.localEulerAngles = GripRotation.Value;
            target.localScale = Vector3.one * GripScale.Value;
        }

        /// <summary>
        /// Returns the first active descendant of the local player named MjolnirVisual, or null
        /// when there is no local player or no such model.
        /// </summary>
        Transform FindEquippedVisual()
        {
            if (!Player.m_localPlayer)
            {
                return null;
            }
            foreach (Transform child in Player.m_localPlayer.GetComponentsInChildren<Transform>())
            {
                if (child.name == "MjolnirVisual" && child.gameObject.activeInHierarchy)
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// The world-space offset is converted into the attach parent's local space before it is
        /// added, because GripPosition is applied as a local position.
        /// </summary>
        internal void NudgeGrip(Vector3 worldDelta)
        {
            Transform visual = FindEquippedVisual();
            if (visual && visual.parent)
            {
                GripPosition.Value += visual.parent.InverseTransformVector(worldDelta);
            }
        }

        /// <summary>
        /// The null checks cover an Awake that returned early. F10 flips the HUD setting and saves
        /// it unless an interface is open. Throw input runs last, so it sees the Busy and Open
        /// states already updated this frame.
        /// </summary>
        void Update()
        {
            if (Storm == null || MenuPanel == null)
            {
                return;
            }
            if (Keybinds.HudDown(KeyCode.F10) && !StormAbility.InterfaceOpen())
            {
                this.NordicHud.Value = !this.NordicHud.Value;
                Config.Save();
            }
            MenuPanel.Update();
            Wings.Update();
            Storm.Update();
            StormBalance.Update(this);
            Strike.Update();
            UpdateThrowInput();
        }

        /// <summary>
        /// Null-conditional calls because Awake may have stopped before these were created.
        /// </summary>
        void OnGUI()
        {
            Storm?.DrawHud();
            MenuPanel?.Draw();
        }

        /// <summary>
        /// The flight is destroyed immediately instead of at frame end, so no hammer outlives the
        /// plugin. Unpatching uses this instance's id, so only its own patches are removed.
        /// </summary>
        void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterMjolnir;
            MenuPanel?.Close();
            Wings?.Stop();
            Storm?.Dispose();
            Request.Cancel();
            if (Flight)
            {
                UnityEngine.Object.DestroyImmediate(Flight.gameObject);
            }
            MjolnirAttackTempo.Restore();
            harmony?.UnpatchAll(harmony.Id);
            if (thunderHeld)
            {
                thunderReference.Release();
                thunderHeld = false;
            }
            LandingDust.Release();
            MjolnirLightning.ReleaseMaterial();
            // The loaded model stays; the bundle is released so a reload can load it again.
            if (bundle) bundle.Unload(false);
            if (Active == this)
            {
                Active = null;
            }
        }
    }
}
