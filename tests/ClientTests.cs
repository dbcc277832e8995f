/*
 * Checks the plugin's client-side death log. Damage messages received for the local player body
 * become a report that reaches chat and the log only on a frame after a delay. A host report seen
 * in chat, becoming host, or the end of the run each stop or clear that local reporting. Each test
 * builds its own Game, in client or host mode.
 */
using RoR2;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace LastThreeHits.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// A tagged host report carries this prefix followed by the dead body's net id, as its
        /// second chat parameter.
        /// </summary>
        private const string Tag = "dalnorel.deathlog.report.v1:";

        /// <summary>
        /// Splitting on the header gives one more piece than there are headers. Two reports give
        /// three pieces and a count of 2.
        /// </summary>
        private static int LocalReports(Game game) { return game.ChatText.Split("[Death Log - local]").Length - 1; }

        [Fact]
        public void LocalReportPostsOnceAfterTheDelay()
        {
            using Game game = new Game(host: false);
            CharacterBody player = game.Spawn("Huntress", "Ben"), beetle = game.Spawn("Beetle");
            byte[] bite = Game.Send(player, beetle.gameObject, 40f);
            // The beetle is destroyed before its message is read, so its id resolves to nothing;
            // the expected report still names it.
            Object.Destroy(beetle.gameObject);
            Game.Receive(bite);
            Game.Receive(Game.Send(player, null, 70f, DamageType.FallDamage));
            player.gameObject.SendMessage("OnDeathStart");
            // A repeated death message for the same body still yields a single report.
            player.gameObject.SendMessage("OnDeathStart");
            game.Loader.SendMessage("Update");
            Assert.Equal("", game.ChatText);

            game.FrameAfterDelay();
            game.Loader.SendMessage("Update");
            // The report is newest first: the 70 fall damage with no attacker is listed as
            // Environment, ahead of the earlier 40 bite.
            string report = "[Death Log - local] Ben - newest first\n1. Environment | Fall damage | 70 damage\n2. Beetle | Hit (attack unknown) | 40 damage\n" +
                "Only 2 damage event(s) recorded for this body.\nClient data: final hit or effect may be unavailable.";
            Assert.Equal("<color=#FF4040>" + report + "</color>", game.ChatText);
            Assert.Contains("[Info:Death Log] " + report, game.LogText);
        }

        [Fact]
        public void OnlyFiniteDamageToTheLocalBodyIsRecordedAndBecomingHostDropsTheQueue()
        {
            using Game game = new Game(host: false);
            CharacterBody player = game.Spawn("Huntress", "Ben"), lemurian = game.Spawn("Lemurian");
            // This damage goes to the lemurian, not the local player, so it is not recorded.
            Game.Receive(Game.Send(lemurian, player.gameObject, 50f));
            // Of these five values only the 10 is kept.
            foreach (float damage in new[] { 0f, -5f, float.NaN, float.PositiveInfinity, 10f }) Game.Receive(Game.Send(player, lemurian.gameObject, damage));
            player.gameObject.SendMessage("OnDeathStart");
            game.FrameAfterDelay();
            Assert.EndsWith("\n1. Lemurian | Hit (attack unknown) | 10 damage\nOnly 1 damage event(s) recorded for this body.\nClient data: final hit or effect may be unavailable.</color>", game.ChatText);

            CharacterBody next = game.Spawn("Huntress", "Ben");
            next.gameObject.SendMessage("OnDeathStart");
            // The next death is queued while still a client. Turning host before the frame drops
            // it, so the count stays at 1.
            NetworkServer.Listen(7777);
            game.Loader.SendMessage("Update");
            NetworkServer.Shutdown();
            game.FrameAfterDelay();
            Assert.Equal(1, LocalReports(game));
        }

        [Theory]
        [InlineData("tag", true)]
        [InlineData("[Death Log] ", true)]
        [InlineData("<b>[Last Three Hits] </b>", true)]
        [InlineData("other", false)]
        public void HostReportsCancelLocalReportsForTheRun(string received, bool cancels)
        {
            using Game game = new Game(host: false);
            CharacterBody player = game.Spawn("Huntress", "Ben");
            player.gameObject.SendMessage("OnDeathStart");
            string id = player.networkIdentity.netId.Value.ToString();
            // With the base token "{0}" only "Ben died" reaches the chat text, so the tag is
            // present only among the parameters.
            if (received == "tag") Chat.AddMessage(new Chat.SimpleChatMessage { baseToken = "{0}", paramTokens = new[] { "Ben died", Tag + id } });
            else if (received != "other") Chat.AddMessage(received + "Ben - newest first");
            else
            {
                // None of these cancel: a base token other than "{0}", a third parameter, text
                // between the tag and the id, and plain text without a bracketed prefix.
                Chat.AddMessage(new Chat.SimpleChatMessage { baseToken = "{0}{1}", paramTokens = new[] { "a", Tag + id } });
                Chat.AddMessage(new Chat.SimpleChatMessage { baseToken = "{0}", paramTokens = new[] { "a", Tag + id, "c" } });
                Chat.AddMessage(new Chat.SimpleChatMessage { baseToken = "{0}", paramTokens = new[] { "a", Tag + "x" + id } });
                Chat.AddMessage("Death Log: hello");
            }
            CharacterBody next = game.Spawn("Huntress", "Ben");
            next.gameObject.SendMessage("OnDeathStart");
            game.FrameAfterDelay();
            // A cancel also drops the first body's report, which was queued before the host
            // message arrived. Without a cancel, both bodies report.
            Assert.Equal(cancels ? 0 : 2, LocalReports(game));
            // Only the text reports, which contain "] ", are logged as received.
            Assert.Equal(received.Contains("] "), game.LogText.Contains("Received host report:\n"));
        }

        [Fact]
        public void HostIgnoresReceivedReports()
        {
            using Game game = new Game(host: true);
            Chat.AddMessage("[Death Log] Ana - newest first");
            Assert.DoesNotContain("Received host report", game.LogText);
        }

        [Fact]
        public void RunEndClearsTheQueueTheHostFlagAndRememberedNames()
        {
            using Game game = new Game(host: false);
            CharacterBody first = game.Spawn("Huntress", "Ben"), beetle = game.Spawn("Beetle");
            first.gameObject.SendMessage("OnDeathStart");
            Chat.AddMessage(new Chat.SimpleChatMessage { baseToken = "{0}", paramTokens = new[] { "Ana died", Tag + "999999" } });
            // Ending the run has to clear the first body's queued report, the host flag from the
            // tagged line, and the names remembered in that run.
            Object.Destroy(game.Run.gameObject);

            game.Run = game.Make("Run").AddComponent<Run>();
            CharacterBody second = game.Spawn("Huntress", "Ben");
            byte[] bite = Game.Send(second, beetle.gameObject, 40f);
            Object.Destroy(beetle.gameObject);
            Game.Receive(bite);
            second.gameObject.SendMessage("OnDeathStart");
            game.FrameAfterDelay();
            // The beetle was named in the last run, so it now shows as Unknown source, and the
            // report appears despite the earlier tag.
            Assert.Equal("Ana died\n<color=#FF4040>[Death Log - local] Ben - newest first\n1. Unknown source | Hit (attack unknown) | 40 damage\n" +
                "Only 1 damage event(s) recorded for this body.\nClient data: final hit or effect may be unavailable.</color>", game.ChatText);
        }
    }
}
