/*
 * Keeps the local Valheim player from dying outright by holding them in a downed state whose
 * timers and rescue segments come from a RescueNetwork, and draws that state on screen. Awake
 * binds and validates the config, and Start installs the Harmony patches and the HUD, staying
 * inactive if a conflicting plugin is loaded or patching fails. InterceptDeath blocks a local
 * death and sends a Down request. Update then follows the synced phase each frame: it keeps the
 * downed pose, counts the give-up hold, or forces a real death once the phase is Dead. RescueHud
 * reads Plugin.Instance and its Net every LateUpdate, and ForceDeath and PendingDown are the flags
 * the two share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AttackRescue {
    /// <summary>
    /// Both dependencies are soft: if either plugin is installed BepInEx loads it before this one,
    /// but neither is required.
    /// </summary>
    [BepInPlugin(Id, "Attack Rescue", Version)]
    [BepInDependency("balrond.astafaraios.BalrondSecondChance", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(CaptainCompatibility.Id, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Id is also the Harmony instance id, so UnpatchSelf removes only the patches made under
        /// it.
        /// </summary>
        public const string Id = "local.valheim.attackrescue", Version = "1.0.5";
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// These private fields are read and written by reflection: m_isDead is cleared to cancel a
        /// death and set to force one, and m_currentAttack is stopped and nulled when the player
        /// falls.
        /// </summary>
        private static readonly FieldInfo DeadField = AccessTools.Field(typeof(Character), "m_isDead");
        private static readonly FieldInfo AttackField = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
        internal RescueNetwork Net;
        /// <summary>
        /// Active stays false until patching succeeds. PendingDown is true from sending Down until
        /// the next server state arrives. ForceDeath is true only while Update drives OnDeath, so
        /// InterceptDeath and Protected let that death through.
        /// </summary>
        internal bool Active, PendingDown, ForceDeath;
        internal string Notice;
        internal ConfigEntry<string> Language;
        internal ConfigEntry<float> UIScale;
        private ConfigEntry<float> resetSeconds, deathSeconds, refillDelaySeconds, refillDurationSeconds;
        private ConfigEntry<int> hitsPerBar;
        private Harmony harmony;
        private RescueHud hud;
        /// <summary>
        /// mustRelease makes the give-up key count only after it has been released once;
        /// deathAcknowledged limits DeathAck to one send until ResetLocal.
        /// </summary>
        private bool downedPose, deathAcknowledged, mustRelease;
        private float holdTime;
        /// <summary>
        /// Episode of the last fall reported as an external death, so ExternalDeath is sent once
        /// per fall, not every frame.
        /// </summary>
        private long externalDeathEpisode;
        /// <summary>
        /// Fraction of the three-second give-up hold; 1.5 s held gives 0.5, which the HUD draws as
        /// a 130-unit bar out of 260.
        /// </summary>
        internal float HoldProgress { get { return holdTime / 3f; } }

        /// <summary>
        /// Binds every setting and hooks each server value to ValidateConfig, then validates once
        /// so bad values already in the file are replaced before any Rules snapshot is taken.
        /// </summary>
        private void Awake() {
            Instance = this; Log = Logger;
            resetSeconds = Config.Bind("Server", "ResetAfterReviveSeconds", 600f, "Seconds alive after rescue before the next fall returns to one segment. Server authoritative; positive.");
            deathSeconds = Config.Bind("Server", "DownedDeathSeconds", 120f, "Seconds until a fallen player dies, including time offline. Server authoritative; positive.");
            hitsPerBar = Config.Bind("Server", "ReviveHitsPerBar", 3, "Effective direct player hits required per rescue segment. Positive integer; server authoritative.");
            refillDelaySeconds = Config.Bind("Server", "ReviveRefillDelaySeconds", 5f, "Seconds without an effective hit before ALL rescue segments refill. Positive; does not reset the death deadline.");
            refillDurationSeconds = Config.Bind("Server", "ReviveRefillDurationSeconds", 3f, "Time to refill an empty rescue gauge after the delay. Positive; server authoritative.");
            Language = Config.Bind("Client", "Language", "Auto", "Auto, Chinese, English, Russian, Portuguese_Brazilian, Spanish.");
            UIScale = Config.Bind("Client", "UIScale", 1f, new ConfigDescription("Rescue UI scale, multiplied by game GUI scale.", new AcceptableValueRange<float>(.5f, 2f)));
            resetSeconds.SettingChanged += ValidateConfig; deathSeconds.SettingChanged += ValidateConfig; hitsPerBar.SettingChanged += ValidateConfig;
            refillDelaySeconds.SettingChanged += ValidateConfig; refillDurationSeconds.SettingChanged += ValidateConfig;
            ValidateConfig(null, EventArgs.Empty);
            Net = new RescueNetwork();
        }
        private void Start() {
            // With the conflicting plugin present, no patches are installed; Notice makes OnGUI
            // show the conflict text and Active stays false.
            if (Chainloader.PluginInfos.ContainsKey("balrond.astafaraios.BalrondSecondChance")) {
                Notice = "conflict"; Logger.LogError("Attack Rescue disabled: remove BalrondSecondChance from this profile, then restart.");
                return;
            }
            try {
                harmony = new Harmony(Id);
                harmony.PatchAll(typeof(Plugin).Assembly);
                DownedInputGuard.Install(harmony);
                CaptainCompatibility.Install(harmony);
                Active = true; hud = gameObject.AddComponent<RescueHud>();
                Logger.LogInfo("Attack Rescue " + Version + " ready. Server and all clients must install the same version.");
            } catch (Exception exception) {
                // Removes any patches applied before the exception, so the game does not run with
                // only part of them.
                if (harmony != null) harmony.UnpatchSelf();
                Active = false; Notice = "error"; Logger.LogError("Patch installation failed: " + exception);
            }
        }
        /// <summary>
        /// Resets each invalid server setting to its default. Writing Value may raise
        /// SettingChanged and re-enter here, but the value is then valid, so the second pass
        /// changes nothing.
        /// </summary>
        private void ValidateConfig(object sender, EventArgs args) {
            Validate(resetSeconds, 600); Validate(deathSeconds, 120);
            Validate(refillDelaySeconds, 5); Validate(refillDurationSeconds, 3);
            if (hitsPerBar.Value <= 0) { Logger.LogWarning("ReviveHitsPerBar must be a positive integer; using 3"); hitsPerBar.Value = 3; }
        }
        private void Validate(ConfigEntry<float> entry, float fallback) {
            // The setting is kept only when Positive gives a result above zero; otherwise the
            // fallback is written back.
            if (RescueRules.Positive(entry.Value, -1) > 0) return;
            Logger.LogWarning(entry.Definition.Key + " must be finite and positive; using " + fallback); entry.Value = fallback;
        }
        /// <summary>
        /// Builds a new RescueRules from the current values on each call, so a later config change
        /// does not alter a snapshot already handed out.
        /// </summary>
        internal RescueRules Rules() { return new RescueRules { ResetSeconds = resetSeconds.Value, DeathSeconds = deathSeconds.Value,
            HitsPerBar = hitsPerBar.Value, RefillDelaySeconds = refillDelaySeconds.Value, RefillDurationSeconds = refillDurationSeconds.Value }; }
        /// <summary>
        /// "Auto" follows the game's selected language, and falls back to English while
        /// Localization is not yet created.
        /// </summary>
        internal string T(string key, params object[] args) {
            string language = Language.Value;
            if (string.Equals(language, "Auto", StringComparison.OrdinalIgnoreCase)) language = Localization.instance == null ? "English" : Localization.instance.GetSelectedLanguage();
            return Texts.Get(language, key, args); }

        /// <summary>
        /// mustRelease is set so a key still held from before does not start counting toward giving
        /// up.
        /// </summary>
        internal void ResetLocal() { PendingDown = false; downedPose = false; deathAcknowledged = false; holdTime = 0f; mustRelease = true; }
        /// <summary>
        /// The local player counts as downed as soon as a Down request is pending, before the
        /// server confirms it; other players count only by their synced phase.
        /// </summary>
        internal static bool Downed(Player p) { return Instance != null && Instance.Active && p != null &&
            (p == Player.m_localPlayer && Instance.PendingDown || Instance.Net.For(p) != null && Instance.Net.For(p).Phase == RescuePhase.Downed); }
        /// <summary>
        /// Applies only to the living local player. Before the network is bound, after it fails,
        /// while a Down is pending, or in any phase but Alive, the player is locked.
        /// </summary>
        internal static bool Locked(Player p) { return p != null && Instance != null && Instance.Active && p == Player.m_localPlayer &&
            !p.IsDead() && (!Instance.Net.Bound || Instance.Net.Failed || Instance.PendingDown ||
            Instance.Net.For(p) != null && Instance.Net.For(p).Phase != RescuePhase.Alive); }
        /// <summary>
        /// Always false during a forced death so that death is not blocked. Otherwise the player is
        /// protected while locked or while the synced ImmuneUntil is still later than Net.Now.
        /// </summary>
        internal static bool Protected(Player p) { if (p == null || Instance == null || !Instance.Active || Instance.ForceDeath) return false;
            var s = Instance.Net.For(p); return Locked(p) || s != null && s.ImmuneUntil > Instance.Net.Now; }
        /// <summary>
        /// Returns true to let a death proceed and false to cancel it. Deaths of other players, or
        /// of the local player while inactive or forcing, proceed; every other local death is
        /// cancelled here.
        /// </summary>
        internal bool InterceptDeath(Player p) {
            if (!Active || ForceDeath || p != Player.m_localPlayer) return true;
            RescueState rescueState = Net.For(p);
            // CaptainCompatibility gets the first chance only for a normal alive player at zero
            // health; if it prevents the death, no fall starts.
            if (Net.Bound && !Net.Failed && !PendingDown && rescueState != null && rescueState.Phase == RescuePhase.Alive && p.GetHealth() <= 0f &&
                CaptainCompatibility.TryPreventDeath(p)) {
                p.SetHealth(Mathf.Max(1f, p.GetHealth()));
                DeadField.SetValue(p, false);
                return false;
            }
            // Any other cancelled death leaves the player at 1 health and not dead, even when no
            // fall is requested below.
            p.SetHealth(1f); DeadField.SetValue(p, false);
            if (!Net.Bound || Net.Failed) return false;
            // A fall starts only from Alive, with immunity expired and no request pending. A
            // lethal hit during immunity just leaves 1 health, and repeated hits before the server
            // answers send only one Down.
            if (!PendingDown && rescueState != null && rescueState.Phase == RescuePhase.Alive && rescueState.ImmuneUntil <= Net.Now) { PendingDown = true; Net.Send(Request.Down); }
            return false; }
        /// <summary>
        /// Any incoming state answers the pending request, so PendingDown is cleared first.
        /// </summary>
        internal void StateChanged(RescueState before, RescueState after) {
            PendingDown = false; Player p = Player.m_localPlayer; if (p == null || p.IsDead()) return;
            if (after.Phase == RescuePhase.Alive && before != null && before.Phase == RescuePhase.Downed) {
                // A rescue restores 30% of max health with a floor of 1; a 200 max-health player
                // returns with 60.
                p.SetHealth(Mathf.Max(1f, p.GetMaxHealth() * .3f)); p.Message(MessageHud.MessageType.Center, T("revived")); StopDownedPose(p); }
            // The message shows only when segments drop from some to none while the player stays
            // Alive.
            if (before != null && before.Bars > 0 && after.Bars == 0 && after.Phase == RescuePhase.Alive)
                p.Message(MessageHud.MessageType.TopLeft, T("reset")); }

        private void Update() {
            // Net.Tick runs every frame while active, even without a local player; everything
            // after it needs a bound, working network and a synced state.
            if (!Active) return; Net.Tick(); Player p = Player.m_localPlayer; if (p == null || !Net.Bound || Net.Failed) return;
            RescueState s = Net.For(p); if (s == null) return;
            if (s.Phase == RescuePhase.Dead) {
                if (!p.IsDead()) {
                    // ForceDeath is raised so the patched paths let this death through, and the
                    // finally lowers it even if OnDeath throws.
                    StopDownedPose(p); ForceDeath = true;
                    try {
                        // An empty HitData is put in m_lastHit when none is set, before OnDeath
                        // runs.
                        if (AccessTools.Field(typeof(Character), "m_lastHit").GetValue(p) == null) AccessTools.Field(typeof(Character), "m_lastHit").SetValue(p, new HitData());
                        p.SetHealth(0f); DeadField.SetValue(p, true); p.OnDeath();
                    } finally { ForceDeath = false; } }
                // Acknowledged once, only after the player is really dead locally.
                if (p.IsDead() && !deathAcknowledged) { deathAcknowledged = true; Net.Send(Request.DeathAck); }
                return;
            }
            // A death the rescue did not cause ends the fall on the server, once per episode.
            if (p.IsDead() && s.Phase == RescuePhase.Downed) { if (externalDeathEpisode != s.Episode) { externalDeathEpisode = s.Episode; Net.Send(Request.ExternalDeath); } return; }
            if (Downed(p)) {
                // The downed setup runs once per fall: detach, drop doodad control, stop the
                // current attack, clear any old emote, then start "rest"; a refused emote does not rerun it.
                if (!downedPose) {
                    p.AttachStop(); p.StopDoodadControl();
                    Attack attack = AttackField.GetValue(p) as Attack;
                    if (attack != null) { AccessTools.Method(typeof(Attack), "Stop").Invoke(attack, null); AttackField.SetValue(p, null); }
                    StopDownedPose(p);
                    p.SetMoveDir(Vector3.zero); p.StopMovement(); p.StartEmote("rest", true); downedPose = true; mustRelease = true;
                }
                // Pins health at 1 and clears movement every downed frame, not only on entry.
                p.SetHealth(1f); p.SetMoveDir(Vector3.zero); p.StopMovement();
                // Releasing the key clears both the hold and mustRelease. A press counts only with
                // no menu, inventory or focused chat open, and any blocked frame starts the hold
                // over.
                bool pressed = DownedInputGuard.ReadSurrender();
                if (!pressed) { mustRelease = false; holdTime = 0f; }
                else if (!mustRelease && !Menu.IsVisible() && !InventoryGui.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus())) {
                    // Unscaled time keeps the hold at three real seconds whatever the time scale;
                    // reaching it sends GiveUp once and requires a new release before another
                    // hold.
                    holdTime += Time.unscaledDeltaTime; if (holdTime >= 3f) { Net.Send(Request.GiveUp); mustRelease = true; holdTime = 0f; }
                } else holdTime = 0f;
                return;
            }
            // Runs once after leaving the downed state, since StopDownedPose clears downedPose.
            if (downedPose) StopDownedPose(p);
        }
        /// <summary>
        /// Ends the rest emote on the network and locally. It clears the synced emote and bumps its
        /// id so the change reads as a new emote, calls UpdateEmote, then clears the sit and rest
        /// animator parameters and fires emote_stop. downedPose and holdTime are cleared even
        /// without a valid view.
        /// </summary>
        private void StopDownedPose(Player p) {
            ZNetView view = p.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) {
                ZDO zdo = view.GetZDO();
                zdo.Set(ZDOVars.s_emote, ""); zdo.Set(ZDOVars.s_emoteOneshot, false);
                zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID) + 1);
                AccessTools.Method(typeof(Player), "UpdateEmote").Invoke(p, null);
                Animator animator = (Animator)AccessTools.Field(typeof(Character), "m_animator").GetValue(p);
                if (animator) {
                    foreach (AnimatorControllerParameter parameter in animator.parameters) {
                        if (parameter.name != "emote_sit" && parameter.name != "emote_rest") continue;
                        if (parameter.type == AnimatorControllerParameterType.Bool) animator.SetBool(parameter.nameHash, false);
                        if (parameter.type == AnimatorControllerParameterType.Trigger) animator.ResetTrigger(parameter.nameHash);
                    }
                    animator.SetTrigger("emote_stop");
                }
            }
            downedPose = false; holdTime = 0f;
        }
        /// <summary>
        /// Unpatches and removes the HUD; Instance is cleared only if it still points at this
        /// plugin.
        /// </summary>
        private void OnDestroy() { Active = false; if (harmony != null) harmony.UnpatchSelf(); if (hud) Destroy(hud); if (Instance == this) Instance = null; }
        /// <summary>
        /// Notice holds a text key, translated through T each frame; the box is at most 850 wide
        /// and narrower on small screens.
        /// </summary>
        private void OnGUI() { if (Notice != null) GUI.Box(new Rect(20, 20, Mathf.Min(Screen.width - 40, 850), 65), T(Notice)); }
    }

    /// <summary>
    /// Draws the local downed gauge and status text near the lower middle of the screen, plus a
    /// smaller gauge over each other downed player within 100 units, from the synced rescue states.
    /// </summary>
    internal sealed class RescueHud : MonoBehaviour {
        /// <summary>
        /// One ring timer with three rescue segments; the arrays are fixed at three, matching the
        /// segments drawn.
        /// </summary>
        private sealed class Gauge {
            internal RectTransform Root;
            internal Image Timer;
            internal Text Name;
            internal Image[] Fill = new Image[3], Back = new Image[3];
        }
        private Canvas canvas;
        private RectTransform root;
        private Font font;
        private Sprite segment, ring;
        private Gauge self;
        private Text status, help, timer, giveup;
        private Image hold;
        private GameObject panel;
        private readonly List<UnityEngine.Object> assets = new List<UnityEngine.Object>();
        /// <summary>
        /// Remote gauges by player id, created on first sight and reused.
        /// </summary>
        private readonly Dictionary<long, Gauge> gauges = new Dictionary<long, Gauge>();
        private float nextCleanup;

        private void Awake() {
            // With a Null graphics device nothing can be drawn, so the HUD disables itself before
            // creating any objects.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) { enabled = false; return; }
            // The OS font list tries CJK-capable fonts first, so Chinese text can render.
            font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "Noto Sans CJK SC", "Arial", "Liberation Sans" }, 22);
            assets.Add(font);
            GameObject go = new GameObject("AttackRescueHUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            go.transform.SetParent(transform, false);
            canvas = go.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 100;
            root = go.GetComponent<RectTransform>();
            // Lays out against 1920×1080 with width and height weighted equally, so the gauge
            // keeps its proportions at other resolutions.
            var scaler = go.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = .5f;
            segment = MakeSprite(false); ring = MakeSprite(true); self = CreateGauge(root, 142);
            self.Root.anchorMin = self.Root.anchorMax = new Vector2(.5f, .28f); self.Name.gameObject.SetActive(false);
            panel = new GameObject("RescueText", typeof(RectTransform)); panel.transform.SetParent(root, false);
            RectTransform rect = panel.GetComponent<RectTransform>(); rect.anchorMin = rect.anchorMax = new Vector2(.5f, .28f); rect.sizeDelta = new Vector2(900, 300);
            status = Label(rect, 24, new Vector2(0, 98), new Vector2(880, 36));
            help = Label(rect, 21, new Vector2(0, -100), new Vector2(880, 35));
            timer = Label(rect, 20, new Vector2(0, -136), new Vector2(880, 32));
            giveup = Label(rect, 19, new Vector2(0, -176), new Vector2(880, 42));
            hold = Picture(rect, "GiveUpHold", null, new Color(.75f, .66f, .91f)); hold.rectTransform.anchoredPosition = new Vector2(0, -205); hold.rectTransform.sizeDelta = new Vector2(0, 3);
        }
        /// <summary>
        /// Draws a 256×256 white sprite procedurally. Each pixel's distance from the centre is
        /// scaled so the edge is 1, and its angle is measured clockwise from the top. The outer
        /// ring is the band 0.91–0.935; a segment is the band 0.60–0.82.
        /// </summary>
        private Sprite MakeSprite(bool outer) {
            Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false); texture.name = outer ? "AR_Original_TimerRing" : "AR_Original_RescueSegment";
            texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[256 * 256];
            for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++) {
                float nx = (x + .5f - 128f) / 128f, ny = (y + .5f - 128f) / 128f, distance = Mathf.Sqrt(nx * nx + ny * ny);
                float angle = Mathf.Atan2(nx, ny) * Mathf.Rad2Deg; if (angle < 0) angle += 360;
                float inner = outer ? .91f : .60f, max = outer ? .935f : .82f;
                float radial = Mathf.Min(distance - inner, max - distance);
                // The band edges fade over about one pixel, since one unit is 128 pixels; at
                // distance 0.71 in a segment, radial is 0.11, so alpha clamps to 1.
                float alpha = Mathf.Clamp01(radial * 128 + .5f);
                // Segments keep only the 6°–114° arc with soft ends, a 108° piece centred at 60°;
                // three pieces turned 120° apart leave 12° gaps.
                if (!outer) alpha *= Mathf.Clamp01(Mathf.Min(angle - 6f, 114f - angle) * 1.5f);
                // Segments brighten from 0.68 at the inner edge to 1 at the outer edge, while the
                // ring stays flat white; colours come from each Image's tint.
                float intensity = outer ? 1f : Mathf.Lerp(.68f, 1f, Mathf.InverseLerp(inner, max, distance));
                pixels[y * 256 + x] = new Color(intensity, intensity, intensity, alpha);
            }
            // Apply with makeNoLongerReadable drops the CPU copy of the pixels once uploaded.
            texture.SetPixels(pixels); texture.Apply(false, true);
            Sprite result = Sprite.Create(texture, new Rect(0, 0, 256, 256), new Vector2(.5f, .5f), 100);
            // Every generated texture and sprite is kept so OnDestroy can free them.
            assets.Add(texture); assets.Add(result); return result;
        }
        private Image Picture(Transform parent, string name, Sprite sprite, Color color) {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image)); go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>(); image.sprite = sprite; image.color = color; image.raycastTarget = false;
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(.5f, .5f); return image;
        }
        private Text Label(Transform parent, int size, Vector2 position, Vector2 bounds) {
            GameObject go = new GameObject("Label", typeof(RectTransform), typeof(Text), typeof(Shadow)); go.transform.SetParent(parent, false);
            Text text = go.GetComponent<Text>(); text.font = font; text.fontSize = size; text.alignment = TextAnchor.MiddleCenter;
            text.color = new Color(.94f, .92f, 1f); text.raycastTarget = false; text.supportRichText = false; text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.rectTransform.anchoredPosition = position; text.rectTransform.sizeDelta = bounds; go.GetComponent<Shadow>().effectColor = new Color(0, 0, 0, .9f);
            return text;
        }
        /// <summary>
        /// Children are added back to front, so the track sits under the timer, each segment's back
        /// sits under its fill, and the rune and name are drawn last.
        /// </summary>
        private Gauge CreateGauge(Transform parent, float size) {
            GameObject go = new GameObject("RescueGauge", typeof(RectTransform)); go.transform.SetParent(parent, false);
            Gauge result = new Gauge { Root = go.GetComponent<RectTransform>() };
            result.Root.sizeDelta = new Vector2(size, size);
            Image track = Picture(go.transform, "TimerTrack", ring, new Color(.16f, .14f, .22f, .95f)); track.rectTransform.sizeDelta = result.Root.sizeDelta;
            result.Timer = Picture(go.transform, "TimeRemaining", ring, new Color(.85f, .77f, 1f)); result.Timer.rectTransform.sizeDelta = result.Root.sizeDelta; Radial(result.Timer);
            for (int i = 0; i < 3; i++) {
                result.Back[i] = Picture(go.transform, "SegmentTrack" + i, segment, new Color(.18f, .13f, .25f, .95f));
                result.Fill[i] = Picture(go.transform, "SegmentRemaining" + i, segment, new Color(.66f, .35f, .96f));
                foreach (Image image in new[] { result.Back[i], result.Fill[i] }) {
                    image.rectTransform.sizeDelta = result.Root.sizeDelta;
                    // Segment i is turned by -120·i degrees, so the three pieces go round the ring
                    // at 120° steps.
                    image.rectTransform.localRotation = Quaternion.Euler(0, 0, -120 * i);
                }
                Radial(result.Fill[i]);
            }
            Image rune = Picture(go.transform, "RescueRune", null, new Color(.86f, .79f, 1f));
            rune.rectTransform.sizeDelta = new Vector2(size * .08f, size * .08f);
            rune.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
            result.Name = Label(go.transform, 17, new Vector2(0, size * .62f), new Vector2(350, 32));
            return result;
        }
        /// <summary>
        /// A radial fill from the top going clockwise uses the same angle measure as the sprite, so
        /// fillAmount lines up with the drawn arcs.
        /// </summary>
        private static void Radial(Image image) { image.type = Image.Type.Filled; image.fillMethod = Image.FillMethod.Radial360; image.fillOrigin = (int)Image.Origin360.Top; image.fillClockwise = true; }
        private void UpdateGauge(Gauge g, RescueState s) {
            // The timer fill is the share of DeathSeconds left and turns red at 15 seconds or
            // less.
            double time = Math.Max(0, s.Deadline - Plugin.Instance.Net.Now);
            g.Timer.fillAmount = (float)(time / s.Rules.DeathSeconds);
            g.Timer.color = time <= 15 ? new Color(1, .47f, .52f) : new Color(.85f, .77f, 1f);
            for (int i = 0; i < 3; i++) {
                g.Fill[i].enabled = g.Back[i].enabled = i < s.Bars;
                // Segments at or above Bars are hidden, and the highest visible index empties
                // first. With Bars 3, HitsPerBar 3 and progress 4, segment 2 is empty, segment 1
                // keeps 0.67 and segment 0 stays full.
                float remaining = 1f - Mathf.Clamp01((float)s.ProgressAt(Plugin.Instance.Net.Now) / s.Rules.HitsPerBar - (s.Bars - 1 - i));
                // Fill is mapped onto the visible 6°–114° arc; 0.67 gives (6 + 72)/360 ≈ 0.22, and
                // an empty segment is set to zero so the 6° start does not show.
                g.Fill[i].fillAmount = remaining <= 0 ? 0 : (6f + 108f * remaining) / 360f;
            }
        }
        private void LateUpdate() {
            if (canvas == null) return; Plugin p = Plugin.Instance; Player player = Player.m_localPlayer; canvas.enabled = player != null && p.Active;
            // The config scale is multiplied by the game's GuiScale, clamped to 0.5–2.
            if (!canvas.enabled) return; float scale = p.UIScale.Value * Mathf.Clamp(PlayerPrefs.GetFloat("GuiScale", 1f), .5f, 2f);
            self.Root.localScale = Vector3.one * scale; panel.transform.localScale = Vector3.one * scale;
            RescueState s = p.Net.For(player); bool local = s != null && s.Phase == RescuePhase.Downed && !player.IsDead();
            // The text panel also shows while the network is not bound, to display the sync
            // message in place of the downed text.
            self.Root.gameObject.SetActive(local); panel.SetActive(local || !p.Net.Bound);
            if (local) {
                UpdateGauge(self, s); status.text = p.T("down"); help.text = p.T("help"); timer.text = p.T("time", Math.Ceiling(Math.Max(0, s.Deadline - p.Net.Now)));
                giveup.text = p.T("giveup", Localization.instance.Localize("$KEY_Use"));
                hold.rectTransform.sizeDelta = new Vector2(260 * p.HoldProgress, 3);
            } else {
                status.text = p.T(p.Net.SyncDelayed ? "sync_delayed" : "sync"); help.text = p.Net.SyncDelayed ? p.T("version") : ""; timer.text = giveup.text = "";
                hold.rectTransform.sizeDelta = Vector2.zero;
            }
            Camera camera = Utils.GetMainCamera();
            // All remote gauges are hidden first and only those passing the checks below are shown
            // this frame.
            foreach (var gauge in gauges.Values) gauge.Root.gameObject.SetActive(false);
            if (camera != null) foreach (Player other in Player.GetAllPlayers()) {
                if (other == null || other == player || !Plugin.Downed(other) || Vector3.Distance(player.transform.position, other.transform.position) > 100) continue;
                Vector3 screenPoint = camera.WorldToScreenPoint(other.transform.position + Vector3.up * 2.1f);
                // z at or below zero means the point is behind the camera; points off screen are
                // skipped too.
                if (screenPoint.z <= 0 || screenPoint.x < 0 || screenPoint.x > Screen.width || screenPoint.y < 0 || screenPoint.y > Screen.height) continue;
                long id = other.GetPlayerID(); Gauge g;
                if (!gauges.TryGetValue(id, out g)) { g = CreateGauge(root, 72); gauges.Add(id, g); }
                // A null camera is passed because the canvas is a screen-space overlay.
                Vector2 point; RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screenPoint, null, out point); g.Root.anchoredPosition = point;
                g.Root.localScale = Vector3.one * scale; g.Root.gameObject.SetActive(true); g.Name.text = other.GetPlayerName(); UpdateGauge(g, p.Net.For(other));
            }
            // Every ten seconds, gauges not shown this frame are destroyed and removed, so ids of
            // players who left do not pile up.
            if (Time.unscaledTime > nextCleanup) {
                nextCleanup = Time.unscaledTime + 10; foreach (long id in gauges.Keys.ToArray()) if (!gauges[id].Root.gameObject.activeSelf) { Destroy(gauges[id].Root.gameObject); gauges.Remove(id); }
            }
        }
        /// <summary>
        /// Generated fonts, textures and sprites are destroyed by hand along with the canvas.
        /// </summary>
        private void OnDestroy() { if (canvas) Destroy(canvas.gameObject); foreach (UnityEngine.Object item in assets) if (item) Destroy(item); }
    }

    /// <summary>
    /// Holds one peer's connection state; Created records the real time when the object is built.
    /// </summary>
    internal sealed class Connection { internal ZNetPeer Peer; internal bool Verified; internal ZPackage PendingPeerInfo; internal long BoundId; internal ZDOID Character;
        internal long LastSequence; internal float Created = Time.realtimeSinceStartup, NextBindDiagnostic; }
}
