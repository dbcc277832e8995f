/*
 * Builds and tears down the world each test runs in. Constructing a Game writes an optional
 * config, starts or stops the server, registers the local user, adds the plugin to the loader
 * object and creates a run; Dispose reverses each step. Tests then spawn bodies, deal damage
 * directly or as a serialized message, and read back only the chat and log lines produced since
 * construction. Chat, log, the user list, the server and the config file are all process-wide,
 * which is why the assembly turns off parallel tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Logging;
using LastThreeHits;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LastThreeHits.Tests
{
    /// <summary>
    /// The host's part as the example plays it: the loader's GameObject with the plugin, a run
    /// and a local user, on a host or a client; all of it is undone on Dispose.
    /// </summary>
    public sealed class Game : IDisposable
    {
        public static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.PluginGuid + ".cfg");
        public readonly GameObject Loader = new GameObject("BepInEx_Manager");
        public readonly LocalUser User = new LocalUser();
        public readonly Plugin Plugin;
        public Run Run;
        private readonly List<GameObject> objects = new List<GameObject>();
        /// <summary>
        /// These counts are taken at construction and mark where this game's output begins;
        /// ChatText and LogText skip everything before them, so lines from earlier tests never
        /// appear.
        /// </summary>
        private readonly int chatStart = Chat.readOnlyLog.Count, logStart = ManualLogSource.Written.Count;

        public Game(bool host, string config = null)
        {
            // The file is written before the plugin component is added, so it is already in place
            // when the plugin is created.
            if (config != null) { Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)); File.WriteAllText(ConfigPath, config); }
            if (host) NetworkServer.Listen(7777); else NetworkServer.Shutdown();
            LocalUserManager.readOnlyLocalUsersList.Add(User);
            Plugin = Loader.AddComponent<Plugin>();
            Run = Make("Run").AddComponent<Run>();
        }

        public string ChatText => string.Join("\n", Chat.readOnlyLog.Skip(chatStart));

        public string LogText => string.Join("\n", ManualLogSource.Written.Skip(logStart));

        public AudioSource Audio => Loader.GetComponent<AudioSource>();

        public GameObject Make(string name)
        {
            GameObject made = new GameObject(name);
            objects.Add(made);
            return made;
        }

        /// <summary>
        /// A body with its master; with a user name it is the local user's player.
        /// </summary>
        public CharacterBody Spawn(string bodyName, string userName = null)
        {
            GameObject body = Make(bodyName), master = Make(bodyName + "Master");
            // The NetworkIdentity gives the body the netId that report tokens carry. The health
            // component lets Hit deal damage, and the state machine lets a test drive states such
            // as Bite.
            body.AddComponent<NetworkIdentity>();
            body.AddComponent<HealthComponent>();
            body.AddComponent<EntityStateMachine>();
            CharacterBody result = body.AddComponent<CharacterBody>();
            result.master = master.AddComponent<CharacterMaster>();
            if (userName == null) return result;
            master.AddComponent<PlayerCharacterMasterController>().userName = userName;
            result.isPlayerControlled = true;
            // Caching the body and master makes this body the local user's. A later named Spawn
            // overwrites them, so the last named body is the local player.
            User.cachedBody = result;
            User.cachedMaster = result.master;
            return result;
        }

        public static void Hit(CharacterBody victim, GameObject attacker, float damage, DamageTypeCombo type = default)
        {
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker, damage = damage, damageType = type });
        }

        /// <summary>
        /// A damage message as the host sends it to this client.
        /// </summary>
        public static byte[] Send(CharacterBody victim, GameObject attacker, float damage, DamageTypeCombo type = default)
        {
            NetworkWriter writer = new NetworkWriter();
            // The bytes come from the same message type that Receive decodes, so replaying them
            // follows the client's damage path rather than TakeDamage.
            new DamageDealtMessage { victim = victim.gameObject, attacker = attacker, damage = damage, damageType = type }.Serialize(writer);
            return writer.ToArray();
        }

        public static void Receive(byte[] bytes)
        {
            DamageDealtMessage message = new DamageDealtMessage();
            message.Deserialize(new NetworkReader(bytes));
            GlobalEventManager.ClientDamageNotified(message);
        }

        /// <summary>
        /// Runs a frame once the 1.5 s delay of local reports has passed.
        /// </summary>
        public void FrameAfterDelay()
        {
            // 1600 ms leaves a 100 ms margin over the 1.5 s delay.
            Thread.Sleep(1600);
            Loader.SendMessage("Update");
        }

        public void Dispose()
        {
            Object.Destroy(Run.gameObject);
            // Destroying the loader also removes the plugin and the audio source attached to it.
            Object.Destroy(Loader);
            foreach (GameObject made in objects) Object.Destroy(made);
            LocalUserManager.readOnlyLocalUsersList.Remove(User);
            NetworkServer.Shutdown();
            // Deleting the file means the next Game starts without a config unless it writes its
            // own.
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        }
    }
}
