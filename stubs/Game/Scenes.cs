// Stand-in for the game's scenes and prefabs: builds "Main Menu" and any "Level X-Y" in code (Engine.SceneBuilder),
// and the prefab assets the weapons, enemies and reference manager point at.
using System.Collections.Generic;
using UnityEngine;

// Prefab assets, built once (Engine.BuildingPrefabs) and kept across scene loads.
internal static class Prefabs
{
    private static bool _built;

    internal static GameObject RevolverBeam, RevolverBeamSuper, RailBeam, Coin, Grenade, Rocket, Pellet, Nail, Projectile,
        Explosion, ParryableFlash, MuzzleFlash, Harpoon, Guttertank, BonusBreakEffect, PumpChargeSound, DashJumpSound, V2Prepare;
    internal static AudioSource HeavyHit, NormalHit;
    internal static AudioClip[] GunShots;
    internal static AudioClip ChargingSound, ChargedSound, SuperGunSound, ShootSound, Pump1, Pump2, SawSound, ChainsawBroken,
        SnapSound, PunchSwing;

    internal static void Ensure()
    {
        if (_built) return;
        _built = true;
        GunShots = new[] { Shapes.Clip("Revolver Shot 1"), Shapes.Clip("Revolver Shot 2"), Shapes.Clip("Revolver Shot 3") };
        ChargingSound = Shapes.Clip("Revolver Charging", 1f);
        ChargedSound = Shapes.Clip("Revolver Charged");
        SuperGunSound = Shapes.Clip("Revolver Super Shot");
        ShootSound = Shapes.Clip("Shotgun Shot");
        Pump1 = Shapes.Clip("Shotgun Pump 1");
        Pump2 = Shapes.Clip("Shotgun Pump 2");
        SawSound = Shapes.Clip("Chainsaw Loop", 1f);
        ChainsawBroken = Shapes.Clip("Chainsaw Broken");
        SnapSound = Shapes.Clip("Nailgun Snap");
        PunchSwing = Shapes.Clip("Punch Swing");

        Engine.BuildingPrefabs = true;
        try
        {
            RevolverBeam = Beam("RevolverBeam", 1f);
            RevolverBeamSuper = Beam("RevolverBeamSuper", 2.5f);
            RailBeam = Beam("RailcannonBeam", 8f);

            Coin = Root("Coin", 5f);
            Rigidbody coinRb = Coin.AddComponent<Rigidbody>();
            Coin.AddComponent<SphereCollider>().radius = 0.15f;
            Coin.AddComponent<Coin>().rb = coinRb;
            Shapes.Block("Coin Model", Coin.transform, Vector3.zero, new Vector3(0.3f, 0.05f, 0.3f), Layers.Projectiles);

            Grenade = Root("Grenade", 5f);
            Grenade.AddComponent<Rigidbody>();
            Grenade.AddComponent<SphereCollider>().radius = 0.2f;
            Shapes.Block("Grenade Core", Grenade.transform, Vector3.zero, Vector3.one * 0.3f, Layers.Projectiles).AddComponent<Grenade>();

            Rocket = Root("Rocket", 5f);
            Grenade rocket = Rocket.AddComponent<Grenade>();
            rocket.rocket = true;
            rocket.enemy = true;
            Shapes.Block("Rocket Model", Rocket.transform, Vector3.zero, new Vector3(0.2f, 0.2f, 0.8f), Layers.Projectiles);

            Pellet = Shot("Pellet", 1.5f, 150f, 1f, true);
            Nail = Shot("Nail", 2f, 100f, 0.2f, true);
            Projectile = Shot("Projectile", 5f, 60f, 10f, false);

            Explosion = Root("Explosion", 0.5f);
            Shapes.Make("Explosion Sphere", Explosion.transform, Vector3.zero, Layers.Projectiles).AddComponent<Explosion>();

            ParryableFlash = Root("ParryableFlash", 0.5f);
            MuzzleFlash = Root("MuzzleFlash", 0.1f);
            BonusBreakEffect = Shapes.SoundObject("BonusBreakEffect");
            PumpChargeSound = Shapes.SoundObject("PumpChargeSound");
            DashJumpSound = Shapes.SoundObject("V2 DashJump");
            V2Prepare = Shapes.SoundObject("V2 Prepare");
            HeavyHit = Shapes.SoundObject("HeavyHit").GetComponent<AudioSource>();
            NormalHit = Shapes.SoundObject("NormalHit").GetComponent<AudioSource>();

            Harpoon = Root("Harpoon", 5f);
            Harpoon.AddComponent<Harpoon>();
            Shapes.Block("Screwdriver", Harpoon.transform, Vector3.zero, new Vector3(0.1f, 0.1f, 0.6f), Layers.Projectiles);

            Guttertank = new GameObject("Guttertank");
            Guttertank gt = Guttertank.AddComponent<Guttertank>();
            gt.rocket = rocket;
            gt.rocketPrepSound = Shapes.SoundObject("Guttertank Rocket Prep");
            gt.punchPrepSound = Shapes.SoundObject("Guttertank Punch Prep");
        }
        finally { Engine.BuildingPrefabs = false; }
    }

    private static GameObject Root(string name, float life)
    {
        var go = new GameObject(name) { layer = Layers.Projectiles };
        go.AddComponent<RemoveOnTime>().time = life;
        return go;
    }

    private static GameObject Beam(string name, float damage)
    {
        GameObject go = Root(name, 1f);
        go.AddComponent<RevolverBeam>().damage = damage;
        return go;
    }

    private static GameObject Shot(string name, float life, float speed, float damage, bool friendly)
    {
        GameObject go = Root(name, life);
        Projectile p = go.AddComponent<Projectile>();
        p.speed = speed;
        p.damage = damage;
        p.friendly = friendly;
        Shapes.Block(name + " Model", go.transform, Vector3.zero, Vector3.one * 0.1f, Layers.Projectiles);
        return go;
    }
}

public static class Scenes
{
    // Where the next level puts the player (set by OptionsManager.ChangeLevelWithPosition).
    internal static Vector3? PendingSpawn;

    // What the last built scene holds, for the host.
    internal static readonly List<EnemyIdentifier> Enemies = new List<EnemyIdentifier>();
    internal static SaveSlotMenu Menu;
    internal static Punch Feedbacker, Knuckleblaster;
    internal static Glass Glass;
    internal static Breakable Breakable;
    internal static Bonus Bonus;
    internal static ItemIdentifier Item;
    internal static V2 V2;

    /// <summary>
    /// Clears what the last build recorded and the spawned list, then builds the named scene in
    /// code. In the game, each scene is an asset that Unity loads. Only "Main Menu" and names
    /// starting with "Level " add anything here; any other name, or null, leaves the scene with no
    /// objects from this builder.
    /// </summary>
    public static void Build(string name)
    {
        Enemies.Clear();
        Menu = null;
        Feedbacker = Knuckleblaster = null;
        Glass = null;
        Breakable = null;
        Bonus = null;
        Item = null;
        V2 = null;
        GameHost.Spawned.Clear();
        Prefabs.Ensure();
        if (name == "Main Menu") BuildMenu();
        else if (name != null && name.StartsWith("Level ")) BuildLevel(name);
    }

    private static void BuildMenu()
    {
        var canvas = new GameObject("Canvas") { layer = 5 };
        GameObject menuGo = Shapes.Make("Save Slots", canvas.transform, Vector3.zero, 5);
        menuGo.SetActive(false);
        Menu = menuGo.AddComponent<SaveSlotMenu>();
        GameObject list = Shapes.Make("Slot List", menuGo.transform, Vector3.zero, 5);
        GameObject tmpl = Shapes.Make("Slot Row Template", list.transform, Vector3.zero, 5);
        tmpl.SetActive(false);
        SlotRow row = tmpl.AddComponent<SlotRow>();
        row.Setup(Shapes.Make("Slot Number", tmpl.transform, Vector3.zero, 5).AddComponent<SlotLabel>(),
            Shapes.Make("Slot State", tmpl.transform, Vector3.zero, 5).AddComponent<SlotLabel>(),
            Shapes.Make("Select Button", tmpl.transform, Vector3.zero, 5).AddComponent<SlotButton>(),
            Shapes.Make("Delete Button", tmpl.transform, Vector3.zero, 5).AddComponent<SlotButton>());
        GameObject consent = Shapes.Make("Wipe Consent", menuGo.transform, Vector3.zero, 5);
        consent.SetActive(false);
        SlotLabel content = Shapes.Make("Wipe Consent Content", consent.transform, Vector3.zero, 5).AddComponent<SlotLabel>();
        Menu.Setup(row, content, consent);
    }

    /// <summary>
    /// Every "Level " name gets the same layout: floor, player with camera, all weapons, both arms,
    /// three enemies ahead, and the same glass, crate, bonus and skull. Only Level 8-4 adds the
    /// platform and only Level 1-4 adds V2. In the game, each level is its own authored scene.
    /// Building a level also writes its name into the current slot's progress file.
    /// </summary>
    private static void BuildLevel(string name)
    {
        GameProgressSaver.SaveLevel(name);

        // Environment: a floor whose top is y = 0 (reaching the 8-4 item spot), and 8-4's platform.
        var env = new GameObject("Environment") { layer = Layers.Environment };
        Shapes.Block("Floor", env.transform, new Vector3(0f, -0.5f, 150f), new Vector3(100f, 1f, 400f), Layers.Environment)
            .AddComponent<BoxCollider>();
        if (name == "Level 8-4")
            Shapes.Block("Item Platform", env.transform, new Vector3(-18.12f, 1.25f, 303.42f), new Vector3(4f, 2.5f, 4f), Layers.Environment)
                .AddComponent<BoxCollider>();

        // Player, camera, weapons and arms.
        Vector3 spawn = PendingSpawn ?? new Vector3(0f, 1f, 0f);
        PendingSpawn = null;
        GameObject player = Shapes.Make("Player", null, spawn, Layers.Player);
        Rigidbody rb = player.AddComponent<Rigidbody>();
        CapsuleCollider cap = player.AddComponent<CapsuleCollider>();
        cap.radius = 0.5f;
        cap.height = 2f;
        GroundCheck pgc = Shapes.Make("GroundCheck", player.transform, new Vector3(0f, -1f, 0f), Layers.Player).AddComponent<GroundCheck>();
        NewMovement nm = player.AddComponent<NewMovement>();
        nm.rb = rb;
        nm.gc = pgc;

        GameObject camGo = Shapes.Make("Main Camera", player.transform, new Vector3(0f, 0.5f, 0f), Layers.Player);
        camGo.AddComponent<Camera>().cullingMask = ~(1 << Layers.Weapons);
        camGo.AddComponent<CameraController>();
        Camera hud = Shapes.Make("HUD Camera", camGo.transform, Vector3.zero, Layers.Player).AddComponent<Camera>();
        hud.cullingMask = 1 << Layers.Weapons;
        hud.depth = 1f;

        GunControl gc = Shapes.Make("Guns", camGo.transform, Vector3.zero, Layers.Weapons).AddComponent<GunControl>();
        string[] revNames = { "Piercer", "Marksman", "Sharpshooter" };
        string[] sgNames = { "Core Eject", "Pump Charge", "Sawed-On" };
        string[] ngNames = { "Overheat", "Attractor", "JumpStart" };
        string[] rcNames = { "Electric", "Screwdriver", "Malicious" };
        for (int alt = 0; alt < 2; alt++)
            for (int v = 0; v < 3; v++)
            {
                Revolver r = Weapon(gc, "Revolver " + revNames[v] + (alt == 1 ? " Alt" : "")).AddComponent<Revolver>();
                r.gunVariation = v;
                r.altVersion = alt == 1;
                r.gc = gc;
                r.revolverBeam = Prefabs.RevolverBeam;
                r.revolverBeamSuper = Prefabs.RevolverBeamSuper;
                r.gunShots = Prefabs.GunShots;
                r.chargingSound = Prefabs.ChargingSound;
                r.chargedSound = Prefabs.ChargedSound;
                r.superGunSound = Prefabs.SuperGunSound;
                r.coin = Prefabs.Coin;
            }
        for (int v = 0; v < 3; v++)
        {
            Shotgun s = Weapon(gc, "Shotgun " + sgNames[v]).AddComponent<Shotgun>();
            s.variation = v;
            s.grenade = Prefabs.Grenade;
            s.bullet = Prefabs.Pellet;
            s.explosion = Prefabs.Explosion;
            s.shootSound = Prefabs.ShootSound;
            s.pump1sound = Prefabs.Pump1;
            s.pump2sound = Prefabs.Pump2;
            s.Setup(Prefabs.PumpChargeSound, Prefabs.SawSound, Prefabs.ChainsawBroken);
        }
        for (int alt = 0; alt < 2; alt++)
            for (int v = 0; v < 3; v++)
            {
                Nailgun n = Weapon(gc, "Nailgun " + ngNames[v] + (alt == 1 ? " Alt" : "")).AddComponent<Nailgun>();
                n.variation = v;
                n.altVersion = alt == 1;
                n.snapSound = Prefabs.SnapSound;
                n.Setup(Prefabs.Nail);
            }
        for (int v = 0; v < 3; v++)
        {
            Railcannon c = Weapon(gc, "Railcannon " + rcNames[v]).AddComponent<Railcannon>();
            c.variation = v;
            c.Setup(Prefabs.RailBeam, Prefabs.Harpoon);
        }
        Feedbacker = Arm(camGo.transform, "Arm Feedbacker", FistType.Standard);
        Knuckleblaster = Arm(camGo.transform, "Arm Knuckleblaster", FistType.VF1);

        // Game controllers.
        var ctrl = new GameObject("GameController");
        ctrl.AddComponent<InputManager>();
        ctrl.AddComponent<WeaponCharges>();
        ctrl.AddComponent<TimeController>();
        ctrl.AddComponent<PlayerTracker>();
        DefaultReferenceManager drm = ctrl.AddComponent<DefaultReferenceManager>();
        drm.guttertank = Prefabs.Guttertank;
        drm.explosion = Prefabs.Explosion;
        drm.projectile = Prefabs.Projectile;
        drm.parryableFlash = Prefabs.ParryableFlash;

        // Enemies ahead along +Z; the middle one has a limb collider (EnemyIdentifierIdentifier) facing the player.
        var target = new EnemyTarget { targetTransform = player.transform };
        Enemies.Add(MakeEnemy("Filth", new Vector3(-2.5f, 1f, 7f), EnemyType.Filth, target, false));
        Enemies.Add(MakeEnemy("Stray", new Vector3(0f, 1f, 8f), EnemyType.Stray, target, true));
        Enemies.Add(MakeEnemy("Schism", new Vector3(2.5f, 1f, 9f), EnemyType.Schism, target, false));

        // Level objects: glass in the aim line, a breakable, a bonus and an item in punch reach.
        GameObject glass = Shapes.Block("Glass Pane", null, new Vector3(0f, 1.5f, 4f), new Vector3(2f, 2f, 0.05f), Layers.Default);
        glass.AddComponent<BoxCollider>();
        Glass = glass.AddComponent<Glass>();
        GameObject crate = Shapes.Block("Breakable Crate", null, new Vector3(1.5f, 0.5f, 2.5f), Vector3.one, Layers.Default);
        crate.AddComponent<BoxCollider>();
        Breakable = crate.AddComponent<Breakable>();
        GameObject bonus = Shapes.Block("Secret Bonus", null, new Vector3(-3f, 1f, 5f), Vector3.one * 0.5f, Layers.Default);
        bonus.AddComponent<SphereCollider>().isTrigger = true;
        Bonus = bonus.AddComponent<Bonus>();
        Bonus.Setup(Prefabs.BonusBreakEffect);
        GameObject item = Shapes.Make("Skull", null, new Vector3(0.6f, 0.25f, 2f), Layers.Items);
        BoxCollider itemCol = item.AddComponent<BoxCollider>();
        itemCol.size = Vector3.one * 0.4f;
        itemCol.isTrigger = true;
        Shapes.Block("Skull Model", item.transform, Vector3.zero, Vector3.one * 0.3f, Layers.Items);
        Item = item.AddComponent<ItemIdentifier>();
        Item.itemType = ItemType.Skull;

        // V2 exists only when the name is exactly "Level 1-4"; in every other level GameHost.V2
        // stays null.
        if (name == "Level 1-4") V2 = MakeV2(target);

        // Last: the current weapon and arm come on (their OnEnable may reach the whole scene).
        gc.SwitchWeapon("revolver", 0);
        Feedbacker.gameObject.SetActive(true);
    }

    private static GameObject Weapon(GunControl gc, string name)
    {
        GameObject go = Shapes.Make(name, gc.transform, new Vector3(0.3f, -0.3f, 0.6f), Layers.Weapons);
        go.SetActive(false);
        go.AddComponent<AudioSource>();
        Shapes.Skinned(name + " Model", go.transform, Vector3.zero, new Vector3(0.1f, 0.15f, 0.4f), Layers.Weapons);
        gc.allWeapons.Add(go);
        return go;
    }

    private static Punch Arm(Transform cam, string name, FistType type)
    {
        GameObject go = Shapes.Make(name, cam, new Vector3(-0.3f, -0.3f, 0.5f), Layers.Weapons);
        go.SetActive(false);
        go.AddComponent<AudioSource>().clip = Prefabs.PunchSwing;
        Shapes.Skinned(name + " Model", go.transform, Vector3.zero, new Vector3(0.1f, 0.1f, 0.5f), Layers.Weapons);
        Punch p = go.AddComponent<Punch>();
        p.type = type;
        p.heavyHit = Prefabs.HeavyHit;
        p.normalHit = Prefabs.NormalHit;
        return p;
    }

    private static EnemyIdentifier MakeEnemy(string name, Vector3 pos, EnemyType type, EnemyTarget target, bool limb)
    {
        GameObject go = Shapes.Make("Enemy " + name, null, pos, Layers.Enemies);
        go.AddComponent<Rigidbody>();
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        col.radius = 0.5f;
        col.height = 2f;
        Shapes.Block(name + " Body", go.transform, Vector3.zero, new Vector3(0.8f, 2f, 0.8f), Layers.Enemies);
        Enemy en = go.AddComponent<Enemy>();
        en.health = 10f;
        en.gc = Shapes.Make("GroundCheck", go.transform, new Vector3(0f, -1f, 0f), Layers.Enemies).AddComponent<GroundCheck>();
        EnemyIdentifier eid = go.AddComponent<EnemyIdentifier>();
        eid.enemyType = type;
        eid.target = target;
        if (limb)
        {
            GameObject chest = Shapes.Make(name + " Chest", go.transform, new Vector3(0f, 0.5f, -0.4f), Layers.EnemyLimbs);
            BoxCollider bc = chest.AddComponent<BoxCollider>();
            bc.size = new Vector3(0.8f, 0.6f, 0.3f);
            bc.isTrigger = true;
            chest.AddComponent<EnemyIdentifierIdentifier>().eid = eid;
        }
        return eid;
    }

    // V2 falls in from above, 20 m ahead.
    private static V2 MakeV2(EnemyTarget target)
    {
        GameObject go = Shapes.Make("V2", null, new Vector3(0f, 10f, 20f), Layers.BigEnemies);
        go.AddComponent<Rigidbody>();
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        col.radius = 0.6f;
        col.height = 3f;
        go.AddComponent<NavMeshAgent>();
        SkinnedMeshRenderer smr = Shapes.Skinned("V2 Body", go.transform, Vector3.zero, new Vector3(1f, 3f, 1f), Layers.BigEnemies);
        Enemy en = go.AddComponent<Enemy>();
        en.health = 40f;
        en.gc = Shapes.Make("GroundCheck", go.transform, new Vector3(0f, -1.5f, 0f), Layers.BigEnemies).AddComponent<GroundCheck>();
        EnemyIdentifier eid = go.AddComponent<EnemyIdentifier>();
        eid.enemyType = EnemyType.V2;
        eid.target = target;

        GameObject gun = Shapes.Make("V2 Revolver", go.transform, new Vector3(0.7f, 0.3f, 0.5f), Layers.BigEnemies);
        EnemyRevolver rev = gun.AddComponent<EnemyRevolver>();
        rev.bullet = Prefabs.Projectile;
        rev.muzzleFlash = Prefabs.MuzzleFlash;
        rev.primaryPrepare = Prefabs.V2Prepare;
        GameObject flash = Shapes.Make("V2 Gun Flash", gun.transform, new Vector3(0f, 0f, 0.4f), Layers.BigEnemies);
        flash.SetActive(false);
        GameObject pickup = Shapes.Make("Knuckleblaster Pickup", null, go.transform.position, Layers.Items);
        pickup.SetActive(false);
        Shapes.Block("Knuckleblaster Pickup Model", pickup.transform, Vector3.zero, new Vector3(0.4f, 0.4f, 0.6f), Layers.Items);

        V2 v2 = go.AddComponent<V2>();
        v2.smr = smr;
        v2.escapeTarget = Shapes.Make("V2 Escape Point", null, new Vector3(0f, 1.5f, 60f), Layers.Default).transform;
        v2.spawnOnDeath = pickup;
        v2.weapons = new[] { gun };
        v2.dashJumpSound = Prefabs.DashJumpSound;
        v2.gunFlash = flash;
        Enemies.Add(eid);
        return v2;
    }
}
