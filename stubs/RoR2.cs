// Stand-in for the game (RoR2, RoR2.Projectile, EntityStates), which cannot be had here: bodies,
// masters, local users and health with the server's damage and death events, the damage message a
// client receives, chat, and the sources of damage that the plugin names. Methods that the
// plugin patches are kept from inlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint { Generic = 0, NonLethal = 1, FallDamage = 2, OutOfBounds = 4, VoidDeath = 8, DoT = 16 }

    [Flags]
    public enum DamageTypeExtended : uint { Generic = 0, OutOfBounds = 1, DamageFromEnvironment = 2 }

    public enum DamageSource : uint { NoneSpecified, Environment }

    public enum CostTypeIndex { None, Money, PercentHealth }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public static implicit operator DamageTypeCombo(DamageType type) { return new DamageTypeCombo { damageType = type }; }

        public override string ToString() { return damageType + " / " + damageTypeExtended + " / " + damageSource; }
    }

    public static class DotController
    {
        public enum DotIndex { None = -1, Bleed, Burn, Poison, StrongerBurn }
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage;
        public bool rejected;
        public DamageTypeCombo damageType;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody;
        public float damageDealt, combinedHealthBeforeDamage;
    }

    public static class GlobalEventManager
    {
        public static Action<DamageReport> onServerDamageDealt, onCharacterDeathServer;
        public static Action<DamageDealtMessage> onClientDamageNotified;

        /// <summary>
        /// A client received a damage message.
        /// </summary>
        public static void ClientDamageNotified(DamageDealtMessage message) { onClientDamageNotified?.Invoke(message); }
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float health = 100f;

        public CharacterBody body { get { return GetComponent<CharacterBody>(); } }

        public bool alive { get { return health > 0f; } }

        /// <summary>
        /// Server only: applies the damage unless rejected, reports it, and on reaching zero
        /// reports the death and sends the body its death message.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            // Damage comes straight off health here, with none of the game's armor, shield or
            // barrier handling.
            if (!NetworkServer.active || !alive) return;
            DamageReport report = new DamageReport { damageInfo = damageInfo, victim = this, victimBody = body, combinedHealthBeforeDamage = health, damageDealt = damageInfo.rejected ? 0f : damageInfo.damage };
            health -= report.damageDealt;
            GlobalEventManager.onServerDamageDealt?.Invoke(report);
            if (alive) return;
            GlobalEventManager.onCharacterDeathServer?.Invoke(report);
            gameObject.SendMessage("OnDeathStart");
        }
    }

    public sealed class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly IReadOnlyList<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();
        public static Action<CharacterBody> onBodyStartGlobal;
        public CharacterMaster master;
        public bool isPlayerControlled;

        public event Action<CharacterBody> OnBodyDeath;

        public NetworkIdentity networkIdentity { get { return GetComponent<NetworkIdentity>(); } }

        public HealthComponent healthComponent { get { return GetComponent<HealthComponent>(); } }

        private void Start() { instances.Add(this); onBodyStartGlobal?.Invoke(this); }

        private void OnDestroy() { instances.Remove(this); }

        /// <summary>
        /// Sent when the body dies: by TakeDamage on the server, by the host's part on a client.
        /// </summary>
        private void OnDeathStart() { OnBodyDeath?.Invoke(this); }

        /// <summary>
        /// Gives the object's name, where the game's GetDisplayName looks up the body's localized
        /// name token.
        /// </summary>
        public string GetDisplayName() { return gameObject.name; }

        public string GetUserName()
        {
            PlayerCharacterMasterController player = master ? master.GetComponent<PlayerCharacterMasterController>() : null;
            return player ? player.userName : "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InflictLavaDamage() { healthComponent.TakeDamage(new DamageInfo { damage = 25f }); }
    }

    public sealed class CharacterMaster : MonoBehaviour
    {
        public CharacterBody GetBody() { return CharacterBody.readOnlyInstancesList.FirstOrDefault(body => body.master == this); }
    }

    public sealed class PlayerCharacterMasterController : MonoBehaviour
    {
        /// <summary>
        /// The name of the player's network user.
        /// </summary>
        public string userName;
    }

    public sealed class LocalUser
    {
        public CharacterBody cachedBody;
        public CharacterMaster cachedMaster;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> readOnlyLocalUsersList = new List<LocalUser>();
    }

    public sealed class Run : MonoBehaviour
    {
        public static Action<Run> onRunDestroyGlobal;

        private void OnDestroy() { onRunDestroyGlobal?.Invoke(this); }
    }

    public abstract class ChatMessageBase
    {
        public abstract string ConstructChatString();
    }

    public static class Chat
    {
        private static readonly List<string> log = new List<string>();
        public static readonly IReadOnlyList<string> readOnlyLog = log.AsReadOnly();
        public static Action onChatChanged;

        /// <summary>
        /// What the host sent to its clients.
        /// </summary>
        public static readonly List<ChatMessageBase> Sent = new List<ChatMessageBase>();

        public static void AddMessage(string message) { log.Add(message); onChatChanged?.Invoke(); }

        /// <summary>
        /// A chat message received from the host.
        /// </summary>
        public static void AddMessage(ChatMessageBase message) { AddMessage(message.ConstructChatString()); }

        /// <summary>
        /// Sent to every client; the host's own copy is shown at once.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message) { Sent.Add(message); AddMessage(message); }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override string ConstructChatString() { return string.Format(Language.GetString(baseToken), paramTokens ?? new string[0]); }
        }
    }

    public sealed class DamageDealtMessage
    {
        public GameObject victim, attacker;
        public float damage;
        public DamageTypeCombo damageType;

        public void Serialize(NetworkWriter writer)
        {
            // Only victim, damage, attacker and the three damage type parts are written. The
            // game's message also carries fields such as position and crit.
            writer.Write(victim); writer.Write(damage); writer.Write(attacker);
            writer.Write((uint)damageType.damageType); writer.Write((uint)damageType.damageTypeExtended); writer.Write((uint)damageType.damageSource);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deserialize(NetworkReader reader)
        {
            victim = reader.ReadGameObject(); damage = reader.ReadSingle(); attacker = reader.ReadGameObject();
            damageType = new DamageTypeCombo { damageType = (DamageType)reader.ReadUInt32(), damageTypeExtended = (DamageTypeExtended)reader.ReadUInt32(), damageSource = (DamageSource)reader.ReadUInt32() };
        }
    }

    public static class Util
    {
        public static string GetBestBodyName(GameObject bodyObject)
        {
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            string userName = body.GetUserName();
            return userName.Length > 0 ? userName : body.GetDisplayName();
        }
    }

    /// <summary>
    /// No strings are loaded, so every token stands for itself.
    /// </summary>
    public static class Language
    {
        public static string GetString(string token) { return token; }
    }

    public sealed class PurchaseInteraction : MonoBehaviour
    {
        public string displayNameToken;
        public CostTypeIndex costType;
    }

    public sealed class NetworkedBodyAttachment : MonoBehaviour
    {
        public CharacterBody attachedBody;
    }

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state;

        /// <summary>
        /// The previous state gets no OnExit call here, unlike the game's state machine.
        /// </summary>
        public void SetState(EntityStates.EntityState newState)
        {
            newState.outer = this;
            state = newState;
            newState.OnEnter();
        }

        private void FixedUpdate() { state?.FixedUpdate(); }
    }

    public sealed class EquipmentDef
    {
        public string nameToken;
    }

    public static class RoR2Content
    {
        public static class Equipment
        {
            /// <summary>
            /// The token holds display text here, where the game's is a language token.
            /// Language.GetString passes it through unchanged.
            /// </summary>
            public static readonly EquipmentDef QuestVolatileBattery = new EquipmentDef { nameToken = "Fuel Array" };
        }
    }

    public class OverlapAttack
    {
        public GameObject attacker, inflictor;
        public float damage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire() { if (NetworkServer.active) PerformDamageServer(); }

        /// <summary>
        /// Every other live body stands in for what the attack's hit boxes overlap.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PerformDamageServer()
        {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                if (body.gameObject != attacker && body.healthComponent)
                    body.healthComponent.TakeDamage(new DamageInfo { attacker = attacker, inflictor = inflictor, damage = damage });
        }
    }

    public sealed class FogDamageController : MonoBehaviour
    {
        /// <summary>
        /// Every live body stands in for the bodies outside the safe zones.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MyFixedUpdate()
        {
            DamageTypeCombo environment = new DamageTypeCombo { damageTypeExtended = DamageTypeExtended.DamageFromEnvironment, damageSource = DamageSource.Environment };
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                if (body.healthComponent) body.healthComponent.TakeDamage(new DamageInfo { damage = 30f, damageType = environment });
        }
    }
}

namespace RoR2.Projectile
{
    public sealed class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public RoR2.EntityStateMachine outer;

        protected GameObject gameObject { get { return outer.gameObject; } }

        public virtual void OnEnter() { }

        public virtual void FixedUpdate() { }
    }
}

namespace EntityStates.QuestVolatileBattery
{
    public class QuestVolatileBatteryBaseState : EntityState { }
}

namespace EntityStates.VoidInfestor
{
    public class Infest : EntityState { }
}

namespace EntityStates.LemurianMonster
{
    public class Bite : EntityState
    {
        private RoR2.OverlapAttack attack;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { attack = new RoR2.OverlapAttack { attacker = gameObject, inflictor = gameObject, damage = 20f }; }

        /// <summary>
        /// The bite lands on the state's first fixed update.
        /// </summary>
        public override void FixedUpdate()
        {
            if (attack == null) return;
            attack.Fire();
            attack = null;
        }
    }
}
