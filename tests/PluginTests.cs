/*
 * Each test writes clip files into a fresh temporary config folder, and sometimes into a music
 * folder beside the test assembly, then builds the loader and game objects with Start. It then
 * checks the settings file, the available-music list, the log captured from Console, the game
 * objects the plug-in changed, or the clip names Play returns. The constructor points
 * Paths.ConfigPath at the new folder and redirects Console; Dispose undoes both and deletes the
 * folders.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using SimpleMusicReplacer;
using UnityEngine;
using Xunit;

// The plug-in, its patch and the game's statics are process-wide, so the tests stay in one class,
// which xunit runs one test at a time.
public class PluginTests : IDisposable
{
    private readonly string _musicDir;
    private readonly string _configFile;
    /// <summary>
    /// A second music folder; Dispose removes it because it lies outside the temporary folder and
    /// would otherwise carry over into the next test.
    /// </summary>
    private readonly string _besideAssembly = Path.Combine(AppContext.BaseDirectory, "music");
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    /// <summary>
    /// One source serves every world, so Play reads the clip set by whichever MusicMan started
    /// music last.
    /// </summary>
    private readonly AudioSource _source = new AudioSource();
    private GameObject _loader;
    private MusicMan _musicMan;

    public PluginTests()
    {
        // xunit builds a new instance for each test, so each test starts with no settings file and
        // no music.
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        _musicDir = Path.Combine(Paths.ConfigPath, SimpleMusicReplacerPlugin.PluginName);
        _configFile = Path.Combine(Paths.ConfigPath, SimpleMusicReplacerPlugin.PluginGuid + ".cfg");
        Console.SetOut(_log);
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.Delete(Paths.ConfigPath, true);
        if (Directory.Exists(_besideAssembly))
        {
            Directory.Delete(_besideAssembly, true);
        }
    }

    // The stand-in's request checks only a file's first bytes.
    private static void Write(string path, string head)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // File.WriteAllText writes UTF-8 with no byte order mark, so the ASCII head is exactly the
        // file's first bytes.
        File.WriteAllText(path, head);
    }

    private void AddMusic(string folder, params string[] clips)
    {
        foreach (string clip in clips)
        {
            // The file name without its extension is the clip name that Play is expected to
            // return.
            Write(Path.Combine(_musicDir, folder, clip + ".ogg"), "OggS");
        }
    }

    // As the example host: the game's objects exist before the clips finish loading.
    private void Start(params string[] gameMusic)
    {
        _loader = new GameObject();
        // A fresh loader each time, so a second Start in a test runs Awake again and rereads a
        // settings file that the test has just edited.
        _loader.AddComponent<SimpleMusicReplacerPlugin>();
        NewWorld(gameMusic);
        Player.m_localPlayer = new Player();
        for (int frame = 0; frame < 3; frame++)
        {
            _loader.RunFrame();
        }
    }

    private void NewWorld(params string[] gameMusic)
    {
        // Every game music starts disabled with one clip named like the music, so a replaced music
        // shows up as enabled and an untouched one plays its own name.
        _musicMan = new MusicMan(_source, gameMusic.Select(name => new MusicMan.NamedMusic { m_name = name, m_clips = new[] { new AudioClip { name = name } }, m_enabled = false }).ToArray());
        // Two Meadows setups check that a biome folder reaches every setup of that biome; index 2,
        // the Ocean, keeps day music "day" unless an ocean folder replaces it.
        new EnvMan(new BiomeEnvSetup { m_biome = Heightmap.Biome.Meadows }, new BiomeEnvSetup { m_biome = Heightmap.Biome.Meadows }, new BiomeEnvSetup { m_biome = Heightmap.Biome.Ocean, m_musicDay = "day" });
    }

    // MusicMan starts the music, as it does again when a clip ends, and a frame runs.
    private string Play(string music)
    {
        _musicMan.StartMusic(music);
        _loader.RunFrame();
        return _source.clip.name;
    }

    private MusicMan.NamedMusic Named(string name)
    {
        return _musicMan.m_music.Single(music => music.m_name == name);
    }

    [Fact]
    public void Settings_AreWrittenWithDefaults_AndAnEditedVolumeIsUsed()
    {
        AddMusic("ocean", "wave");
        Start();
        string[] lines = File.ReadAllLines(_configFile);
        Assert.Contains("Volume = 0.7", lines);
        Assert.Contains("Shuffle = False", lines);
        Assert.Contains("OceanReplacesSailingMusic = True", lines);

        // The second Start reads 0.25 back from the file instead of the 0.7 default.
        File.WriteAllLines(_configFile, lines.Select(line => line.Replace("Volume = 0.7", "Volume = 0.25")));
        Start();
        Assert.Equal(0.25f, Named("smr_ocean").m_volume);
    }

    [Fact]
    public void Music_IsFoundInBothFolders_InOrder_AndFailedOrOtherFilesAreLeftOut()
    {
        Start();
        Assert.Contains("No music found. Put .ogg/.wav/.mp3 files in " + Path.Combine(_musicDir, "ocean"), _log.ToString());

        Write(Path.Combine(_musicDir, "ocean", "B.OGG"), "OggS");
        Write(Path.Combine(_musicDir, "ocean", "c.Wav"), "RIFF0000WAVE");
        Write(Path.Combine(_musicDir, "ocean", "broken.mp3"), "OggS");
        Write(Path.Combine(_musicDir, "ocean", "notes.txt"), "OggS");
        Write(Path.Combine(_besideAssembly, "OCEAN", "a.mp3"), "ID3");
        Start();
        Assert.Contains("Failed to load " + Path.Combine(_musicDir, "ocean", "broken.mp3"), _log.ToString());
        Assert.Contains("Replaced music 'ocean' with 3 track(s)", _log.ToString());
        // Files from both folders are merged and ordered ignoring case, giving a, B, c where an
        // ordinal sort would give B, a, c; broken.mp3 fails because "OggS" is not an MP3 head,
        // c.Wav passes as a 12-byte RIFF...WAVE head, and notes.txt is left out.
        Assert.Equal(new[] { "a", "B", "c" }, new[] { Play("smr_ocean"), Play("smr_ocean"), Play("smr_ocean") });
    }

    [Fact]
    public void AvailableMusic_ListsTheSingleBiomes_ThenTheGamesMusicOnce()
    {
        AddMusic("ocean", "wave");
        Start("sailing", "menu", "smr_old", "menu");
        // Entries are the lines indented by two spaces; other lines are left out of the
        // comparison.
        string[] names = File.ReadAllLines(Path.Combine(_musicDir, "available_music.txt"))
            .Where(line => line.StartsWith("  ")).Select(line => line.Trim()).ToArray();
        // Biomes come in enum order, in lower case and without None and All; the game's music
        // follows sorted and once each, with the smr_ name left out.
        Assert.Equal(new[] { "meadows", "swamp", "mountain", "blackforest", "plains", "ashlands", "deepnorth", "ocean", "mistlands", "menu", "sailing" }, names);
    }

    [Fact]
    public void AFolderNamedAfterAMusic_ReplacesAndEnablesIt()
    {
        AddMusic("MENU", "theme");
        AddMusic("Sailing", "one", "two");
        Start("menu", "sailing");
        // Folders match music names whatever their case and replace that music, so no entry is
        // added.
        Assert.Equal(2, _musicMan.m_music.Count);
        Assert.True(Named("menu").m_enabled);
        Assert.True(Named("menu").m_resume);
        Assert.False(Named("sailing").m_resume);
        Assert.Equal("theme", Play("menu"));
    }

    [Fact]
    public void ABiomeFolder_AddsMusicForEverySetupOfThatBiome_AndAnyOtherFolderIsWarnedAbout()
    {
        AddMusic("Meadows", "field");
        AddMusic("nowhere", "lost");
        Start("day");
        // A biome folder adds a music named smr_ plus the biome in lower case, after the game's
        // own music.
        Assert.Equal(new[] { "day", "smr_meadows" }, _musicMan.m_music.Select(music => music.m_name));
        Assert.Equal(0.7f, Named("smr_meadows").m_volume);
        Assert.Equal("field", Play("smr_meadows"));
        foreach (BiomeEnvSetup setup in EnvMan.instance.m_biomes.Take(2))
        {
            Assert.All(new[] { setup.m_musicMorning, setup.m_musicDay, setup.m_musicEvening, setup.m_musicNight }, music => Assert.Equal("smr_meadows", music));
        }

        Assert.Equal("day", EnvMan.instance.m_biomes[2].m_musicDay);
        Assert.Contains("'nowhere' is not a biome or music name", _log.ToString());
    }

    [Fact]
    public void APlaylist_QueuesTheNextClipAtEachStart_AndShuffleReshufflesAtTheWrap()
    {
        AddMusic("ocean", "a", "b", "c");
        Start();
        Assert.Equal("a", Play("smr_ocean"));
        // No loop, so the clip's end makes MusicMan start the music again, which is when the next
        // clip is queued.
        Assert.False(_source.loop);
        Assert.Equal(new[] { "b", "c", "a" }, new[] { Play("smr_ocean"), Play("smr_ocean"), Play("smr_ocean") });

        // Only Shuffle is written, so every other setting takes its default.
        File.WriteAllText(_configFile, "[General]\nShuffle = true\n");
        Start();
        // A fixed seed whose reshuffle puts the clip now playing first, so the next pass must still
        // play every clip once rather than stay on that one.
        UnityEngine.Random.InitState(0);
        string[] played = Enumerable.Range(0, 6).Select(start => Play("smr_ocean")).ToArray();
        Assert.Equal(new[] { "a", "b", "c" }, played.Take(3));
        Assert.NotEqual(played.Take(3), played.Skip(3));
        Assert.Equal(new[] { "a", "b", "c" }, played.Skip(3).OrderBy(name => name));
    }

    [Fact]
    public void OnTheOcean_SailingPlaysTheOceanMusic_UnlessTurnedOff()
    {
        AddMusic("ocean", "wave");
        Start();
        Player.m_localPlayer.m_currentBiome = Heightmap.Biome.Ocean;
        // On the Ocean the patched GetSailingMusic returns the ocean music instead of the game's.
        Assert.Equal("smr_ocean", _musicMan.GetSailingMusic());
        Player.m_localPlayer.m_currentBiome = Heightmap.Biome.Meadows;
        Assert.Equal("sailing", _musicMan.GetSailingMusic());

        File.WriteAllText(_configFile, "[General]\nOceanReplacesSailingMusic = false\n");
        Start();
        Player.m_localPlayer.m_currentBiome = Heightmap.Biome.Ocean;
        Assert.Equal("sailing", _musicMan.GetSailingMusic());
    }

    [Fact]
    public void AMusicManPresentBeforeTheLoadsFinish_AndANewWorld_GetTheMusic()
    {
        AddMusic("ocean", "wave");
        Start();
        Assert.Equal("smr_ocean", EnvMan.instance.m_biomes[2].m_musicDay);

        NewWorld();
        // One frame is enough for the new MusicMan and EnvMan to receive the replaced music.
        _loader.RunFrame();
        Assert.Equal("smr_ocean", EnvMan.instance.m_biomes[2].m_musicDay);
        Assert.Equal("wave", Play("smr_ocean"));
    }
}
