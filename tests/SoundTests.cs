/*
 * Tests the death tone. A host kill of the local user's body plays it once on the loader's audio
 * source. A client plays it from a chat report followed by the death start. Unloading frees both
 * the source and the clip. The Sound config can disable the tone, clamp its volume, or swap in a
 * file, with a warning and a fallback when the file can't be used.
 */
using System.IO;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LastThreeHits.Tests
{
    public class SoundTests
    {
        [Fact]
        public void OwnDeathPlaysTheToneOnceOnHostAndClient()
        {
            using (Game game = new Game(host: true))
            {
                CharacterBody other = game.Spawn("Commando", "Ana"), player = game.Spawn("Huntress", "Ben"), lemurian = game.Spawn("Lemurian");
                // Neither a kill made by the player nor the death of another player's body plays
                // anything, because Ben, spawned last, is the local user.
                Game.Hit(lemurian, player.gameObject, 500f);
                Game.Hit(other, lemurian.gameObject, 500f);
                Assert.Empty(game.Audio.Played);

                Game.Hit(player, lemurian.gameObject, 500f);
                (AudioClip clip, float volume) = Assert.Single(game.Audio.Played);
                // The built-in tone is 28664 samples at 44100 Hz, about 0.65 s, played at volume
                // 0.65.
                Assert.Equal(("Death Log", 28664, 44100, 0.65f), (clip.name, clip.samples, clip.frequency, volume));
                AudioSource audio = game.Audio;
                Object.Destroy(game.Plugin);
                // Unity objects compare false once destroyed, so unloading must free both the
                // source and the generated clip.
                Assert.False(audio);
                Assert.False(clip);
            }
            using (Game game = new Game(host: false))
            {
                CharacterBody player = game.Spawn("Huntress", "Ben");
                // On a client no damage arrives. A chat header naming the local user, followed by
                // the body's death start, yields one tone.
                Chat.AddMessage("[Death Log] Ben - newest first");
                player.gameObject.SendMessage("OnDeathStart");
                Assert.Single(game.Audio.Played);
            }
        }

        [Fact]
        public void ConfigTurnsTheSoundOffAndKeepsTheVolumeWithinRange()
        {
            using (Game game = new Game(host: true, "[Sound]\nEnabled = false\n"))
            {
                Game.Hit(game.Spawn("Huntress", "Ben"), null, 500f);
                Assert.Empty(game.Audio.Played);
            }
            using (Game game = new Game(host: true, "[Sound]\nVolume = 3\n"))
            {
                Game.Hit(game.Spawn("Huntress", "Ben"), null, 500f);
                // A volume of 3 is clamped to 1.
                Assert.Equal(1f, Assert.Single(game.Audio.Played).Volume);
            }
        }

        [Theory]
        [InlineData("data/beep.wav", false)]
        [InlineData("data/beep.ogg", true)]
        public void CustomFileReplacesTheTone(string file, bool absolute)
        {
            // The same file is tried as a relative path and as an absolute path built from the
            // plugin assembly's folder.
            if (absolute) file = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), file);
            using Game game = new Game(host: true, "[Sound]\nCustomFile = " + file + "\n");
            Game.Hit(game.Spawn("Huntress", "Ben"), null, 500f);
            AudioClip clip = Assert.Single(game.Audio.Played).Clip;
            Assert.Equal(("beep", 800, 8000), (clip.name, clip.samples, clip.frequency));
        }

        [Theory]
        [InlineData("data/beep.mp3")]
        [InlineData("data/missing.ogg")]
        [InlineData("data/junk.wav")]
        public void UnusableCustomFileWarnsAndKeepsTheTone(string file)
        {
            // The junk file is rewritten before each case, so it exists but holds text rather than
            // audio.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "data", "junk.wav"), "not audio");
            using Game game = new Game(host: true, "[Sound]\nCustomFile = " + file + "\n");
            Game.Hit(game.Spawn("Huntress", "Ben"), null, 500f);
            Assert.Contains("[Warning:Death Log] Using the default death sound: ", game.LogText);
            Assert.Equal("Death Log", Assert.Single(game.Audio.Played).Clip.name);
        }
    }
}
