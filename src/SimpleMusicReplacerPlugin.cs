/*
 * Loads audio files from per-folder subdirectories into playlists keyed by lowercase folder name,
 * using coroutines that finish on later frames. Once every load has finished, Update puts those
 * playlists into the current MusicMan, either by replacing an existing named music or by adding a
 * prefixed entry for a biome, and then points the EnvMan biome setups at the added entries. Each
 * frame it watches the music AudioSource, and when a new clip starts it swaps the entry's single
 * clip for the next track. A Harmony postfix swaps sailing music for the ocean entry.
 * ApplyToMusicMan must run before ApplyToEnvMan, because EnvMan only uses playlists whose Music
 * was set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace SimpleMusicReplacer
{
    /// <summary>
    /// PluginGuid also names the Harmony instance created in Awake.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class SimpleMusicReplacerPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "telsanix.simplemusicreplacer";
        public const string PluginName = "SimpleMusicReplacer";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Marks the NamedMusic entries this plugin adds, so ApplyToEnvMan and WriteAvailableMusic
        /// can tell them apart from the game's own names.
        /// </summary>
        private const string CustomPrefix = "smr_";
        /// <summary>
        /// Compared against lowercased extensions; GetAudioType maps each one to a decoder.
        /// </summary>
        private static readonly string[] AudioExtensions = { ".ogg", ".wav", ".mp3" };

        /// <summary>
        /// Folder is the lowercase folder name, used both as the dictionary key and as the music or
        /// biome name; Music is set by ApplyToMusicMan; Index is the position of the next track to
        /// queue.
        /// </summary>
        private class Playlist
        {
            public string Folder;
            public MusicMan.NamedMusic Music;
            public List<AudioClip> Clips = new List<AudioClip>();
            public int Index;
        }

        /// <summary>
        /// Static so the static Harmony postfix can reach config and playlists; it is set before
        /// patching in Awake.
        /// </summary>
        private static SimpleMusicReplacerPlugin _instance;

        private ConfigEntry<float> _volume;
        private ConfigEntry<bool> _shuffle;
        private ConfigEntry<bool> _oceanReplacesSailing;

        private readonly Dictionary<string, Playlist> _playlists = new Dictionary<string, Playlist>();
        private string _musicDir;

        /// <summary>
        /// Counts LoadClip coroutines started but not yet finished; Update does nothing while this
        /// is above zero.
        /// </summary>
        private int _pendingLoads;

        // Instances we have already configured.
        private MusicMan _appliedMusicMan;
        private EnvMan _appliedEnvMan;
        /// <summary>
        /// Clip last seen on the music source; AdvancePlaylists acts only when this changes.
        /// </summary>
        private AudioClip _lastClip;

        private void Awake()
        {
            _instance = this;

            _volume = Config.Bind("General", "Volume", 0.7f,
                new ConfigDescription("Volume of custom biome music (also scaled by the in-game music volume).", new AcceptableValueRange<float>(0f, 1f)));
            _shuffle = Config.Bind("General", "Shuffle", false, "Shuffle playlists instead of playing them in alphabetical order.");
            _oceanReplacesSailing = Config.Bind("General", "OceanReplacesSailingMusic", true,
                "While on the Ocean biome, play the 'ocean' music instead of the vanilla sailing music.");

            _musicDir = Path.Combine(Paths.ConfigPath, PluginName);
            // Creates the ocean folder up front so there is a visible place to drop files.
            Directory.CreateDirectory(Path.Combine(_musicDir, "ocean"));

            LoadAllMusic();

            // PatchAll on this type applies only the attributed postfix declared in this class.
            new Harmony(PluginGuid).PatchAll(typeof(SimpleMusicReplacerPlugin));
        }

        private void LoadAllMusic()
        {
            // A folder name found in both directories feeds one playlist, since the key is the
            // lowercased name: "Ocean" in one and "ocean" in the other both fill "ocean".
            string[] searchDirs = {
                _musicDir,                                                // BepInEx/config/SimpleMusicReplacer
                Path.Combine(Path.GetDirectoryName(Info.Location), "music") // our own "music" folder
            };

            foreach (string dir in searchDirs)
            {
                if (!Directory.Exists(dir))
                {
                    continue;
                }

                foreach (string folder in Directory.GetDirectories(dir))
                {
                    // Files play in alphabetical order unless Shuffle is enabled.
                    string[] files = Directory.GetFiles(folder)
                        .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                        .ToArray();

                    // Folders with no matching files create no playlist, so an empty tree leaves
                    // the count at zero and triggers the warning below.
                    if (files.Length == 0)
                    {
                        continue;
                    }

                    string key = Path.GetFileName(folder).ToLowerInvariant();
                    if (!_playlists.TryGetValue(key, out Playlist playlist))
                    {
                        playlist = new Playlist { Folder = key };
                        _playlists[key] = playlist;
                    }

                    foreach (string file in files)
                    {
                        // Incremented before StartCoroutine, and the coroutine only decrements
                        // after its yield, so the count cannot drop below zero.
                        _pendingLoads++;
                        StartCoroutine(LoadClip(file, playlist));
                    }
                }
            }

            if (_playlists.Count == 0)
            {
                Logger.LogWarning(
                    "No music found. Put .ogg/.wav/.mp3 files in " + Path.Combine(_musicDir, "ocean"));
            }
        }

        private IEnumerator LoadClip(string path, Playlist playlist)
        {
            AudioType audioType = GetAudioType(path);
            // The local path becomes a file URI through Uri.AbsoluteUri because UnityWebRequest
            // takes a URL.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, audioType))
            {
                ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                    clip.name = Path.GetFileNameWithoutExtension(path);
                    // Clips finish in completion order, so the list is re-sorted after each add;
                    // b.ogg finishing before a.ogg still ends as [a, b].
                    playlist.Clips.Add(clip);
                    // Alphabetical order unless Shuffle is enabled (see LoadAllMusic).
                    playlist.Clips.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    Logger.LogWarning("Failed to load " + path + ": " + request.error);
                }
            }

            // Counted off whether it loaded or failed, so a failed load does not hold Update back.
            _pendingLoads--;
        }

        private void Update()
        {
            // Wait until every clip is loaded.
            if (_pendingLoads > 0 || _playlists.Count == 0)
            {
                return;
            }

            // Only replace once per instance.
            if (MusicMan.instance != null && MusicMan.instance != _appliedMusicMan)
            {
                _appliedMusicMan = MusicMan.instance;
                _appliedEnvMan = null;
                ApplyToMusicMan(_appliedMusicMan);
            }

            // Waits for a configured MusicMan so that each playlist's Music is set before biomes
            // refer to it.
            if (EnvMan.instance != null && EnvMan.instance != _appliedEnvMan && _appliedMusicMan != null)
            {
                _appliedEnvMan = EnvMan.instance;
                ApplyToEnvMan(_appliedEnvMan);
            }

            if (_appliedMusicMan != null)
            {
                AdvancePlaylists();
            }
        }

        private void ApplyToMusicMan(MusicMan musicMan)
        {
            WriteAvailableMusic(musicMan);

            // Private map from GetStableHashCode of a name to its entry; added entries are written
            // here as well as into m_music.
            Dictionary<int, MusicMan.NamedMusic> musicHashes =
                Traverse.Create(musicMan).Field("m_musicHashes").GetValue<Dictionary<int, MusicMan.NamedMusic>>();

            foreach (Playlist playlist in _playlists.Values)
            {
                if (playlist.Clips.Count == 0)
                {
                    continue;
                }

                string name = playlist.Folder;
                // A case-insensitive match on an existing name is changed in place and keeps its
                // name, so only its clips and flags change.
                MusicMan.NamedMusic music = musicMan.m_music.FirstOrDefault(m => string.Equals(m.m_name, name, StringComparison.OrdinalIgnoreCase));

                // With no match, the folder must be a biome; "ocean" then becomes a new entry
                // named "smr_ocean".
                if (music == null)
                {
                    // Only allow biome names (eg. Ocean, Meadows).
                    if (ParseBiome(name) == Heightmap.Biome.None)
                    {
                        Logger.LogWarning("'" + name + "' is not a biome or music name. See available_music.txt");
                        continue;
                    }

                    music = new MusicMan.NamedMusic
                    {
                        m_name = CustomPrefix + name,
                        m_volume = _volume.Value,
                        m_fadeInTime = 3f,
                        m_alwaysFadeout = true,
                        m_loop = true,
                        m_ambientMusic = true
                    };
                    musicMan.m_music.Add(music);
                    musicHashes[music.m_name.GetStableHashCode()] = music;
                }

                music.m_enabled = true;
                // m_clips always holds one clip; playlists with two or more tracks get that clip
                // swapped by AdvancePlaylists.
                music.m_resume = playlist.Clips.Count == 1;
                // First clip in name order, so playback starts alphabetically even when Shuffle is
                // on.
                music.m_clips = new[] { playlist.Clips[0] };
                playlist.Music = music;

                // Keep the hash map in sync.
                musicHashes[music.m_name.GetStableHashCode()] = music;

                Logger.LogInfo("Replaced music '" + name + "' with " + playlist.Clips.Count + " track(s)");
            }
        }

        private void ApplyToEnvMan(EnvMan envMan)
        {
            foreach (Playlist playlist in _playlists.Values)
            {
                Heightmap.Biome biome = ParseBiome(playlist.Folder);
                // Only entries this plugin added are assigned to biomes; a replaced game entry
                // keeps being used wherever the game already used it.
                if (biome == Heightmap.Biome.None || playlist.Music == null || !playlist.Music.m_name.StartsWith(CustomPrefix))
                {
                    continue;
                }

                // All four times of day point at the same entry, so the playlist plays in that
                // biome at any hour.
                foreach (BiomeEnvSetup setup in envMan.m_biomes.Where(b => b.m_biome == biome))
                {
                    setup.m_musicMorning = playlist.Music.m_name;
                    setup.m_musicDay = playlist.Music.m_name;
                    setup.m_musicEvening = playlist.Music.m_name;
                    setup.m_musicNight = playlist.Music.m_name;
                }
            }
        }

        private void AdvancePlaylists()
        {
            // Read from a private field through Traverse, once per frame.
            AudioSource musicSource = Traverse.Create(_appliedMusicMan).Field("m_musicSource").GetValue<AudioSource>();

            // When a new clip starts, play it once and queue the next track of its playlist.
            if (musicSource == null || musicSource.clip == _lastClip)
            {
                return;
            }

            _lastClip = musicSource.clip;

            foreach (Playlist playlist in _playlists.Values)
            {
                // Finds the playlist owning the clip now playing; single-track playlists are
                // skipped and keep looping.
                if (playlist.Music == null || playlist.Clips.Count < 2 || !playlist.Clips.Contains(musicSource.clip))
                {
                    continue;
                }

                musicSource.loop = false;
                // With 3 clips and the one at position 2 playing, (2 + 1) % 3 = 0, so the playlist
                // wraps and may reshuffle.
                playlist.Index = (playlist.Clips.IndexOf(musicSource.clip) + 1) % playlist.Clips.Count;

                if (playlist.Index == 0 && _shuffle.Value)
                {
                    // Reversing after the shuffle moves the playing clip from first to last place.
                    Shuffle(playlist.Clips);
                    // The clip now playing must not come first again: its next start would not be
                    // seen as a start, and the playlist would stay on it.
                    if (playlist.Clips[0] == musicSource.clip)
                    {
                        playlist.Clips.Reverse();
                    }
                }

                // The entry is given only the queued track, so the next start of this music plays
                // it.
                playlist.Music.m_clips = new[] { playlist.Clips[playlist.Index] };
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MusicMan), "GetSailingMusic")]
        private static void GetSailingMusicPostfix(ref string __result)
        {
            // Leaves the game's result unchanged unless the option is on and the local player is
            // in the Ocean biome.
            if (!_instance._oceanReplacesSailing.Value || Player.m_localPlayer == null ||
                Player.m_localPlayer.GetCurrentBiome() != Heightmap.Biome.Ocean)
            {
                return;
            }

            // The ocean entry replaces the result only when its playlist was applied.
            if (_instance._playlists.TryGetValue("ocean", out Playlist playlist) && playlist.Music != null)
            {
                __result = playlist.Music.m_name;
            }
        }

        // Lists the music names valheim.exe accepts, so you don't have to guess.
        private void WriteAvailableMusic(MusicMan musicMan)
        {
            List<string> lines = new List<string>();
            lines.Add("Make a folder in BepInEx/config/" + PluginName + "/ named after a biome or a music name");
            lines.Add("and put .ogg/.wav/.mp3 files in it. Several files = playlist.");
            lines.Add("");
            lines.Add("Biomes (custom music plays everywhere in that biome):");
            // Enum names other than None, All and Land, lowercased to match folder keys.
            lines.AddRange(Enum.GetNames(typeof(Heightmap.Biome)).Where(n => n != "None" && n != "All" && n != "Land").Select(n => "  " + n.ToLowerInvariant()));
            lines.Add("");
            lines.Add("Valheim music names (replaces that music):");
            // Leaves out this plugin's own entries, then removes duplicates and sorts.
            lines.AddRange(musicMan.m_music.Where(m => !m.m_name.StartsWith(CustomPrefix)).Select(m => "  " + m.m_name).Distinct().OrderBy(n => n));

            // Rewritten every time a MusicMan is configured.
            File.WriteAllLines(Path.Combine(_musicDir, "available_music.txt"), lines.ToArray());
        }

        /// <summary>
        /// Matches case-insensitively, so "meadows" gives Meadows; any name that matches nothing
        /// returns None.
        /// </summary>
        private static Heightmap.Biome ParseBiome(string name)
        {
            foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
            {
                // `Biome.All` is a bitmask combining every other biome, so it's not usable.
                if (biome != Heightmap.Biome.None && biome != Heightmap.Biome.All && string.Equals(biome.ToString(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return biome;
                }
            }

            return Heightmap.Biome.None;
        }

        private static void Shuffle(List<AudioClip> clips)
        {
            // Fisher–Yates shuffle; the integer Random.Range excludes its upper bound, so j falls
            // in [0, i].
            for (int i = clips.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                AudioClip tmp = clips[i];
                clips[i] = clips[j];
                clips[j] = tmp;
            }
        }

        private static AudioType GetAudioType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".wav":
                    return AudioType.WAV;
                case ".mp3":
                    return AudioType.MPEG;
                // Anything that is not .wav or .mp3 falls here, which covers .ogg.
                default:
                    return AudioType.OGGVORBIS;
            }
        }
    }
}
