/*
 * Plays a one-shot death sound through an AudioSource added to the plugin's GameObject, using a
 * synthesized two-tone clip unless a configured WAV or OGG file loads. The constructor binds the
 * settings, builds the default clip and starts a coroutine that swaps in the custom clip only
 * after it is resolved, fetched and decoded; any failure is logged and the default stays. Play
 * rereads the settings on each call, and Dispose destroys the source and the current clip.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace LastThreeHits
{
    internal sealed class DeathSound
    {
        private readonly Plugin plugin;
        private readonly AudioSource source;
        private readonly ConfigEntry<bool> enabled;
        private readonly ConfigEntry<float> volume;
        private readonly ConfigEntry<string> customFile;
        private AudioClip clip;

        internal DeathSound(Plugin owner)
        {
            plugin = owner;
            enabled = owner.Config.Bind("Sound", "Enabled", true,
                "Play the death sound once when your own player dies.");
            volume = owner.Config.Bind("Sound", "Volume", 0.65f,
                new ConfigDescription("Death sound volume.", new AcceptableValueRange<float>(0f, 1f)));
            customFile = owner.Config.Bind("Sound", "CustomFile", "",
                "Optional WAV or OGG file. Use an absolute path, or a path relative to the plugin folder. Empty uses the built-in tone. Restart after changing.");
            source = owner.gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Fully 2D playback that keeps sounding while the audio listener is paused.
            source.spatialBlend = 0f;
            source.ignoreListenerPause = true;
            clip = CreateDefault();
            // The path is read only here, so a changed setting takes effect only on a new
            // instance.
            if (!string.IsNullOrWhiteSpace(customFile.Value)) owner.StartCoroutine(LoadCustom());
        }

        private static AudioClip CreateDefault()
        {
            const int rate = 44100;
            // 28664 samples at 44100 Hz last about 0.65 s, which is where the decay factor below
            // reaches zero.
            var samples = new float[28664];
            for (var i = 0; i < samples.Length; i++)
            {
                var t = i / (double)rate;
                // A 15 ms linear attack multiplied by a quadratic fade that reaches zero at 0.65
                // s.
                var envelope = Math.Min(t / 0.015, 1.0) * Math.Pow(1.0 - t / 0.65f, 2);
                var frequency = t < 0.28 ? 330.0 : 220.0;
                // The gain drops over the last 20 ms before the 330 to 220 Hz switch at 0.28 s and
                // rises again over 15 ms, so the frequency changes at near-zero amplitude; at t =
                // 0.27 the gain is 0.5.
                var gate = t < 0.28 ? Math.Min((0.28 - t) / 0.02, 1.0) : Math.Min((t - 0.28) / 0.015, 1.0);
                samples[i] = (float)(Math.Sin(2 * Math.PI * frequency * t) * envelope * gate * 0.35);
            }
            var result = AudioClip.Create("Death Log", samples.Length, 1, rate, false);
            result.SetData(samples, 0);
            return result;
        }

        private IEnumerator LoadCustom()
        {
            string path;
            AudioType type;
            // Validation sits in its own try block because C# forbids yield return inside a try
            // that has a catch.
            try
            {
                var configured = customFile.Value;
                // Relative paths resolve against the directory that holds the plugin assembly.
                path = Path.GetFullPath(Path.IsPathRooted(configured) ? configured :
                    Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), configured));
                var extension = Path.GetExtension(path).ToLowerInvariant();
                if (extension != ".wav" && extension != ".ogg")
                    throw new InvalidDataException("Use a WAV or OGG file.");
                if (!File.Exists(path)) throw new FileNotFoundException("The configured sound file does not exist.", path);
                type = extension == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
            }
            catch (Exception ex)
            {
                plugin.LogFailure("Using the default death sound", ex);
                yield break;
            }

            // The local path is turned into a file URI so UnityWebRequest can read it.
            using var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type);
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                plugin.LogFailure("Using the default death sound", new IOException(request.error));
                yield break;
            }
            var decoded = DownloadHandlerAudioClip.GetContent(request);
            if (!decoded)
            {
                plugin.LogFailure("Using the default death sound", new InvalidDataException("Audio could not be decoded."));
                yield break;
            }
            // Only a decoded clip replaces the current one, and the old clip is destroyed first.
            UnityEngine.Object.Destroy(clip);
            clip = decoded;
        }

        internal bool Play()
        {
            // Unity's bool checks also reject a clip or source that was already destroyed, for
            // example after Dispose.
            if (!enabled.Value || !clip || !source) return false;
            source.PlayOneShot(clip, volume.Value);
            return true;
        }

        internal void Dispose()
        {
            if (source) UnityEngine.Object.Destroy(source);
            if (clip) UnityEngine.Object.Destroy(clip);
        }
    }
}
