// Stand-in for the game's content: its weathers and the weathers of each biome, and the prefabs
// the plugin looks up by name (the lightning strike and its flash, a meteor hit, sounds, the
// ember and its fires, a ward, a workbench that makes a player base, a wall, a tree). Plain
// values chosen for the stand-in, not the game's.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class GameContent
{
    static GameObject Prefab(string name, params Type[] types) => GameObject.Prefab(name, types);
    static GameObject Child(GameObject parent, string name, params Type[] types) => parent.Child(name, types);

    static EnvSetup Env(string name, bool wet = false, float fog = 0.01f, float wind = 0.5f, params GameObject[] effects) =>
        new EnvSetup { m_name = name, m_isWet = wet, m_fogDensityDay = fog, m_fogDensityNight = fog, m_windMin = wind * 0.5f, m_windMax = wind, m_psystems = effects };

    /// <summary>The game's weathers and which of them each biome picks from, with weights.</summary>
    public static void Environments(EnvMan envMan)
    {
        GameObject rain = Prefab("Rain"), snow = Prefab("Snow"), ash = Prefab("AshRain");
        GameObject thunder = Prefab("Thunder", typeof(Thunder));
        thunder.GetComponent<Thunder>().m_thunderEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("sfx_thunder", typeof(ZSFX)) } };
        GameObject embers = Prefab("ash_embers");
        Child(embers, "ember_hits", typeof(Aoe));
        var list = new List<EnvSetup>
        {
            new EnvSetup { m_name = "Clear", m_default = true },
            Env("Twilight_Clear"), Env("Heath clear"), Env("Mistlands_clear", fog: 0.03f),
            Env("Misty", fog: 0.05f), Env("DeepForest Mist", fog: 0.04f), Env("Darklands_dark", fog: 0.06f),
            Env("Rain", true, 0.02f, 0.7f, rain), Env("LightRain", true, 0.015f, 0.5f, rain),
            Env("ThunderStorm", true, 0.03f, 1f, rain, thunder), Env("nofogts", true, 0.01f, 1f, rain, thunder),
            Env("SwampRain", true, 0.04f, 0.6f, rain), Env("Mistlands_rain", true, 0.04f, 0.6f, rain), Env("Mistlands_thunder", true, 0.04f, 1f, rain, thunder),
            Env("Snow", fog: 0.02f, effects: snow), Env("SnowStorm", fog: 0.05f, wind: 1f, effects: snow),
            Env("Twilight_Snow", fog: 0.02f, effects: snow), Env("Twilight_SnowStorm", fog: 0.06f, wind: 1f, effects: snow),
            Env("Ashlands_misty", fog: 0.04f), Env("Ashlands_ashrain", effects: ash), Env("Ashlands_CinderRain", effects: ash),
            Env("Ashlands_storm", fog: 0.04f, wind: 1f, effects: new[] { ash, embers }), Env("Ashlands_meteorshower", effects: new[] { ash, embers }),
            Env("Ashlands_SeaStorm", true, 0.04f, 1f, rain), Env("Ashrain", effects: ash),
            Env("Eikthyr", true, 0.02f, 1f, thunder), Env("GDKing"), Env("Bonemass", true), Env("Moder", fog: 0.05f, wind: 1f, effects: snow),
            Env("GoblinKing"), Env("Queen"), Env("Fader"), Env("Crypt"), Env("SunkenCrypt"), Env("Caves"),
        };
        foreach (EnvSetup env in list.Where(e => e.m_name.Contains("Snow") || e.m_name == "Moder")) { env.m_isCold = true; env.m_isColdAtNight = true; }
        envMan.m_environments.AddRange(list);
        void Biome(Heightmap.Biome biome, params (string Name, float Weight)[] entries) => envMan.m_biomes.Add(new BiomeEnvSetup
        {
            m_name = biome.ToString(), m_biome = biome,
            m_environments = entries.Select(e => new EnvEntry { m_environment = e.Name, m_weight = e.Weight, m_env = envMan.GetEnv(e.Name) }).ToList()
        });
        Biome(Heightmap.Biome.Meadows, ("Clear", 5), ("Misty", 1), ("Rain", 1), ("LightRain", 1), ("ThunderStorm", 1));
        Biome(Heightmap.Biome.BlackForest, ("DeepForest Mist", 2), ("Clear", 2), ("Rain", 1), ("Misty", 1), ("ThunderStorm", 1));
        Biome(Heightmap.Biome.Swamp, ("SwampRain", 1));
        Biome(Heightmap.Biome.Mountain, ("Snow", 2), ("SnowStorm", 1), ("Clear", 1));
        Biome(Heightmap.Biome.Plains, ("Heath clear", 5), ("Misty", 1), ("LightRain", 1), ("ThunderStorm", 1));
        Biome(Heightmap.Biome.Ocean, ("Clear", 2), ("Rain", 1), ("LightRain", 1), ("ThunderStorm", 1), ("Misty", 1));
        Biome(Heightmap.Biome.Mistlands, ("Mistlands_clear", 2), ("Mistlands_rain", 1), ("Mistlands_thunder", 1));
        Biome(Heightmap.Biome.AshLands, ("Ashlands_ashrain", 2), ("Ashlands_misty", 1), ("Ashlands_CinderRain", 1), ("Ashlands_storm", 1));
        Biome(Heightmap.Biome.DeepNorth, ("Twilight_Snow", 2), ("Twilight_SnowStorm", 1), ("Twilight_Clear", 1));
    }

    /// <summary>The prefabs of the scene.</summary>
    public static void Prefabs(ZNetScene scene)
    {
        GameObject strike = Prefab("lightningAOE", typeof(ZNetView), typeof(TimedDestruction));
        strike.GetComponent<TimedDestruction>().m_timeout = 2f;
        GameObject blast = Child(strike, "AOE", typeof(Aoe));
        blast.GetComponent<Aoe>().m_radius = 6f;
        blast.GetComponent<Aoe>().m_damage = new HitData.DamageTypes { m_lightning = 40f };
        blast.GetComponent<Aoe>().m_spawnOnHitTerrain = Prefab("fx_lightning_hiss");
        Child(strike, "bolt", typeof(Renderer), typeof(Light), typeof(AudioSource));
        Child(strike, "sfx_lightning_hit", typeof(ZSFX));

        GameObject grassFire = Prefab("fire_grass", typeof(CinderSpawner));
        GameObject houseFire = Prefab("fire_house", typeof(CinderSpawner));
        GameObject ember = Prefab("Cinder", typeof(Cinder));
        Cinder cinder = ember.GetComponent<Cinder>();
        cinder.m_firePrefab = grassFire; cinder.m_houseFirePrefab = houseFire; cinder.m_chanceToIgniteGrass = 0.5f;

        GameObject ward = Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea), typeof(BoxCollider));
        ward.GetComponent<PrivateArea>().m_radius = 32f;
        ward.layer = LayerMask.NameToLayer("piece");
        GameObject bench = Prefab("piece_workbench", typeof(ZNetView), typeof(Piece), typeof(BoxCollider));
        bench.layer = LayerMask.NameToLayer("piece");
        GameObject area = Child(bench, "PlayerBase", typeof(EffectArea), typeof(SphereCollider));
        area.GetComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        area.GetComponent<SphereCollider>().radius = 20f;
        area.layer = LayerMask.NameToLayer("effect");
        GameObject wall = Prefab("wood_wall", typeof(ZNetView), typeof(Piece), typeof(BoxCollider));
        wall.GetComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
        wall.GetComponent<BoxCollider>().center = new Vector3(0f, 1f, 0f);
        wall.layer = LayerMask.NameToLayer("piece");
        GameObject roof = Prefab("wood_roof", typeof(ZNetView), typeof(Piece), typeof(BoxCollider));
        roof.GetComponent<BoxCollider>().size = new Vector3(6f, 0.2f, 6f);
        roof.GetComponent<BoxCollider>().center = new Vector3(0f, 4f, 0f);
        roof.layer = LayerMask.NameToLayer("piece");
        GameObject tree = Prefab("Beech1", typeof(ZNetView), typeof(TreeBase), typeof(BoxCollider));
        tree.GetComponent<BoxCollider>().size = new Vector3(1f, 10f, 1f);
        tree.GetComponent<BoxCollider>().center = new Vector3(0f, 5f, 0f);
        tree.layer = LayerMask.NameToLayer("static_solid");

        scene.m_prefabs.AddRange(new[]
        {
            strike, Prefab("fx_Lightning", typeof(Light), typeof(ZSFX)), Prefab("fx_goblinking_meteor_hit", typeof(Renderer), typeof(ZSFX)),
            Prefab("sfx_thunder", typeof(ZSFX)), Prefab("sfx_Frost_Start", typeof(ZSFX)),
            ember, grassFire, houseFire, ward, bench, wall, roof, tree,
        });
    }
}
