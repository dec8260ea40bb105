// The example host: it does the mod loader's part (the config folder and the plug-in's component)
// and the game's (its music, biomes, player and frames), then starts each music named on the
// command line and prints the clips that play.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using SimpleMusicReplacer;
using UnityEngine;

// The loader gives a full path, as the plug-in turns its files into URIs.
Paths.ConfigPath = Path.Combine(Path.GetFullPath(args[0]), "BepInEx", "config");
GameObject loader = new GameObject();
loader.AddComponent<SimpleMusicReplacerPlugin>();

AudioSource musicSource = new AudioSource();
MusicMan musicMan = new MusicMan(musicSource, new[] { "menu", "morning", "evening", "sailing" }
    .Select(name => new MusicMan.NamedMusic { m_name = name, m_clips = new[] { new AudioClip { name = name + "_clip" } }, m_loop = true })
    .ToArray());
EnvMan envMan = new EnvMan(Enum.GetValues<Heightmap.Biome>()
    .Where(biome => biome != Heightmap.Biome.None && biome != Heightmap.Biome.All)
    .Select(biome => new BiomeEnvSetup { m_biome = biome, m_musicMorning = "morning", m_musicDay = "morning", m_musicEvening = "evening", m_musicNight = "evening" })
    .ToArray());
Player.m_localPlayer = new Player();
for (int frame = 0; frame < 3; frame++)
{
    loader.RunFrame();
}

foreach (string name in args.Skip(1))
{
    string music = name;
    if (name == "sailing")
    {
        music = musicMan.GetSailingMusic();
    }
    else if (Enum.TryParse(name, true, out Heightmap.Biome biome))
    {
        Player.m_localPlayer.m_currentBiome = biome;
        music = envMan.m_biomes.First(setup => setup.m_biome == biome).m_musicDay;
    }

    musicMan.StartMusic(music);
    loader.RunFrame();
    Console.WriteLine(name + " (in " + Player.m_localPlayer.GetCurrentBiome() + "): " + music + " plays " + musicSource.clip?.name);
    // When a clip ends, MusicMan starts the same music again.
    for (int end = 0; end < 2; end++)
    {
        musicMan.StartMusic(music);
        loader.RunFrame();
        Console.WriteLine("  the clip ends, then " + musicSource.clip?.name);
    }
}
