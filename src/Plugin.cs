/*
 * Records the last three damage events on each player body and posts them to chat as a report when
 * that player dies. On the host, server damage and death events fill a three-slot ring buffer
 * component on the victim's body. The death handler then broadcasts a chat message whose hidden
 * second token carries the body's network id. Clients patch chat string construction to read that
 * token, and once a host report is seen they stop making their own. Until then, a client records
 * damage notifications for its local bodies and queues a report 1.5 seconds after death, which
 * Update posts unless a host report cancels it first. The pending queue and the hostReportsSeen
 * flag are the shared client state, and both are reset when a run ends.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RoR2;
using static RoR2.Chat;
using UnityEngine;
using UnityEngine.Networking;

namespace LastThreeHits
{
    [BepInPlugin(PluginGuid, "Death Log", PluginVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.dalnorel.lastthreehits", PluginVersion = "1.2.0";
        internal const string Red = "<color=#FF4040>", ReportTag = "dalnorel.deathlog.report.v1";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the Harmony prefix checks it for null before
        /// forwarding chat messages.
        /// </summary>
        internal static Plugin Instance;
        private Harmony hooks;
        private DeathSound sound;
        /// <summary>
        /// Client-side reports waiting out their delay; Update drains it and clears it entirely
        /// while this instance is the server.
        /// </summary>
        private readonly List<PendingReport> pending = new List<PendingReport>(4);
        /// <summary>
        /// Once any host report arrives, clients stop queuing local reports for the rest of the
        /// run, not just for that body.
        /// </summary>
        private bool hostReportsSeen;

        /// <summary>
        /// Recomputed on every read, so a role change takes effect on the next event without extra
        /// state.
        /// </summary>
        internal bool ClientFallback { get { return !NetworkServer.active; } }

        private void Awake()
        {
            // PatchAll applies every patch class in this assembly, including HostReportPatch.
            Instance = this; hooks = new Harmony(PluginGuid); hooks.PatchAll(typeof(Plugin).Assembly);
            GlobalEventManager.onServerDamageDealt += OnDamage; GlobalEventManager.onCharacterDeathServer += OnDeath;
            GlobalEventManager.onClientDamageNotified += OnClientDamage; CharacterBody.onBodyStartGlobal += OnBodyStart;
            Run.onRunDestroyGlobal += OnRunEnd; Chat.onChatChanged += OnChatChanged;
            sound = new DeathSound(this);
            Logger.LogInfo("Death Log loaded. Host and client roles are detected automatically.");
        }

        internal void LogFailure(string message, Exception error) { Logger.LogWarning(message + ": " + error.Message); }

        private void OnDestroy()
        {
            // Each subscription from Awake is removed here, so the handlers stop firing after the
            // plugin is destroyed.
            GlobalEventManager.onServerDamageDealt -= OnDamage; GlobalEventManager.onCharacterDeathServer -= OnDeath;
            GlobalEventManager.onClientDamageNotified -= OnClientDamage; CharacterBody.onBodyStartGlobal -= OnBodyStart;
            Run.onRunDestroyGlobal -= OnRunEnd; Chat.onChatChanged -= OnChatChanged;
            // Death handlers are attached per body in OnBodyStart, so they must be detached from
            // every live body individually.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) body.OnBodyDeath -= OnBodyDeath;
            pending.Clear(); SourceLabels.Clear();
            if (hooks != null) hooks.UnpatchSelf(); Instance = null;
            if (sound != null) sound.Dispose();
        }

        /// <summary>
        /// Resetting hostReportsSeen lets client fallback report again in the next run.
        /// </summary>
        private void OnRunEnd(Run run) { pending.Clear(); hostReportsSeen = false; SourceLabels.Clear(); }

        internal static bool IsPlayerBody(CharacterBody body)
        {
            if (!body) return false;
            CharacterMaster master = body.master;
            // A body counts as a player's when it is player-controlled or when its master carries
            // a PlayerCharacterMasterController.
            return body.isPlayerControlled || (master && master.GetComponent<PlayerCharacterMasterController>());
        }

        private static bool IsLocalBody(CharacterBody body)
        {
            if (!body) return false;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                if (user.cachedBody == body || (body.master && user.cachedMaster == body.master)) return true;
            return false;
        }

        /// <summary>
        /// Every new body gets its labels remembered and its death hooked, whatever its role.
        /// </summary>
        private void OnBodyStart(CharacterBody body) { SourceLabels.Remember(body); body.OnBodyDeath += OnBodyDeath; }

        private void OnClientDamage(DamageDealtMessage message)
        {
            // Zero, negative, NaN and infinite damage amounts are ignored.
            if (!ClientFallback || message == null || !message.victim || !IsPositiveFinite(message.damage)) return;
            CharacterBody body = message.victim.GetComponent<CharacterBody>();
            // Only local users' bodies are tracked by this client path.
            if (!ClientFallback || !IsLocalBody(body)) return;
            try { GetHistory(body).RecordClient(message); }
            catch (Exception error) { Logger.LogError("Could not record client damage: " + error); }
        }

        private void OnBodyDeath(CharacterBody body)
        {
            // The death sound plays on host and client alike; only the report queuing below is
            // limited to clients.
            if (IsLocalBody(body)) sound.Play();
            if (!ClientFallback || !IsLocalBody(body)) return;
            try
            {
                DamageHistory history = GetHistory(body);
                // Pending stops a second death event from queuing a duplicate entry for the same
                // history.
                if (!ClientFallback || history.Reported || history.Pending || hostReportsSeen) return;
                history.Pending = true;
                // Due uses real time, so it is unaffected by time scale, and the 1.5 second wait
                // gives a host broadcast time to arrive and cancel this entry.
                pending.Add(new PendingReport { History = history, Player = PlayerName(body), BodyId = BodyId(body), Due = Time.realtimeSinceStartup + 1.5f });
            }
            catch (Exception error) { Logger.LogError("Could not process local death: " + error); }
        }

        private void Update()
        {
            if (NetworkServer.active) { pending.Clear(); return; }
            // Iterating backwards keeps indices valid while entries are removed.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                PendingReport report = pending[i];
                if (report.History.Reported || hostReportsSeen) { pending.RemoveAt(i); continue; }
                if (Time.realtimeSinceStartup < report.Due) continue;
                // Marking Reported before building prevents a later host report or a duplicate
                // death event from printing again.
                pending.RemoveAt(i); report.History.Reported = true;
                string message = BuildReport(report.Player, report.History, true);
                Logger.LogInfo(StripTags(message)); LogUnknownSources(report.History);
                Chat.AddMessage(message);
            }
        }

        /// <summary>
        /// Returns 0 when the body or its network identity is missing.
        /// </summary>
        private static uint BodyId(CharacterBody body) { return !body || !body.networkIdentity ? 0 : body.networkIdentity.netId.Value; }

        private static bool IsPlayerReport(DamageReport report)
        {
            return NetworkServer.active && report != null && report.damageInfo != null && IsPlayerBody(report.victimBody);
        }

        private void OnDamage(DamageReport report)
        {
            // Damage marked as rejected is not recorded.
            if (!IsPlayerReport(report) || report.damageInfo.rejected || !IsPositiveFinite(report.damageDealt)) return;
            try { GetHistory(report.victimBody).Record(report); }
            catch (Exception error) { Logger.LogError("Could not record damage: " + error); }
        }

        private void OnDeath(DamageReport report)
        {
            if (!IsPlayerReport(report)) return;
            try
            {
                DamageHistory history = GetHistory(report.victimBody);
                // Guards against a second death event for the same body producing a second report.
                if (history.Reported) return;
                // RecordDeath merges the final hit into the buffer before the report is built from
                // it.
                history.RecordDeath(report); history.Reported = true;
                string message = BuildReport(PlayerName(report.victimBody), history, false);
                Logger.LogInfo(StripTags(message)); LogUnknownSources(history);
                SimpleChatMessage chat = new SimpleChatMessage();
                // With only {0} in the base token, the chat shows the first parameter and the tag
                // travels unseen.
                chat.baseToken = "{0}";
                // The second token is metadata that ConstructChatString ignores because baseToken
                // only formats {0}; clients read it in ReceiveHostReport to match the report to a
                // body by its network id, e.g. "dalnorel.deathlog.report.v1:42".
                chat.paramTokens = new[] { message, ReportTag + ":" + BodyId(report.victimBody).ToString(CultureInfo.InvariantCulture) };
                Chat.SendBroadcastChat(chat);
            }
            catch (Exception error) { Logger.LogError("Could not show the death report: " + error); }
        }

        private void LogUnknownSources(DamageHistory history)
        {
            // Only rows with diagnostics, meaning a blank source, are logged, numbered the same
            // way as in the report.
            for (int i = 0; i < history.Count; i++)
            {
                Hit hit = history.Newest(i);
                if (!string.IsNullOrEmpty(hit.Diagnostics))
                    Logger.LogInfo("Unknown source details, row " + (i + 1) + ": " + hit.Diagnostics);
            }
        }

        internal void ReceiveHostReport(SimpleChatMessage message)
        {
            // Accepts only the exact shape OnDeath sends, so ordinary chat messages pass through
            // untouched.
            if (NetworkServer.active || message.baseToken != "{0}" || message.paramTokens == null || message.paramTokens.Length != 2 ||
                message.paramTokens[1] == null || !message.paramTokens[1].StartsWith(ReportTag + ":", StringComparison.Ordinal)) return;
            // For "dalnorel.deathlog.report.v1:42" the text after the tag and colon is "42"; a
            // non-numeric id ends processing before any state changes.
            uint bodyId; if (!uint.TryParse(message.paramTokens[1].Substring(ReportTag.Length + 1), out bodyId)) return;
            hostReportsSeen = true;
            for (int i = pending.Count - 1; i >= 0; i--) if (pending[i].BodyId == bodyId) { pending[i].History.Reported = true; pending.RemoveAt(i); }
            // Marking the live body's history as well means a death handled after this point skips
            // queuing.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) if (BodyId(body) == bodyId && IsLocalBody(body)) GetHistory(body).Reported = true;
        }

        private void OnChatChanged()
        {
            if (NetworkServer.active || Chat.readOnlyLog.Count == 0) return;
            // A second detection path: the newest chat line, stripped of markup, is recognised by
            // either report prefix even without metadata.
            string message = StripTags(Chat.readOnlyLog[Chat.readOnlyLog.Count - 1]);
            if (!message.StartsWith("[Death Log] ", StringComparison.Ordinal) && !message.StartsWith("[Last Three Hits] ", StringComparison.Ordinal)) return;
            hostReportsSeen = true; pending.Clear();
            Logger.LogInfo("Received host report:\n" + message);
        }

        internal static bool IsPositiveFinite(float value) { return value > 0f && !float.IsNaN(value) && !float.IsInfinity(value); }

        private static DamageHistory GetHistory(CharacterBody body)
        {
            DamageHistory history = body.GetComponent<DamageHistory>();
            // The history is created lazily on the body's GameObject, so it lives and is destroyed
            // with that body.
            return history ? history : body.gameObject.AddComponent<DamageHistory>();
        }

        private static string PlayerName(CharacterBody body)
        {
            string name = body.GetUserName();
            // Falls back to the display name when there is no user name, then cleans the result.
            return CleanLabel(string.IsNullOrWhiteSpace(name) ? body.GetDisplayName() : name);
        }

        private static string BuildReport(string player, DamageHistory history, bool clientData)
        {
            StringBuilder text = new StringBuilder(512);
            // The "local" label distinguishes client-built reports from host ones.
            text.Append(Red).Append(clientData ? "[Death Log - local] " : "[Death Log] ").Append(player).Append(" - newest first");
            // Newest(0) is the most recent hit, so row 1 is the latest.
            for (int i = 0; i < history.Count; i++)
            {
                Hit hit = history.Newest(i);
                text.Append('\n').Append(i + 1).Append(". ").Append(hit.Source).Append(" | ").Append(hit.Effect).Append(" | ").Append(hit.Damage).Append(" damage");
            }
            if (history.Count < 3) text.Append("\nOnly ").Append(history.Count).Append(" damage event(s) recorded for this body.");
            if (clientData) text.Append("\nClient data: final hit or effect may be unavailable.");
            // Closes the colour tag opened by Red.
            return text.Append("</color>").ToString();
        }

        internal static Hit Describe(DamageReport report)
        {
            SourceLabels.Origin origin = SourceLabels.ForDamage(report.damageInfo, report.victimBody);
            return new Hit { Source = CleanLabel(origin.Source), Effect = CleanLabel(origin.Effect),
                Diagnostics = string.IsNullOrWhiteSpace(origin.Source) ? "server; " + SourceLabels.Details(report.damageInfo) + "; healthBefore=" + report.combinedHealthBeforeDamage.ToString(CultureInfo.InvariantCulture) : null,
                Damage = IsPositiveFinite(report.damageDealt) ? report.damageDealt.ToString("0.##", CultureInfo.InvariantCulture) : "unknown" };
        }

        internal static Hit DescribeClient(DamageDealtMessage message)
        {
            SourceLabels.Origin origin = SourceLabels.ForClient(message);
            return new Hit { Source = CleanLabel(origin.Source), Effect = CleanLabel(origin.Effect),
                Diagnostics = string.IsNullOrWhiteSpace(origin.Source) ? "client; attacker=" + SourceLabels.ObjectState(message.attacker) + "; attackerNetId=" + origin.AttackerId + "; flags=" + message.damageType : null,
                Damage = message.damage.ToString("0.##", CultureInfo.InvariantCulture) };
        }

        internal static string StripTags(string value)
        {
            // Everything from '<' to '>' is dropped, so "<color=#FF4040>Hi</color>" becomes "Hi";
            // an unclosed '<' drops the rest of the string.
            StringBuilder text = new StringBuilder(value.Length);
            bool tag = false;
            foreach (char character in value)
            {
                if (character == '<') { tag = true; continue; }
                if (character == '>') { tag = false; continue; }
                if (!tag) text.Append(character);
            }
            return text.ToString();
        }

        internal static string CleanLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Unknown source";
            StringBuilder text = new StringBuilder(96);
            bool tag = false;
            foreach (char character in value)
            {
                if (character == '<') { tag = true; continue; }
                if (character == '>') { tag = false; continue; }
                // Control characters are removed too, and the output is capped at 96 characters
                // before trimming.
                if (!tag && !char.IsControl(character)) { text.Append(character); if (text.Length == 96) break; }
            }
            string clean = text.ToString().Trim();
            // Input made only of tags or whitespace also becomes "Unknown source".
            return clean.Length == 0 ? "Unknown source" : clean;
        }

        internal static string SplitName(string name)
        {
            StringBuilder text = new StringBuilder(name.Length + 16);
            for (int i = 0; i < name.Length; i++)
            {
                char character = name[i];
                if (character == '_') text.Append(' ');
                else
                {
                    // A capital after a lowercase letter or a digit starts a new word, so
                    // "Lunar2Golem_Slam" becomes "Lunar2 Golem Slam"; consecutive capitals as in
                    // "HPBar" stay joined.
                    if (i > 0 && char.IsUpper(character) && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1]))) text.Append(' ');
                    text.Append(character);
                }
            }
            return text.ToString().Trim();
        }

        /// <summary>
        /// Copies of this struct share the History reference, so setting Reported through it
        /// updates the component itself.
        /// </summary>
        private struct PendingReport { internal DamageHistory History; internal string Player; internal uint BodyId; internal float Due; }
    }

    /// <summary>
    /// Fixed three-slot ring buffer of described hits for one body, plus the Reported and Pending
    /// flags the plugin uses to report each death once.
    /// </summary>
    internal sealed class DamageHistory : MonoBehaviour
    {
        private readonly Hit[] hits = new Hit[3];
        /// <summary>
        /// Parallel to hits; keeps each server DamageInfo so RecordDeath can match its death report
        /// by reference, while client rows hold null.
        /// </summary>
        private readonly DamageInfo[] infos = new DamageInfo[3];
        /// <summary>
        /// next is the slot the next Push writes; lethalIndex stays -1 until a hit leaves the
        /// victim dead.
        /// </summary>
        private int next, lethalIndex = -1;
        private long lethalToken;
        internal int Count { get; private set; }
        internal bool Reported { get; set; }
        internal bool Pending { get; set; }

        internal void Record(DamageReport report)
        {
            if (Reported) return;
            // Captured before Push advances next, so it names the slot just written.
            int index = next;
            Push(Plugin.Describe(report), report.damageInfo);
            // Remembers which slot held the killing hit and the victim's current token so
            // RecordDeath can find it again.
            if (report.victim && !report.victim.alive) { lethalToken = SourceLabels.CurrentToken(report.victim); lethalIndex = index; }
        }

        internal void RecordDeath(DamageReport report)
        {
            if (Reported) return;
            for (int i = 0; i < Count; i++)
            {
                // Walks newest to oldest; with next = 1 and Count = 3 the slots visited are 0, 2,
                // then 1.
                int index = (next - 1 - i + hits.Length) % hits.Length;
                // The same DamageInfo object means the death belongs to an existing row, which is
                // merged instead of added.
                if (ReferenceEquals(infos[index], report.damageInfo)) { hits[index] = Refine(hits[index], Plugin.Describe(report)); return; }
            }
            long token = SourceLabels.CurrentToken(report.victim);
            // Fallback match when the death report carries a different DamageInfo; a zero token
            // never matches.
            if (token != 0 && token == lethalToken && lethalIndex >= 0) { hits[lethalIndex] = Refine(hits[lethalIndex], Plugin.Describe(report)); return; }
            // No match adds a new row, which may evict the oldest hit.
            Push(Plugin.Describe(report), report.damageInfo);
        }

        private static Hit Refine(Hit recorded, Hit death)
        {
            // True only when the recorded effect is a placeholder and the death report has a real
            // one.
            bool unknownEffect = UnknownEffect(recorded.Effect) && !UnknownEffect(death.Effect);
            // Source and diagnostics are replaced together with the effect upgrade so they come
            // from the same report.
            if ((recorded.Source == "Unknown source" || unknownEffect) && death.Source != "Unknown source") { recorded.Source = death.Source; recorded.Diagnostics = death.Diagnostics; }
            if (unknownEffect) recorded.Effect = death.Effect;
            if (recorded.Damage == "unknown") recorded.Damage = death.Damage;
            return recorded;
        }

        private static bool UnknownEffect(string effect)
        {
            return effect == "Hit (attack unknown)" || effect == "Damage over time (type unknown)";
        }

        internal void RecordClient(DamageDealtMessage message)
        {
            // A null DamageInfo means client rows can never be matched by reference in
            // RecordDeath.
            if (!Reported) Push(Plugin.DescribeClient(message), null);
        }

        private void Push(Hit hit, DamageInfo info)
        {
            hits[next] = hit; infos[next] = info;
            // Count stops at 3 while next keeps wrapping, so each new hit overwrites the oldest.
            next = (next + 1) % hits.Length; if (Count < hits.Length) Count++;
        }

        internal Hit Newest(int offset)
        {
            // Callers keep offset below Count; offset 0 is the newest hit.
            return hits[(next - 1 - offset + hits.Length) % hits.Length];
        }
    }

    /// <summary>
    /// The prefix runs whenever a SimpleChatMessage is turned into display text, letting each peer
    /// read report metadata first.
    /// </summary>
    [HarmonyPatch(typeof(SimpleChatMessage), "ConstructChatString")]
    internal static class HostReportPatch
    {
        private static void Prefix(SimpleChatMessage __instance)
        {
            // Null after OnDestroy, when no plugin state remains to update.
            if (Plugin.Instance == null) return;
            // Errors are caught and logged, and the void prefix lets the original method always
            // run, so chat display is unaffected.
            try { Plugin.Instance.ReceiveHostReport(__instance); }
            catch (Exception error) { Plugin.Instance.LogFailure("Could not read host report metadata", error); }
        }
    }
}
