/*
 * Runs the plugin as host and checks its death reports. Each test spawns a named player and
 * monsters, deals damage through the health component, and compares the chat and log text that
 * results. A report lists the last three recorded hits, newest first, as source, attack and
 * damage. Non-player deaths and ignored hits add nothing, and the theory covers how each kind of
 * damage source is named.
 */
using System.Linq;
using EntityStates.LemurianMonster;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LastThreeHits.Tests
{
    public class HostTests
    {
        [Fact]
        public void LoadPatchesAndHooksAndUnloadUndoesBoth()
        {
            using Game game = new Game(host: true);
            CharacterBody player = game.Spawn("Commando", "Ana");
            // Loading logs this line and applies Harmony patches under the plugin GUID; destroying
            // the plugin must remove them.
            Assert.Contains("[Info:Death Log] Death Log loaded. Host and client roles are detected automatically.", game.LogText);
            Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));

            Object.Destroy(game.Plugin);
            // This hit after unloading shows the hooks are gone too, because no report reaches
            // chat.
            Game.Hit(player, null, 200f);
            Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
            Assert.Equal("", game.ChatText);
        }

        [Fact]
        public void PlayerDeathPostsTheLastThreeHitsNewestFirst()
        {
            using Game game = new Game(host: true);
            CharacterBody player = game.Spawn("Commando", "Ana"), lemurian = game.Spawn("Lemurian");
            // The report starts at 40, so death comes on the fourth hit. Only three rows are kept,
            // so the 10 drops out.
            foreach (float damage in new[] { 10f, 20f, 30f, 40f }) Game.Hit(player, lemurian.gameObject, damage);

            string report = "[Death Log] Ana - newest first\n1. Lemurian | Hit (attack unknown) | 40 damage\n" +
                "2. Lemurian | Hit (attack unknown) | 30 damage\n3. Lemurian | Hit (attack unknown) | 20 damage";
            Assert.Equal("<color=#FF4040>" + report + "</color>", game.ChatText);
            // Chat wraps the report in a colour tag, while the log holds it plain. Appending a
            // newline makes the report match up to a line end even when it is the last log line.
            Assert.Contains("[Info:Death Log] " + report + "\n", game.LogText + "\n");
            Chat.SimpleChatMessage sent = (Chat.SimpleChatMessage)Chat.Sent.Last();
            // The sent message's second token pairs a report marker with the victim's netId, which
            // ties the chat line to that body.
            Assert.Equal("dalnorel.deathlog.report.v1:" + player.networkIdentity.netId.Value, sent.paramTokens[1]);
        }

        [Fact]
        public void FewerHitsRefineTheLethalRowAndIgnoredEventsPostNothing()
        {
            using Game game = new Game(host: true);
            CharacterBody player = game.Spawn("Commando", "Ana"), lemurian = game.Spawn("Lemurian");
            // A non-player victim gets no report, even when a player dealt the blow.
            Game.Hit(lemurian, player.gameObject, 500f);
            Assert.Equal("", game.ChatText);

            // The rejected hit and the zero-damage hit are not recorded. That leaves only 60 and
            // 70, and the report closes with a two-event note in place of a third row.
            player.healthComponent.TakeDamage(new DamageInfo { attacker = lemurian.gameObject, damage = 50f, rejected = true });
            Game.Hit(player, lemurian.gameObject, 0f);
            Game.Hit(player, lemurian.gameObject, 60f);
            Game.Hit(player, lemurian.gameObject, 70f);
            Assert.EndsWith("1. Lemurian | Hit (attack unknown) | 70 damage\n2. Lemurian | Hit (attack unknown) | 60 damage\n" +
                "Only 2 damage event(s) recorded for this body.</color>", game.ChatText);
        }

        [Theory]
        [InlineData("body", "Lemurian | Hit (attack unknown)")]
        [InlineData("projectile", "Wisp | Wisp Fireball")]
        [InlineData("dead owner", "Wisp | Wisp Fireball")]
        [InlineData("fall", "Environment | Fall damage")]
        [InlineData("out of bounds", "Environment | Out of bounds")]
        [InlineData("lava", "Environment | Lava")]
        [InlineData("fog", "Environment | Fog damage")]
        [InlineData("field", "Environment | Damage field")]
        [InlineData("self", "Self | Hit (attack unknown)")]
        [InlineData("dot", "Lemurian | Stronger Burn")]
        [InlineData("bite", "Lemurian | Bite")]
        [InlineData("health cost", "Shrine of Blood | Health cost")]
        [InlineData("unknown", "Unknown source | Hit (attack unknown)")]
        public void RowsNameTheSourceOfTheHit(string kind, string row)
        {
            using Game game = new Game(host: true);
            CharacterBody player = game.Spawn("Commando", "Ana"), lemurian = game.Spawn("Lemurian"), wisp = game.Spawn("Wisp");
            // At 1 health, the single 5-damage hit, or the hit the game deals, is lethal and
            // becomes row 1.
            player.healthComponent.health = 1f;
            GameObject fireball = game.Make("WispFireball(Clone)");
            fireball.AddComponent<ProjectileController>().owner = wisp.gameObject;
            DamageInfo info = new DamageInfo { damage = 5f };
            switch (kind)
            {
                case "body": info.attacker = lemurian.gameObject; break;
                case "projectile": info.inflictor = fireball; break;
                // The owner is destroyed before the hit, yet the row still names the Wisp.
                case "dead owner": Object.Destroy(wisp.gameObject); info.attacker = wisp.gameObject; info.inflictor = fireball; break;
                case "fall": info.attacker = lemurian.gameObject; info.damageType = DamageType.FallDamage; break;
                case "out of bounds": info.damageType = new DamageTypeCombo { damageTypeExtended = DamageTypeExtended.OutOfBounds }; break;
                // Lava, fog and bite deal their damage through the game's own code, not through
                // info.
                case "lava": player.InflictLavaDamage(); break;
                case "fog": game.Make("Fog").AddComponent<FogDamageController>().MyFixedUpdate(); break;
                case "field": info.damageType = new DamageTypeCombo { damageTypeExtended = DamageTypeExtended.DamageFromEnvironment, damageSource = DamageSource.Environment }; break;
                case "self": info.attacker = player.gameObject; break;
                case "dot": info.attacker = lemurian.gameObject; info.dotIndex = DotController.DotIndex.StrongerBurn; info.damageType = DamageType.DoT; break;
                case "bite": lemurian.GetComponent<EntityStateMachine>().SetState(new Bite()); lemurian.gameObject.SendMessage("FixedUpdate"); break;
                case "health cost":
                    PurchaseInteraction shrine = game.Make("ShrineBlood").AddComponent<PurchaseInteraction>();
                    shrine.displayNameToken = "Shrine of Blood";
                    shrine.costType = CostTypeIndex.PercentHealth;
                    info.attacker = shrine.gameObject; info.damageType = DamageType.NonLethal; break;
            }
            // The alive check keeps info, which has no attacker in the game-dealt cases, from
            // landing after those hits have killed the player.
            if (player.healthComponent.alive) player.healthComponent.TakeDamage(info);
            Assert.Contains("\n1. " + row + " | ", game.ChatText);
            // Comparing with a bool checks both ways: the unknown case must log its details, and
            // no other case may.
            Assert.Equal(kind == "unknown", game.LogText.Contains("Unknown source details, row 1: server; attacker=not supplied; inflictor=not supplied;"));
        }
    }
}
