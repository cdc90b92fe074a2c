// The start: a short host that does what the game and its plug-in loader do, and no more. It
// builds the world (ground, the vanilla prefabs the mod reads, the game's services), loads the
// plug-in the way BepInEx does, raises Jotunn's OnVanillaPrefabsAvailable, and runs script
// commands a line at a time, each frame through the engine stand-in at 50 fps.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using MyValheimMod;
using UnityEngine;

public sealed class Host : IDisposable
{
    /// <summary>
    /// SpawnPlayer stores the starting charge under this key in Player.m_customData, as "pct:"
    /// followed by the round-trip ("R") text of the float.
    /// </summary>
    const string SaveKey = "mjolnir.storm-charge.v1";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly TextWriter output;
    readonly string pluginDirectory;
    /// <summary>
    /// game carries the singleton components set up in BuildWorld; manager carries the plug-in
    /// components added in Boot, and Dispose destroys it before the other roots.
    /// </summary>
    GameObject game, manager;
    public string ConfigPath { get; }
    public MjolnirPlugin Plugin { get; private set; }
    public Player Player { get; private set; }
    public ItemDrop.ItemData Weapon { get; private set; }
    /// <summary>
    /// Keyed by the spawn name. A second spawn with the same name replaces the entry but leaves the
    /// earlier object in the world, and SpawnRock always uses the key "Rock".
    /// </summary>
    public readonly Dictionary<string, GameObject> Spawned = new Dictionary<string, GameObject>();

    /// <param name="pluginDirectory">Where the loader finds the plug-in; by default beside its DLL.</param>
    public Host(TextWriter output, string configDirectory = null, string pluginDirectory = null)
    {
        this.output = output;
        this.pluginDirectory = pluginDirectory ?? Path.GetDirectoryName(typeof(MjolnirPlugin).Assembly.Location);
        // Clears the engine before the log hook is attached, so nothing from an earlier Host stays
        // in it.
        Engine.Reset();
        Engine.Log = line => output.WriteLine(line);
        // Without a directory, each Host gets a new temporary folder, so a .cfg written by an
        // earlier run is never read.
        Paths.ConfigPath = configDirectory ?? Path.Combine(Path.GetTempPath(), "mjolnir-host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        // SetConfig edits this path before boot. The plug-in reads it only if the name equals its
        // GUID plus ".cfg", which is the file BaseUnityPlugin opens under Paths.ConfigPath.
        ConfigPath = Path.Combine(Paths.ConfigPath, "com.seunome.mjolnir.cfg");
        // Runs in the constructor, so the vanilla prefabs exist before Boot raises
        // OnVanillaPrefabsAvailable.
        BuildWorld();
    }

    void BuildWorld()
    {
        Localization.instance = new Localization { language = "Portuguese_Brazilian" };
        ZRoutedRpc.instance = new ZRoutedRpc(1001L);
        game = new GameObject("_GameMain");
        ObjectDB.instance = game.AddComponent<ObjectDB>();
        ZNetScene.instance = game.AddComponent<ZNetScene>();
        MessageHud.instance = game.AddComponent<MessageHud>();
        GameCamera.instance = game.AddComponent<GameCamera>();
        Chat.instance = game.AddComponent<Chat>();

        var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        // A 1000 × 2 × 1000 box centred at y = -1 spans y from -2 to 0, so the ground's top
        // surface is the plane y = 0.
        ground.AddComponent<BoxCollider>().size = new Vector3(1000f, 2f, 1000f);
        ground.GetComponent<BoxCollider>().center = new Vector3(0f, -1f, 0f);
        ground.AddComponent<Heightmap>();

        // The vanilla prefabs sit under an inactive holder, as prefab assets never run in the world.
        var prefabs = new GameObject("_Prefabs"); prefabs.SetActive(false);
        var mace = Item(prefabs, "MaceIron", "$item_mace_iron", new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "swing_mace" },
            new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "mace_secondary" });
        // Item returns the prefab's own ItemData object, so fields set here change the registered
        // prefab.
        mace.m_shared.m_damages = new HitData.DamageTypes { m_blunt = 35f, m_lightning = 0f };
        mace.m_shared.m_movementModifier = -0.05f;
        var spear = Item(prefabs, "SpearFlint", "$item_spear_flint", new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "spear_poke" },
            new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "spear_throw", m_attackStamina = 20f });
        spear.m_shared.m_skillType = Skills.SkillType.Spears;
        var thunder = new GameObject("sfx_thunder"); thunder.transform.SetParent(prefabs.transform, false);
        // 44100 samples at 44100 Hz on one channel make a one-second clip.
        thunder.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create("thunder_01", 44100, 1, 44100, false) };
        thunder.AddComponent<AudioSource>().outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
        // The sound prefab goes into ZNetScene's list rather than ObjectDB's items, so
        // GetItemPrefab never returns it.
        ZNetScene.instance.m_prefabs.Add(thunder);
    }

    /// <summary>
    /// Builds root, then an "attach" child, then a mesh object under that. m_dropPrefab points back
    /// at the root, and the root is added to ObjectDB.m_items so GetItemPrefab can find it by its
    /// object name. Callers pass the inactive holder, so none of these components run.
    /// </summary>
    static ItemDrop.ItemData Item(GameObject holder, string name, string token, Attack primary, Attack secondary)
    {
        var root = new GameObject(name); root.transform.SetParent(holder.transform, false);
        var drop = root.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = root;
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_attack = primary;
        drop.m_itemData.m_shared.m_secondaryAttack = secondary;
        drop.m_itemData.m_shared.m_maxDurability = 200f;
        var attach = new GameObject("attach"); attach.transform.SetParent(root.transform, false);
        var mesh = new GameObject(name + "_mesh"); mesh.transform.SetParent(attach.transform, false);
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        mesh.AddComponent<MeshRenderer>();
        ObjectDB.instance.m_items.Add(root);
        return drop.m_itemData;
    }

    /// <summary>Loads the plug-in as BepInEx does: its table entry, then its object and component.</summary>
    public void Boot()
    {
        Assembly assembly = typeof(MjolnirPlugin).Assembly;
        manager = new GameObject("BepInEx_Manager");
        // Each non-abstract BaseUnityPlugin subclass in the mod's assembly is loaded. A subclass
        // without BepInPlugin gives a null meta and throws at meta.GUID.
        foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            // The table entry must exist before AddComponent, because BaseUnityPlugin's
            // constructor reads Info from Chainloader.PluginInfos. Location names the DLL inside
            // pluginDirectory, wherever the assembly was really loaded from.
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = Path.Combine(pluginDirectory, Path.GetFileName(assembly.Location)) };
            var plugin = manager.AddComponent(type);
            if (plugin is MjolnirPlugin mjolnir) Plugin = mjolnir;
        }
        // Raised only after every plug-in component has been added, so each one has subscribed by
        // then.
        PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    public void SpawnPlayer(Vector3 position, float? charge, int quality, float stamina)
    {
        var root = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        root.transform.position = position;
        root.AddComponent<Rigidbody>();
        // Centre 0.9 and height 1.8 span y from 0 to 1.8 above the root, so a player spawned at y
        // = 0 stands on the ground plane.
        var capsule = root.AddComponent<CapsuleCollider>(); capsule.center = new Vector3(0, 0.9f, 0); capsule.radius = 0.4f; capsule.height = 1.8f;
        var visual = Child(root.transform, "Visual", Vector3.zero);
        visual.gameObject.AddComponent<Animator>();
        Child(visual, "Eye", new Vector3(0, 1.6f, 0.1f));
        var bones = new List<Transform>();
        Transform Bone(Transform parent, string name, float x, float y) { var t = Child(parent, name, new Vector3(x, y, 0)); bones.Add(t); return t; }
        // The skeleton sits under "Visual", which has the Animator, so a search of the Animator's
        // children finds it. Hips is 1.0 above the root; the three spine segments of 0.15 put
        // Spine2 at 1.45, the neck at 1.6 and the head at 1.7.
        var hips = Bone(Child(visual, "Armature", Vector3.zero), "Hips", 0, 1f);
        var chest = Bone(Bone(Bone(hips, "Spine", 0, .15f), "Spine1", 0, .15f), "Spine2", 0, .15f);
        Bone(Bone(chest, "Neck", 0, .15f), "Head", 0, .1f);
        // s mirrors the x offsets: -1 for the left side and +1 for the right.
        foreach (var (side, s) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            // Names such as LeftArm and RightLeg end with the suffixes the torso rig matches by
            // name. LeftShoulder, LeftForeArm and LeftUpLeg match none of them.
            var hand = Bone(Bone(Bone(Bone(chest, side + "Shoulder", .1f * s, .1f), side + "Arm", .1f * s, 0), side + "ForeArm", .28f * s, 0), side + "Hand", .25f * s, 0);
            // Only the right hand gets an attach point, 0.08 beyond the hand along x.
            if (s > 0) Child(hand, "RightHand_Attach", new Vector3(.08f, 0, 0));
            Bone(Bone(Bone(hips, side + "UpLeg", .1f * s, -.05f), side + "Leg", 0, -.45f), side + "Foot", 0, -.42f);
        }
        var body = Child(visual, "body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        // bones is filled in creation order by Bone, so bones[i] and bindposes[i] refer to the
        // same bone.
        body.bones = bones.ToArray();
        // Each bind pose is taken from the pose at spawn time, so the skeleton as built is the
        // rest pose.
        body.sharedMesh = new Mesh { name = "body", bindposes = bones.Select(b => b.worldToLocalMatrix * body.transform.localToWorldMatrix).ToArray() };
        Child(chest, "Cape", Vector3.zero).gameObject.AddComponent<MagicaCloth2.MagicaCloth>();
        root.AddComponent<ZSyncAnimation>();
        Player = root.AddComponent<Player>();
        visual.gameObject.AddComponent<CharacterAnimEvent>();
        Player.m_name = "Viking";
        Player.m_stamina = stamina;
        Player.m_skillLevels[Skills.SkillType.Clubs] = 50f;
        // With no charge option, no key is written and the player starts with no saved charge.
        if (charge.HasValue) Player.m_customData[SaveKey] = "pct:" + charge.Value.ToString("R", Inv);
        Player.m_localPlayer = Player;
        GameObject prefab = ObjectDB.instance.GetItemPrefab("ThorMjolnir1H");
        // The weapon prefab exists only if Boot registered it. Without it the player spawns
        // unarmed and Weapon stays null.
        if (!prefab) { output.WriteLine("[Host] ThorMjolnir1H is not registered: the player holds nothing"); return; }
        var template = prefab.GetComponent<ItemDrop>().m_itemData;
        Weapon = new ItemDrop.ItemData { m_shared = template.m_shared, m_quality = quality, m_dropPrefab = prefab };
        // Durability starts at the maximum for the given quality.
        Weapon.m_durability = Weapon.GetMaxDurability();
        Player.m_hotbar.Add(Weapon);
        Player.EquipItem(Weapon);
    }

    static Transform Child(Transform parent, string name, Vector3 local)
    {
        // SetParent keeps local values, so local is an offset from the parent. For example, Spine
        // at 0.15 under Hips at 1.0 sits 1.15 above the root.
        var t = new GameObject(name).transform; t.SetParent(parent, false); t.localPosition = local; return t;
    }

    public Character SpawnCharacter(string kind, string name, Vector3 position, float hp)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
        go.transform.position = position;
        go.AddComponent<Rigidbody>();
        var capsule = go.AddComponent<CapsuleCollider>(); capsule.center = new Vector3(0, 0.9f, 0); capsule.radius = 0.45f; capsule.height = 1.8f;
        var c = go.AddComponent<Character>();
        // hp is written both to the m_health field and through SetHealth.
        c.m_name = name; c.m_health = hp; c.SetHealth(hp);
        // "tame" sets the tamed flag and "friend" joins the Players faction. Every other kind,
        // "enemy" included, is in ForestMonsters, and only "enemy" gets a MonsterAI.
        c.m_tamed = kind == "tame";
        c.m_faction = kind == "friend" ? Character.Faction.Players : Character.Faction.ForestMonsters;
        if (kind == "enemy") go.AddComponent<MonsterAI>();
        Spawned[name] = go;
        return c;
    }

    public Destructible SpawnPiece(string name, Vector3 position, float hp, bool byPlayer)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
        go.transform.position = position;
        // A 2 × 2 × 0.4 wall centred at y = 1 spans y from 0 to 2 above its position.
        var box = go.AddComponent<BoxCollider>(); box.center = new Vector3(0, 1f, 0); box.size = new Vector3(2f, 2f, 0.4f);
        // 1001 is the same id given to ZRoutedRpc in BuildWorld. Other pieces get 0.
        var piece = go.AddComponent<Piece>(); piece.m_name = name; piece.m_creator = byPlayer ? 1001L : 0L;
        var d = go.AddComponent<Destructible>(); d.m_health = hp;
        Spawned[name] = go;
        return d;
    }

    public Destructible SpawnRock(Vector3 position, float hp)
    {
        var go = new GameObject("Rock") { layer = LayerMask.NameToLayer("static_solid") };
        go.transform.position = position;
        // A radius-1 sphere centred at 0.8 reaches 0.2 below its position.
        var sphere = go.AddComponent<SphereCollider>(); sphere.center = new Vector3(0, 0.8f, 0); sphere.radius = 1f;
        var d = go.AddComponent<Destructible>(); d.m_health = hp;
        Spawned["Rock"] = go;
        return d;
    }

    /// <summary>Runs frames of 0.02 s for the given time.</summary>
    public void Wait(float seconds) { for (int i = 0, n = Math.Max(1, (int)Math.Round(seconds * 50)); i < n; i++) Engine.Frame(0.02f); }

    /// <summary>
    /// Case-insensitive, so "space" gives KeyCode.Space. An unknown name throws ArgumentException.
    /// </summary>
    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    /// <summary>
    /// Parses with the invariant culture, so "0.5" reads the same whatever the machine's locale.
    /// </summary>
    static float F(string s) => float.Parse(s, Inv);
    static Vector3 V(string[] a, int at) => new Vector3(F(a[at]), F(a[at + 1]), F(a[at + 2]));

    /// <summary>Runs one script line; false on quit. A GUI action runs its frame and one more, so
    /// that the screen shows its result.</summary>
    public bool Execute(string line)
    {
        line = line.Trim();
        // Blank lines and lines starting with # are neither echoed nor run.
        if (line.Length == 0 || line.StartsWith("#")) return true;
        output.WriteLine("> " + line);
        string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        // rest is the line after the command word. The GUI commands use it, so labels keep their
        // inner spaces.
        string rest = line.Substring(a[0].Length).Trim();
        // Only tokens containing '=' become options; a second '=' and what follows is dropped. For
        // "player 0 1 0 charge=50 quality=2", V reads a[1..3] and options holds charge "50" and
        // quality "2". A repeated key throws in ToDictionary.
        var options = a.Skip(1).Where(x => x.Contains('=')).ToDictionary(x => x.Split('=')[0], x => x.Split('=')[1]);
        switch (a[0])
        {
            // "config General.Speed 2.5" passes "General.Speed" and everything after it, spaces
            // included, as the value.
            case "config": SetConfig(a[1], rest.Substring(a[1].Length).Trim()); break;
            case "boot": Boot(); Wait(0.02f); break;
            case "player":
                SpawnPlayer(V(a, 1), options.TryGetValue("charge", out var c) ? F(c) : (float?)null,
                    options.TryGetValue("quality", out var q) ? int.Parse(q, Inv) : 1, options.TryGetValue("stamina", out var s) ? F(s) : 100f);
                Wait(0.02f); break;
            // "enemy Troll 5 0 0 300" spawns Troll at (5, 0, 0) with 300 health, read from a[1],
            // a[2..4] and a[5].
            case "enemy": case "tame": case "friend": SpawnCharacter(a[0], a[1], V(a, 2), F(a[5])); break;
            case "piece": SpawnPiece(a[1], V(a, 2), F(a[5]), a.Length > 6 && a[6] == "player"); break;
            case "rock": SpawnRock(V(a, 1), F(a[4])); break;
            case "look":
                // Needs a player spawned earlier. The look direction keeps its vertical part, but
                // the body turns only to the horizontal part, so looking straight down leaves the
                // body's rotation as it was.
                Player.m_lookDir = V(a, 1).normalized;
                Vector3 flat = Vector3.ProjectOnPlane(Player.m_lookDir, Vector3.up);
                if (flat.sqrMagnitude > 0.01f) Player.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
                break;
            // Each key change runs a frame so the plug-in sees it. A tap holds the key for one
            // frame and then releases it for one.
            case "press": Input.Press(Key(a[1])); Wait(0.02f); break;
            case "release": Input.Release(Key(a[1])); Wait(0.02f); break;
            case "tap": Input.Press(Key(a[1])); Wait(0.02f); Input.Release(Key(a[1])); Wait(0.02f); break;
            case "wait": Wait(F(a[1])); break;
            // 0.04 s is two frames: the action's frame and one to draw the result.
            case "click": GUI.Click(rest); Wait(0.04f); break;
            // The label is everything before the last space. A last word of "on" checks the box,
            // and any other word clears it.
            case "toggle": GUI.SetToggle(rest.Substring(0, rest.LastIndexOf(' ')), a[a.Length - 1] == "on"); Wait(0.04f); break;
            case "slide": GUI.Slide(rest.Substring(0, rest.LastIndexOf(' ')), F(a[a.Length - 1])); Wait(0.04f); break;
            // Shift counts only if LeftShift is held through "press" at that moment.
            case "key": GUI.Key(Key(a[1]), Input.GetKey(KeyCode.LeftShift)); Wait(0.04f); break;
            case "screen": foreach (string l in GUI.Screen) output.WriteLine("  " + l); break;
            case "status": Status(); break;
            // Program stops reading the script when this returns false.
            case "quit": return false;
            default: output.WriteLine("[Host] unknown command: " + a[0]); break;
        }
        return true;
    }

    /// <summary>Writes a value into the .cfg before boot, as a user editing the file would.</summary>
    void SetConfig(string sectionKey, string value)
    {
        int dot = sectionKey.IndexOf('.');
        // Splits at the first dot, so "A.b.c" gives section A and key "b.c". A name without a dot
        // makes Substring throw.
        string section = sectionKey.Substring(0, dot), key = sectionKey.Substring(dot + 1);
        var lines = File.Exists(ConfigPath) ? File.ReadAllLines(ConfigPath).ToList() : new List<string>();
        int header = lines.IndexOf("[" + section + "]");
        if (header < 0) { lines.Add("[" + section + "]"); header = lines.Count - 1; }
        // The section runs up to the next line starting with "[", or to the end of the file.
        int end = lines.FindIndex(header + 1, l => l.StartsWith("["));
        if (end < 0) end = lines.Count;
        // Searches only inside that section, comparing the trimmed text before '='. For example,
        // "config General.Speed 2" replaces "Speed = 1" under [General], or else inserts "Speed =
        // 2" just before the next section header.
        int at = lines.FindIndex(header + 1, end - header - 1, l => l.Split('=')[0].Trim() == key);
        if (at >= 0) lines[at] = key + " = " + value; else lines.Insert(end, key + " = " + value);
        // This takes effect only before boot. After boot the plug-in's ConfigFile has already read
        // the file, and its next save rewrites it from its own entries.
        File.WriteAllLines(ConfigPath, lines);
    }

    public void Status()
    {
        // Keeps at most two decimals: 2.5 prints "2.5" and 3 prints "3".
        string N(float v) => v.ToString("0.##", Inv);
        var db = ObjectDB.instance;
        var item = db.GetItemPrefab("ThorMjolnir1H");
        if (item)
        {
            var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            // The recipe is matched by the item's game object, not by its name.
            var recipe = db.m_recipes.FirstOrDefault(r => r.m_item && r.m_item.gameObject == item);
            output.WriteLine("item ThorMjolnir1H \"" + shared.m_name + "\": damage " + shared.m_damages + " (+" + shared.m_damagesPerLevel + " a level), durability " + N(shared.m_maxDurability) + " (+" + N(shared.m_durabilityPerLevel) + "), quality up to " + shared.m_maxQuality);
            if (recipe) output.WriteLine("recipe: " + recipe.m_craftingStation + " level " + recipe.m_minStationLevel + ": " + string.Join(", ", recipe.m_resources.Select(r => r.m_resItem + " " + r.m_amount + " (+" + r.m_amountPerLevel + ")")));
        }
        else output.WriteLine("item ThorMjolnir1H: not registered");
        output.WriteLine("status effects registered: " + string.Join(", ", db.m_StatusEffects.Select(e => e.name)));
        if (Player)
        {
            output.WriteLine("player: health " + N(Player.GetHealth()) + (Player.IsDead() ? " (dead)" : "") + ", stamina " + N(Player.m_stamina) + ", position " + Player.transform.position + ", velocity " + Player.GetComponent<Rigidbody>().linearVelocity + (Player.IsOnGround() ? ", on ground" : ", in the air"));
            var weapon = Player.GetCurrentWeapon();
            output.WriteLine("weapon: " + (weapon == null ? "none" : weapon.m_dropPrefab.name + " quality " + weapon.m_quality + ", durability " + N(weapon.m_durability) + "/" + N(weapon.GetMaxDurability())));
            foreach (var e in Player.GetSEMan().GetStatusEffects())
                output.WriteLine("effect " + e.name + " \"" + e.m_name + "\"" + (e is SE_Stats st ? ", movement " + (st.m_speedModifier * 100f).ToString("0.#", Inv) + "%" : "") + (e.m_hidden ? ", hidden" : "") + ": " + e.m_tooltip.Replace("\n", " / "));
        }
        if (Plugin && Plugin.Storm != null)
        {
            output.WriteLine("meter: " + Plugin.Storm.Meter.Percent.ToString("0.##", Inv) + "%");
            output.WriteLine("flight: " + (Plugin.Wings.Active ? "active" + (Plugin.Wings.EmergencyLanding ? ", emergency descent" : "") : "off"));
            output.WriteLine("thrown hammer: " + (Plugin.Flight ? "at " + Plugin.Flight.transform.position : "in hand"));
        }
        // Lists every character except the player, which is reported above.
        foreach (var c in Character.GetAllCharacters().Where(c => c != Player))
            output.WriteLine("character " + c.m_name + ": health " + N(c.GetHealth()) + (c.IsDead() ? " (dead)" : ""));
        foreach (var d in UnityEngine.Object.FindObjectsOfType<Destructible>())
            output.WriteLine("destructible " + d.name + ": health " + N(d.m_health));
    }

    public void Dispose()
    {
        // The plug-in object goes first, then every remaining root. Afterwards the static
        // singletons, the local player, the plug-in table and the engine are all cleared, so a
        // later Host starts from nothing.
        if (manager) UnityEngine.Object.DestroyImmediate(manager);
        foreach (var root in Engine.Roots()) UnityEngine.Object.DestroyImmediate(root);
        Player.m_localPlayer = null;
        ObjectDB.instance = null; ZNetScene.instance = null; MessageHud.instance = null; GameCamera.instance = null; Chat.instance = null;
        ZRoutedRpc.instance = null; Localization.instance = null;
        Chainloader.PluginInfos.Clear();
        Engine.Reset();
    }
}
