// Stands in for the game's own classes that the plug-in reads and changes: the music manager,
// the environment manager with each biome's music, the biomes and the local player. A host hands
// in what the game's scene would set up.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MusicMan
{
    public static MusicMan instance;

    public List<NamedMusic> m_music;
    private readonly Dictionary<int, NamedMusic> m_musicHashes = new Dictionary<int, NamedMusic>();
    private readonly AudioSource m_musicSource;

    /// <summary>
    /// A host builds this with the source and music handed in; in the game MusicMan is a Unity
    /// component that the scene creates.
    /// </summary>
    public MusicMan(AudioSource musicSource, params NamedMusic[] music)
    {
        instance = this;
        m_musicSource = musicSource;
        m_music = new List<NamedMusic>(music);
        foreach (NamedMusic namedMusic in m_music)
        {
            m_musicHashes[namedMusic.m_name.GetStableHashCode()] = namedMusic;
        }
    }

    public class NamedMusic
    {
        public string m_name;
        public AudioClip[] m_clips;
        public float m_volume = 1f;
        public float m_fadeInTime;
        public bool m_alwaysFadeout;
        public bool m_loop;
        public bool m_resume;
        public bool m_enabled = true;
        public bool m_ambientMusic;
    }

    // Not inlined, so that callers run the patched body.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetSailingMusic()
    {
        return "sailing";
    }

    public void StartMusic(string name)
    {
        if (m_musicHashes.TryGetValue(name.GetStableHashCode(), out NamedMusic music) && music.m_enabled)
        {
            m_musicSource.clip = music.m_clips[UnityEngine.Random.Range(0, music.m_clips.Length)];
            m_musicSource.loop = music.m_loop;
        }
    }
}

public class EnvMan
{
    public static EnvMan instance;

    public List<BiomeEnvSetup> m_biomes;

    public EnvMan(params BiomeEnvSetup[] biomes)
    {
        instance = this;
        m_biomes = new List<BiomeEnvSetup>(biomes);
    }
}

public class BiomeEnvSetup
{
    public Heightmap.Biome m_biome;
    public string m_musicMorning;
    public string m_musicDay;
    public string m_musicEvening;
    public string m_musicNight;
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 128,
        Mistlands = 256,
        All = 511
    }
}

public class Player
{
    public static Player m_localPlayer;

    public Heightmap.Biome m_currentBiome;

    public Heightmap.Biome GetCurrentBiome()
    {
        return m_currentBiome;
    }
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        int hash = 17;
        foreach (char c in text)
        {
            hash = unchecked(hash * 31 + c);
        }

        return hash;
    }
}
