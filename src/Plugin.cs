/*
 * Runs a BepInEx plugin that regularly finds interactible scene objects and filters them by scope,
 * exclusion lists, local-player ownership and distance. It then attaches a JellyAnimator to the
 * outermost qualifying node of each hierarchy. Each frame, Update advances a shared phase and
 * publishes static values (stretch factor, axis, phase, on/off flags) for the animators to read,
 * and a timer triggers Scan every ScanInterval seconds while the mod is enabled. An IMGUI panel
 * edits the config entries directly. Its preset buttons change speed and stretch, then play an MP3
 * through a coroutine that loads it with UnityWebRequest and retries once via a temp copy. Awake
 * must run first, because it binds every config entry and creates the audio source that the other
 * methods use.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace JellyInteractMod
{
    [BepInPlugin(Guid, "A-Drink-with-Friends", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches this
        /// instance applied.
        /// </summary>
        public const string Guid = "com.peaks.jellyinteract";
        /// <summary>
        /// Assigned to this component in Awake.
        /// </summary>
        public static Plugin Instance;
        /// <summary>
        /// Hides the base Logger property with a field that Awake fills from base.Logger, so the
        /// rest of the class logs through it.
        /// </summary>
        internal new BepInEx.Logging.ManualLogSource Logger;
        private Harmony _harmony;

        // ============ config ============
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Polled with Input.GetKeyDown in Update, so one press flips Enabled once.
        /// </summary>
        internal static ConfigEntry<KeyCode> ToggleKey;
        /// <summary>
        /// Polled in Update; each press flips PanelVisible.
        /// </summary>
        internal static ConfigEntry<KeyCode> PanelKey;

        /// <summary>
        /// Copied into RotationEnabled every frame by Update.
        /// </summary>
        internal static ConfigEntry<bool> EnableRotation;
        /// <summary>
        /// Copied into StretchEnabled every frame by Update.
        /// </summary>
        internal static ConfigEntry<bool> EnableStretch;

        /// <summary>A full rotation + a full stretch cycle take the same time.</summary>
        internal static ConfigEntry<float> CycleSeconds;

        /// <summary>1 = squash/stretch vertically by ±15 %. Higher = wilder.</summary>
        internal static ConfigEntry<float> StretchMultiplier;

        /// <summary>Full turns performed per cycle.</summary>
        internal static ConfigEntry<float> RotationTurnsPerCycle;

        /// <summary>How many stretch doubles happen per cycle.</summary>
        internal static ConfigEntry<float> StretchPerRotation;

        /// <summary>
        /// Update treats any value other than "Local" (case-insensitive) as world space.
        /// </summary>
        internal static ConfigEntry<string> AxisSpace;
        /// <summary>
        /// Parsed by ParseAxis on every animating frame; an unknown value falls back to the
        /// vertical axis.
        /// </summary>
        internal static ConfigEntry<string> RotationAxis;

        /// <summary>
        /// The scope flags below are read by ShouldAffect during each Scan, so a change takes
        /// effect on the next scan.
        /// </summary>
        internal static ConfigEntry<bool> AffectItems;
        internal static ConfigEntry<bool> AffectCharacters;
        /// <summary>Characters normally only stretch; this also spins them.</summary>
        internal static ConfigEntry<bool> RotateCharacters;
        /// <summary>
        /// Only checked for character interactibles whose Character reports IsLocal.
        /// </summary>
        internal static ConfigEntry<bool> AffectLocalPlayer;
        /// <summary>AI characters. Off by default: they carry colliders on their bones, so animating their model moves those colliders too.</summary>
        internal static ConfigEntry<bool> AffectBots;
        /// <summary>
        /// Applies to any IInteractible that is neither a CharacterInteractible nor an Item.
        /// </summary>
        internal static ConfigEntry<bool> AffectOtherInteractibles;
        /// <summary>
        /// When off, any Item whose itemState is not Ground is out of scope.
        /// </summary>
        internal static ConfigEntry<bool> AffectHeldItems;
        /// <summary>Comma separated <b>component type</b> names to leave untouched.
      /// Matched as a substring against the component's type name, e.g. "Backpack" blocks Backpack and BackpackOnBackVisuals.</summary>
        internal static ConfigEntry<string> ExcludeTypes;
        /// <summary>Comma separated <b>GameObject</b> names to leave untouched, e.g. "Clock,Tower,CampFire".
      /// Matched exactly or as a prefix followed by a separator (case insensitive), so "Rock" does not match "Rocket".</summary>
        internal static ConfigEntry<string> ExcludeNames;
        internal static ConfigEntry<bool> ProtectColliders;
        /// <summary>
        /// A value of 0 disables the range check; otherwise Scan compares squared distances against
        /// MaxDistance squared.
        /// </summary>
        internal static ConfigEntry<float> MaxDistance;
        /// <summary>
        /// Update enforces a floor of 0.25 s regardless of the stored value.
        /// </summary>
        internal static ConfigEntry<float> ScanInterval;

        /// <summary>
        /// Gates LogDiagnose; when off, no SKIP, FOLLOW or report lines are written.
        /// </summary>
        internal static ConfigEntry<bool> Diagnose;

        /// <summary>Only print diagnose lines whose target name contains one of these comma separated tokens. Empty = print everything (budget capped).</summary>
        internal static ConfigEntry<string> DiagnoseFilter;

        // ============ music ============
        internal static ConfigEntry<string> MusicFolder;
        /// <summary>
        /// Checked by PlayMusic before loading. Turning it off in the panel also calls StopMusic.
        /// </summary>
        internal static ConfigEntry<bool> MusicEnabled;
        /// <summary>
        /// Copied onto the audio source when a clip starts, and immediately when the panel toggle
        /// changes.
        /// </summary>
        internal static ConfigEntry<bool> LoopMusic;        // default OFF: play once and stop

        /// <summary>
        /// The preset entries are passed to ApplyPreset, which clamps cycle to 0.1–60 s and stretch
        /// to 0–3 before storing them.
        /// </summary>
        internal static ConfigEntry<string> Preset1Name;
        internal static ConfigEntry<string> Preset1File;
        internal static ConfigEntry<float> Preset1Cycle;
        internal static ConfigEntry<float> Preset1Stretch;

        internal static ConfigEntry<string> Preset2Name;
        internal static ConfigEntry<string> Preset2File;
        internal static ConfigEntry<float> Preset2Cycle;
        internal static ConfigEntry<float> Preset2Stretch;

        // ============ runtime ============
        /// <summary>Static state read each frame by JellyAnimator.</summary>
        internal static bool RotationEnabled = true;
        /// <summary>
        /// Mirrors EnableStretch; refreshed at the start of every Update.
        /// </summary>
        internal static bool StretchEnabled = true;
        /// <summary>
        /// True unless AxisSpace is "Local".
        /// </summary>
        internal static bool WorldSpace = true;
        /// <summary>
        /// Example: amp 0.15 at phase 0.25 gives 1.15, and at phase 0.75 gives 0.85.
        /// </summary>
        internal static float StretchValue = 1f;                              // current local Y scale factor
        /// <summary>
        /// Normalized axis from ParseAxis, refreshed only while enabled.
        /// </summary>
        internal static Vector3 AxisValue = Vector3.up;
        /// <summary>
        /// True on frames where Enabled is on. When it is false, StretchValue, PhaseValue and
        /// AxisValue keep their last values.
        /// </summary>
        internal static bool Animating;
        /// <summary>
        /// Copied from _phase, which grows by deltaTime/cycle each frame and is reset only past
        /// 1e6, so each whole unit equals one cycle.
        /// </summary>
        internal static float PhaseValue;                              // 0..1 over one full cycle
        /// <summary>
        /// Set from OpenPanelOnStart in Awake, then flipped by PanelKey or cleared by the Close
        /// button.
        /// </summary>
        internal static bool PanelVisible;

        /// <summary>
        /// Scaled by StretchMultiplier; Update clamps the product to 0.9, so StretchValue never
        /// reaches 0 or below.
        /// </summary>
        private const float BaseAmplitude = 0.15f;                              // ±15 %

        /// <summary>
        /// Running phase in cycles, advanced only while Enabled is on.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Seconds since the last scan; it keeps counting while disabled, but Scan runs only when
        /// enabled.
        /// </summary>
        private float _scanTimer;
        /// <summary>
        /// Counts printed diagnose lines. Only unfiltered output stops at 400; filtered lines still
        /// add to the count but ignore the cap.
        /// </summary>
        private int _diagnoseBudget;

        // GUI
        private Rect _panelRect = new Rect(120f, 120f, 430f, 470f);
        /// <summary>
        /// Built lazily by InitStyles on the first OnGUI call, because GUI.skin is only usable
        /// inside OnGUI.
        /// </summary>
        private GUIStyle _bgStyle, _btnStyle, _lblStyle, _titleStyle, _hintStyle, _fieldStyle;
        /// <summary>
        /// 1×1 solid-colour textures used as backgrounds; MakeTex destroys the previous one on a
        /// rebuild.
        /// </summary>
        private Texture2D _texBg, _texBtn, _texBtnHover;
        private bool _stylesReady;

        /// <summary>
        /// Text shown in the seconds-per-cycle field. It starts null, so the first draw fills it
        /// from CycleSeconds.
        /// </summary>
        private string _speedText;
        /// <summary>
        /// The CycleSeconds value that _speedText was last formatted for. When the two differ,
        /// SliderWithInput reformats the text.
        /// </summary>
        private float _speedTextFor = float.NaN;

        // music
        private AudioSource _audio;
        /// <summary>
        /// Handle to the running LoadAndPlay coroutine, kept so PlayMusic and StopMusic can cancel
        /// a load still in progress.
        /// </summary>
        private Coroutine _musicRoutine;
        // whether the local character existed last frame, so leaving a level can stop the music
        private bool _wasInLevel;

        /// <summary>
        /// Binds the general entries, applies the Harmony patches and creates the music source,
        /// then binds the remaining config sections. Update and OnGUI depend on all of these being
        /// non-null.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;

            // Config.Bind returns the stored value from the plugin's config file when one exists;
            // otherwise it uses the default given here.
            Enabled = Config.Bind("1.General", "Enabled", true, "总开关：开启后所有可交互模型的旋转 / 伸缩生效。");
            ToggleKey = Config.Bind("1.General", "ToggleKey", KeyCode.O, "游戏内快速切换总开关的按键。");
            PanelKey = Config.Bind("1.General", "PanelKey", KeyCode.F7, "打开 / 关闭测试面板的按键。");
            // Only the current value is read; the entry itself is not kept, so later panel toggles
            // are not written back to it.
            PanelVisible = Config.Bind("1.General", "OpenPanelOnStart", false, "启动时直接打开测试面板（游戏内也可以按 PanelKey 打开）。").Value;

            _harmony = new Harmony(Guid);
            // A failed patch is logged as a warning and loading continues without it.
            try { _harmony.PatchAll(typeof(CursorPatcher)); }
            catch (Exception e) { Logger.LogWarning("[Jelly] cursor patch failed: " + e.Message); }

            var go = new GameObject("JellyInteractMusic");
            // Kept across scene loads so music can keep playing; Update stops it when the local
            // character disappears.
            DontDestroyOnLoad(go);
            _audio = go.AddComponent<AudioSource>();
            // The source stays idle until LoadAndPlay assigns a clip and calls Play.
            _audio.playOnAwake = false;
            _audio.loop = false; // default: play once
            _audio.volume = 0.7f;

            // ---- animation ----
            EnableRotation = Config.Bind("2.Animation", "EnableRotation", true, "是否旋转。");
            EnableStretch = Config.Bind("2.Animation", "EnableStretch", true, "是否伸缩。");
            // The range restricts what the entry accepts; Update still clamps the value again
            // before dividing by it.
            CycleSeconds = Config.Bind("2.Animation", "CycleSeconds", 2.000f,
                new ConfigDescription("旋转与伸缩共用一个速度：这就是「转一圈 + 伸缩一次」所需的秒数，越小越快。",
                    new AcceptableValueRange<float>(0.1f, 60f)));
            StretchMultiplier = Config.Bind("2.Animation", "StretchMultiplier", 1.0f,
                new ConfigDescription("伸缩倍率：1 = 高度在 ±15% 之间弹，倍率越高幅度越大。",
                    new AcceptableValueRange<float>(0f, 3f)));
            RotationTurnsPerCycle = Config.Bind("2.Animation", "RotationTurnsPerCycle", 1.0f,
                new ConfigDescription("每个周期旋转多少圈。", new AcceptableValueRange<float>(0.05f, 10f)));
            StretchPerRotation = Config.Bind("2.Animation", "StretchPerRotation", 1.0f,
                new ConfigDescription("每个周期做几次伸缩。", new AcceptableValueRange<float>(0.05f, 10f)));
            // AcceptableValueList limits the entry to the listed strings.
            AxisSpace = Config.Bind("2.Animation", "AxisSpace", "World",
                new ConfigDescription("旋转/拉伸的参考系。World = 绕世界竖直轴原地自转、沿世界竖直方向上下弹（推荐，物体在地上翻滚过也不会变成横着转）；Local = 绕模型自身的竖直轴。",
                    new AcceptableValueList<string>("World", "Local")));
            RotationAxis = Config.Bind("2.Animation", "RotationAxis", "Y",
                new ConfigDescription("旋转轴（仅 AxisSpace=World 时有效）：Y = 绕竖直轴自转，X / Z = 翻滚，XY = 斜轴。",
                    new AcceptableValueList<string>("Y", "X", "Z", "XY")));

            // ---- scope / safety ----
            AffectItems = Config.Bind("3.Scope", "AffectItems", true, "让道具（Item）动起来。");
            AffectCharacters = Config.Bind("3.Scope", "AffectCharacters", true, "让其他玩家的角色模型参与。关闭后角色完全不动；开启后角色默认【只伸缩、不旋转】（旋转会连带骨骼上的碰撞体和手持物，观感也很诡异）。");
            RotateCharacters = Config.Bind("3.Scope", "RotateCharacters", false, "角色是否也要旋转。默认关闭：角色只做上下 Q 弹伸缩。开启后角色会和道具一样自转，注意这会影响角色身上的碰撞体。");
            AffectLocalPlayer = Config.Bind("3.Scope", "AffectLocalPlayer", false, "让本地玩家自己的模型也动。【强烈建议保持关闭】本地玩家的模型和第一人称摄像机绑在一起，旋转模型会把视角一起转走，导致完全没法正常行走。");
            AffectBots = Config.Bind("3.Scope", "AffectBots", false, "是否也旋转 AI 角色（蘑菇僵尸、童军领队迈尔斯等）。【建议保持关闭】它们的骨骼上挂着碰撞体，旋转会连带移动碰撞体，导致它们走路、攻击、寻路全部异常。");
            AffectOtherInteractibles = Config.Bind("3.Scope", "AffectOtherInteractibles", true, "让其余可交互物动起来（篝火、行李等）。");
            AffectHeldItems = Config.Bind("3.Scope", "AffectHeldItems", false, "手持 / 背包里的道具是否还要【单独】旋转拉伸。推荐关闭：它们的坐标本来就被游戏每帧绑在角色身上，关闭后会跟着角色一起动。");
            // Substring match against type names, so "Scoutmaster" also catches any type whose
            // name contains it.
            ExcludeTypes = Config.Bind("3.Scope", "ExcludeTypes",
                "RopeSegment,JungleVine,ClimbHandle,TriggerOnInteract,Scoutmaster",
                "按【组件类型名】排除，逗号分隔，包含匹配。会同时比对可交互组件本身和对象上挂着的其它组件。默认排除：可攀爬可通行的机关（绳索 / 藤蔓 / 攀爬把手 / 交互触发器），以及童军领队 Scoutmaster。注意这里不再排除背包，否则火箭背包就不会动了。");
            // Matched by IsExcludedName, so "Rock" excludes "Rock" and "Rock (3)" but not
            // "Rocket".
            ExcludeNames = Config.Bind("3.Scope", "ExcludeNames",
                "Bridge,Clock,Tower,Bot Character,BingBong,Frog,EarlyBird,Early Bird,Snowball,Rock,Stone,ScoutsHonor,BookOfBones",
                "按【对象名】排除，逗号分隔，【词边界前缀匹配】。默认排除桥、钟塔这类大型结构，全部 AI 角色（Bot Character），宾邦、青蛙、早起虫儿、雪球、石头、童军的荣耀，以及骸骨之书 BookOfBones。");
            ProtectColliders = Config.Bind("4.Safety", "ProtectColliders", true,
                "物理保护：只要节点的子树里存在碰撞体，就改用代理渲染器（或放弃该节点），保证碰撞体绝不会被移动或缩放。强烈建议保持开启。");
            // The default of 0 means every in-scope interactible is animated regardless of
            // distance.
            MaxDistance = Config.Bind("4.Safety", "MaxDistance", 0f,
                new ConfigDescription("只处理离玩家这个距离以内的可交互物；0 = 不限距离（默认，全局生效）。",
                    new AcceptableValueRange<float>(0f, 1000f)));
            // Lower values react faster to spawned or picked-up objects, but each scan walks every
            // active MonoBehaviour.
            ScanInterval = Config.Bind("4.Safety", "ScanInterval", 2.0f,
                new ConfigDescription("扫描场景中可交互物的间隔秒数。",
                    new AcceptableValueRange<float>(0.25f, 30f)));

            Diagnose = Config.Bind("5.Debug", "Diagnose", false, "把每个可交互物的渲染节点结构写进 BepInEx 日志（排查用）。");
            // Tokens are matched anywhere in the diagnose message, case-insensitive, by
            // LogDiagnose.
            DiagnoseFilter = Config.Bind("5.Debug", "DiagnoseFilter", "", "诊断输出过滤：只打印对象名以它开头的条目（例如 Rocket / Scout）。留空则打印全部，但受条数上限限制；填了过滤词就不受上限限制。");

            // ---- music ----
            MusicFolder = Config.Bind("6.Music", "MusicFolder", "",
                "音乐文件夹路径。留空 = 使用插件目录下的 music 文件夹（推荐，随 mod 一起分发）。");
            LoopMusic = Config.Bind("6.Music", "LoopMusic", false, "播放一遍后是否循环。默认关闭：放完就停。");
            MusicEnabled = Config.Bind("6.Music", "MusicEnabled", true,
                "音乐总开关。关掉会立刻停止正在播放的音乐，并且按预设时只改参数不放歌。");

            Preset1Name = Config.Bind("6.Music", "Preset1Name", "朋友的酒", "第一个预设按钮上显示的名字（只影响面板上显示的文字）。");
            // Looked up first in MusicFolder, then in the music folder next to the plugin DLL.
            Preset1File = Config.Bind("6.Music", "Preset1File", "A Drink with Friends.mp3",
                "第一个预设播放的文件名（放在音乐文件夹里）。用纯英文名可以避开中文路径的编码问题。");
            Preset1Cycle = Config.Bind("6.Music", "Preset1Cycle", 0.463f, "第一个预设的一圈秒数。");
            Preset1Stretch = Config.Bind("6.Music", "Preset1Stretch", 2.5f, "第一个预设的伸缩倍率。");

            Preset2Name = Config.Bind("6.Music", "Preset2Name", "Funky Town", "第二个预设按钮上显示的名字。");
            Preset2File = Config.Bind("6.Music", "Preset2File", "Funky Town .mp3", "第二个预设播放的文件名（放在音乐文件夹里）。");
            Preset2Cycle = Config.Bind("6.Music", "Preset2Cycle", 1.0f, "第二个预设的一圈秒数。");
            Preset2Stretch = Config.Bind("6.Music", "Preset2Stretch", 1.5f, "第二个预设的伸缩倍率。");

            Logger.LogInfo("[Jelly] JellyInteract v1.5.6 loaded  (P Y D J = 测试面板)");
        }

        // ============ update ============
        private void Update()
        {
            // Key handling runs before the Enabled check, so the keys still work while the mod is
            // off.
            if (Input.GetKeyDown(PanelKey.Value))
            {
                PanelVisible = !PanelVisible;
                Logger.LogInfo("[Jelly] panel " + (PanelVisible ? "open" : "closed"));
            }
            if (Input.GetKeyDown(ToggleKey.Value))
            {
                Enabled.Value = !Enabled.Value;
                Logger.LogInfo("[Jelly] " + (Enabled.Value ? "ON" : "OFF"));
            }

            // Leaving a level (the local character disappears) stops any music still playing on our source.
            bool inLevel = Character.localCharacter != null;
            // Fires only on the frame the local character goes from present to absent, and only if
            // something is playing.
            if (_wasInLevel && !inLevel && _audio != null && _audio.isPlaying)
            {
                StopMusic();
                Logger.LogInfo("[Jelly] left the level, music stopped");
            }
            _wasInLevel = inLevel;

            RotationEnabled = EnableRotation.Value;
            StretchEnabled = EnableStretch.Value;
            // OrdinalIgnoreCase, so "local" and "LOCAL" also select local space.
            WorldSpace = !string.Equals(AxisSpace.Value, "Local", StringComparison.OrdinalIgnoreCase);

            if (Enabled.Value)
            {
                // The lower bound prevents division by zero. Example: with 2 s, each second adds
                // 0.5 to _phase.
                float cycle = Mathf.Clamp(CycleSeconds.Value, 0.05f, 600f);
                _phase += Time.deltaTime / cycle;
                // Resetting keeps _phase in a range where small deltaTime steps still change a
                // float.
                if (_phase > 1e6f) _phase = 0f;

                // Rotation and squash/stretch share the SAME period: by default one full rotation plus
                // one full jelly stretch per CycleSeconds.
                float amp = Mathf.Clamp(BaseAmplitude * Mathf.Max(0f, StretchMultiplier.Value), 0f, 0.9f);
                // The floor stops a zero or negative setting from freezing or reversing the
                // stretch wave.
                float stretchFreq = Mathf.Max(0.05f, StretchPerRotation.Value);
                PhaseValue = _phase;
                //   scale.y = (1 + amp·sin(2π·f·phase)), f = StretchPerRotation
                StretchValue = 1f + amp * Mathf.Sin(_phase * (2f * Mathf.PI) * stretchFreq);

                AxisValue = ParseAxis(RotationAxis.Value);
                Animating = true;
            }
            else
            {
                Animating = false;
            }

            _scanTimer += Time.deltaTime;
            // The timer resets whether or not Scan runs, so re-enabling waits up to one interval
            // before the next scan.
            if (_scanTimer >= Mathf.Max(0.25f, ScanInterval.Value))
            {
                _scanTimer = 0f;
                if (Enabled.Value) Scan();
            }

        }

        // ============ scanning ============
        private static Vector3 ParseAxis(string s)
        {
            // A null or empty value yields the vertical axis, the same as "Y".
            if (string.IsNullOrEmpty(s)) return Vector3.up;
            switch (s.Trim().ToUpperInvariant())
            {
                case "X": return Vector3.right;
                case "Z": return Vector3.forward;
                // Normalizing gives about (0.707, 0.707, 0), so the axis stays unit length.
                case "XY": return new Vector3(1f, 1f, 0f).normalized;
                default: return Vector3.up;
            }
        }

        /// <summary>
        /// One scan pass: drops animators from objects that are now out of scope, collects the
        /// remaining targets, and attaches or removes animators so only the outermost target in
        /// each hierarchy animates.
        /// </summary>
        private void Scan()
        {
            // Without a local character there is no centre point or level, so nothing changes.
            if (!Character.localCharacter) return;

            MonoBehaviour[] all;
            // Inactive objects are excluded, and no sort order is requested.
            try { all = FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude, FindObjectsSortMode.None); }
            catch (Exception e) { Logger.LogWarning("[Jelly] scan failed: " + e.Message); return; }

            Camera cam = Camera.main;
            // Distances are measured from the main camera when there is one, otherwise from the
            // local character.
            Vector3 center = cam != null ? cam.transform.position : Character.localCharacter.transform.position;
            float maxDist = MaxDistance.Value;
            float maxDistSq = maxDist > 0 ? maxDist * maxDist : 0f;

            // Each of these is null when its config string has no non-blank tokens, which disables
            // that exclusion.
            List<string> types = ParseList(ExcludeTypes.Value);
            List<string> names = ParseList(ExcludeNames.Value);

            // Collect every matching target first, then apply the animator from the OUTERMOST node inward.
            // After sorting by hierarchy depth, a target whose ancestor already has an animator is left to
            // follow that ancestor instead of being animated itself.
            var targets = new List<MonoBehaviour>(64);
            int dropped = 0;

            for (int i = 0; i < all.Length; i++)
            {
                MonoBehaviour mb = all[i];
                // Skips destroyed entries and this mod's own animators.
                if (mb == null || mb is JellyAnimator) continue;
                if (!(mb is IInteractible)) continue;

                GameObject go = mb.gameObject;

                // Checks run in this order, and the first failing one names the reason, so an
                // out-of-scope excluded type logs "scope".
                string reason = null;
                if (!ShouldAffect(mb)) reason = "scope";
                else if (IsExcludedType(mb, types)) reason = "type";
                else if (IsExcludedName(go.name, names)) reason = "name";
                else if (IsUnderLocalPlayer(go.transform)) reason = "localplayer";

                if (reason != null)
                {
                    // Removing an existing animator stops an object that was animated on an
                    // earlier scan and no longer qualifies.
                    if (DropAnimator(go)) dropped++;
                    LogDiagnose("SKIP " + go.name + " :: " + mb.GetType().Name + " reason=" + reason);
                    continue;
                }

                // Only reached when no exclusion applies; skipped entirely when MaxDistance is 0.
                if (maxDistSq > 0f && (go.transform.position - center).sqrMagnitude > maxDistSq)
                {
                    if (DropAnimator(go)) dropped++;
                    LogDiagnose("SKIP " + go.name + " :: out of range");
                    continue;
                }

                targets.Add(mb);
            }

            // outermost first
            targets.Sort((a, b) => HierarchyDepth(a.transform).CompareTo(HierarchyDepth(b.transform)));

            int created = 0, follows = 0;
            foreach (MonoBehaviour mb in targets)
            {
                GameObject go = mb.gameObject;
                JellyAnimator existing = go.GetComponent<JellyAnimator>();
                // Starts from the parent, so the object's own animator is not counted as an
                // ancestor.
                JellyAnimator outer = FindAncestorAnimator(go.transform.parent);

                // Objects that already have an animator are never rebuilt; they are either kept or
                // removed here.
                if (existing != null)
                {
                    // it was animated before a parent got its own animator -> bow out (BackpackOnBackVisuals keeps its own)
                    if (outer != null && !(mb is BackpackOnBackVisuals)) { Destroy(existing); dropped++; }
                    continue;
                }

                // Example: an item nested under an animated object is counted as FOLLOW and gets
                // no animator of its own.
                if (!(mb is BackpackOnBackVisuals) && outer != null)
                {
                    // A target whose parent is animated is left to ride along; BackpackOnBackVisuals always gets its own animator.
                    follows++;
                    LogDiagnose("FOLLOW " + go.name + " :: " + mb.GetType().Name + " follows parent");
                    continue;
                }

                JellyAnimator anim = go.AddComponent<JellyAnimator>();
                // Build returning false means the target could not be set up, so the empty
                // component is removed again.
                if (anim.Build(mb))
                {
                    created++;
                    // if a child target already got an animator earlier in this scan, hand the baton to this outer one
                    foreach (JellyAnimator child in go.GetComponentsInChildren<JellyAnimator>(true))
                    {
                        if (child != null && child != anim) Destroy(child);
                    }
                    LogDiagnose(go.name + " :: " + anim.Report);
                }
                else
                {
                    Destroy(anim);
                }
            }

            // Logs a summary only when something was created, followed or dropped, so idle scans
            // stay quiet.
            if (created > 0 || follows > 0 || dropped > 0)
                Logger.LogInfo(string.Format("[Jelly] scan: {0} targets ({1} behaviours), {2} new, {3} follow parent, {4} dropped",
                    targets.Count, all.Length, created, follows, dropped));
        }

        /// <summary>
        /// Returns true only when an animator was found and queued for destruction, which Scan
        /// counts as dropped.
        /// </summary>
        private static bool DropAnimator(GameObject go)
        {
            JellyAnimator anim = go.GetComponent<JellyAnimator>();
            if (anim == null) return false;
            Destroy(anim);
            return true;
        }

        /// <summary>
        /// Writes a diagnose line subject to the Diagnose switch, the filter tokens and the budget.
        /// </summary>
        private void LogDiagnose(string msg)
        {
            if (!Diagnose.Value) return;

            string filter = DiagnoseFilter.Value;
            if (!string.IsNullOrEmpty(filter))
            {
                bool any = false;
                foreach (string t in filter.Split(','))
                {
                    string tok = t.Trim();
                    // Example: filter "Rocket, Scout" prints any message containing either token,
                    // in any case.
                    if (tok.Length > 0 && msg.IndexOf(tok, StringComparison.OrdinalIgnoreCase) >= 0) { any = true; break; }
                }
                // A message that matches no token is not counted against the budget either.
                if (!any) return; // filtered out, don't even count it
            }
            else
            {
                // The budget never resets, so once 400 unfiltered lines are printed, only filtered
                // output appears for the rest of the session.
                if (_diagnoseBudget >= 400) return; // unfiltered spam guard
            }

            _diagnoseBudget++;
            Logger.LogInfo("[Jelly] " + msg);
        }

        /// <summary>
        /// Splits a comma list into trimmed, non-empty tokens. Example: " a, ,b " gives ["a","b"];
        /// blank input or all-blank tokens give null.
        /// </summary>
        private static List<string> ParseList(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var list = new List<string>();
            foreach (string t in raw.Split(','))
            {
                string tok = t.Trim();
                if (tok.Length > 0) list.Add(tok);
            }
            return list.Count > 0 ? list : null;
        }

        /// <summary>True if the component's type name (or the host object's type names) match one of the excluded type keywords.</summary>
        private static bool IsExcludedType(MonoBehaviour mb, List<string> types)
        {
            // A null list comes from ParseList when nothing is configured, so nothing is excluded.
            if (types == null) return false;
            if (MatchesAny(mb.GetType().Name, types)) return true;
            // The component list includes mb itself and any sibling components, so a sibling type
            // alone can exclude the object.
            Component[] comps = mb.gameObject.GetComponents<Component>();
            for (int i = 0; i < comps.Length; i++)
            {
                // Null entries in the component array are skipped rather than dereferenced.
                if (comps[i] == null) continue;
                if (MatchesAny(comps[i].GetType().Name, types)) return true;
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive substring test. Example: key "Backpack" matches
        /// "BackpackOnBackVisuals".
        /// </summary>
        private static bool MatchesAny(string name, List<string> keys)
        {
            if (string.IsNullOrEmpty(name) || keys == null) return false;
            for (int i = 0; i < keys.Count; i++)
                if (name.IndexOf(keys[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>Exact or prefix match so short names like "Rock" do NOT swallow "Rocket".</summary>
        private static bool IsExcludedName(string name, List<string> names)
        {
            if (names == null || string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < names.Count; i++)
            {
                string key = names[i];
                if (key.Length == 0) continue;
                // A whole-name match, ignoring case, excludes immediately.
                if (name.Equals(key, StringComparison.OrdinalIgnoreCase)) return true;
                // A prefix only counts when a separator follows it, e.g. "Clock (1)" or "Tower_02".
                if (name.Length > key.Length && name.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                {
                    // Example: key "Clock" matches "Clock (1)" because '(' is at index 5, but not
                    // "Clocks" because 's' is not a separator.
                    char next = name[key.Length];
                    if (next == ' ' || next == '(' || next == '_' || next == '-' || next == '.')
                        return true;
                }
            }
            return false;
        }

        /// <summary>Number of ancestors above the transform, used to process outermost targets first.</summary>
        private static int HierarchyDepth(Transform t)
        {
            int d = 0;
            while (t.parent != null) { d++; t = t.parent; }
            return d;
        }

        /// <summary>Nearest ancestor that already carries a JellyAnimator, or null. Bounded walk, never leaves the object's tree.</summary>
        private static JellyAnimator FindAncestorAnimator(Transform t)
        {
            // Caps the walk at 64 levels, so a very deep hierarchy stops early and returns null.
            const int maxHierarchyDepth = 64;
            int guard = 0;
            while (t != null && guard++ < maxHierarchyDepth)
            {
                JellyAnimator a = t.GetComponent<JellyAnimator>();
                if (a != null) return a;
                t = t.parent;
            }
            return null;
        }

        private static bool IsUnderLocalPlayer(Transform t)
        {
            // Searches the object and its ancestors, including inactive ones, for a Character. Any
            // exception counts as not under the local player.
            try
            {
                Character c = t.GetComponentInParent<Character>(true);
                return c != null && c.IsLocal;
            }
            catch { return false; }
        }

        /// <summary>
        /// Applies the AffectX toggles to one interactible. Character interactibles are tested
        /// first, then Items, and anything else falls under AffectOtherInteractibles.
        /// </summary>
        internal static bool ShouldAffect(MonoBehaviour mb)
        {
            if (mb == null) return false;
            if (mb is CharacterInteractible ci)
            {
                if (!AffectCharacters.Value) return false;
                // Uses the interactible's character field, falling back to a Character on the same
                // object.
                Character ch = ci.character != null ? ci.character : ci.GetComponent<Character>();
                // If neither lookup finds a Character, the interactible passes on AffectCharacters
                // alone.
                if (ch != null)
                {
                    if (ch.IsLocal && !AffectLocalPlayer.Value) return false;
                    if (ch.isBot && !AffectBots.Value) return false;
                }
                return true;
            }
            if (mb is Item item)
            {
                if (!AffectItems.Value) return false;
                // Items that are held or carried are skipped unless AffectHeldItems is on.
                if (!AffectHeldItems.Value && item.itemState != ItemState.Ground) return false;
                return true;
            }
            return AffectOtherInteractibles.Value;
        }

        private void OnDestroy()
        {
            // Removes only the patches registered under Guid and silences any music still playing.
            _harmony?.UnpatchSelf();
            if (_audio != null) _audio.Stop();
        }

        // ============ music ============
        private void ApplyPreset(string label, string file, float cycle, float stretch)
        {
            CycleSeconds.Value = Mathf.Clamp(cycle, 0.1f, 60f);
            StretchMultiplier.Value = Mathf.Clamp(stretch, 0f, 3f);
            // Refreshing the text cache here makes the speed field show the preset value instead
            // of stale typed text.
            _speedText = CycleSeconds.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            _speedTextFor = CycleSeconds.Value;
            Logger.LogInfo(string.Format("[Jelly] preset [{0}] -> cycle={1:F3}s stretch=x{2:F2}",
                label, CycleSeconds.Value, StretchMultiplier.Value));
            PlayMusic(file);
        }

        private void PlayMusic(string file)
        {
            if (_audio == null) return;

            // Every preset switch stops the previous coroutine and clip BEFORE the new coroutine starts
            if (_musicRoutine != null) StopCoroutine(_musicRoutine);
            _musicRoutine = null;
            _audio.Stop();
            // The clip is cleared even when music is off, so a preset never resumes the previous
            // song.
            _audio.clip = null;   // drop the old clip

            if (!MusicEnabled.Value)
            {
                Logger.LogInfo("[Jelly] music is off, preset only changed the parameters");
                return;
            }
            _musicRoutine = StartCoroutine(LoadAndPlay(file));
        }

        private void StopMusic()
        {
            if (_musicRoutine != null) StopCoroutine(_musicRoutine);
            _musicRoutine = null;
            if (_audio != null)
            {
                _audio.Stop();
                _audio.clip = null;
            }
        }

        /// <summary>
        /// Resolves the path, loads the clip, retries once through a temp copy if loading failed,
        /// then starts playback with the current LoopMusic setting.
        /// </summary>
        private System.Collections.IEnumerator LoadAndPlay(string file)
        {
            string path = ResolveMusicPath(file);
            if (path == null)
            {
                Logger.LogWarning("[Jelly] music not found: " + file + " (folder=" + MusicFolder.Value + ")");
                yield break;
            }

            AudioClip clip = null;
            // The nested coroutine runs to completion before this one continues; its callback
            // writes the result into clip.
            yield return LoadClip(path, c => clip = c);

            if (clip == null)
            {
                // Some BepInEx/Mono combinations cannot read non-ASCII paths directly. Copy to a temp ASCII path and retry once.
                string temp = null;
                try
                {
                    // The temp name is fixed and Copy overwrites, so repeated retries reuse one
                    // file per extension.
                    temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jellyinteract_music" + System.IO.Path.GetExtension(path));
                    System.IO.File.Copy(path, temp, true);
                }
                catch (Exception e)
                {
                    Logger.LogWarning("[Jelly] temp copy failed: " + e.Message);
                    temp = null;
                }
                if (temp != null)
                {
                    Logger.LogInfo("[Jelly] retrying via temp path: " + temp);
                    yield return LoadClip(temp, c => clip = c);
                }
            }

            if (clip == null)
            {
                Logger.LogWarning("[Jelly] music could not be decoded: " + file);
                yield break;
            }

            // Stops again before assigning, in case something started on the source while the clip
            // was loading.
            _audio.Stop();
            _audio.clip = clip;
            _audio.loop = LoopMusic.Value;
            _audio.Play();
            Logger.LogInfo(string.Format("[Jelly] playing {0} ({1:F1}s, loop={2})", file, clip.length, _audio.loop));
        }

        /// <summary>
        /// Loads the file as an MPEG clip through a file URI. Each path that finishes reports back
        /// through done exactly once, passing null on failure.
        /// </summary>
        private System.Collections.IEnumerator LoadClip(string path, Action<AudioClip> done)
        {
            // Build the URI with System.Uri so the path is properly escaped.
            string url;
            try { url = new Uri(path).AbsoluteUri; }
            catch (Exception e)
            {
                Logger.LogWarning("[Jelly] bad music path: " + e.Message);
                done(null);
                yield break;
            }

            // The using block disposes the request after the clip has been extracted.
            using (var req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Logger.LogWarning("[Jelly] music load failed: " + req.error + "  (" + url + ")");
                    done(null);
                    yield break;
                }
                AudioClip c = null;
                // A decode exception is logged, and done receives null instead of the exception
                // propagating.
                try { c = DownloadHandlerAudioClip.GetContent(req); }
                catch (Exception e) { Logger.LogWarning("[Jelly] music decode failed: " + e.Message); }
                done(c);
            }
        }

        /// <summary>
        /// Returns the first existing candidate (configured folder, then the plugin's music folder)
        /// or null when neither has the file.
        /// </summary>
        private static string ResolveMusicPath(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;

            // configured folder first, if the user asked for one
            string folder = MusicFolder.Value;
            if (!string.IsNullOrEmpty(folder))
            {
                try
                {
                    string combined = System.IO.Path.Combine(folder, file);
                    // Exceptions from a malformed folder or file name are swallowed so the default
                    // folder is still tried.
                    if (System.IO.File.Exists(combined)) return combined;
                }
                catch { /* bad configured path: fall through to the default folder */ }
            }

            // default: <plugin folder>/music/<file>
            try
            {
                // Falls back to the folder containing the plugin assembly.
                string dll = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                if (!string.IsNullOrEmpty(dll))
                {
                    string candidate = System.IO.Path.Combine(dll, "music", file);
                    if (System.IO.File.Exists(candidate)) return candidate;
                }
            }
            catch { /* assembly location unavailable */ }

            return null;
        }

        /// <summary>Chinese when the game is running a Chinese language mode, English otherwise.
        /// Read from <see cref="LocalizedText.CURRENT_LANGUAGE"/> (SimplifiedChinese / TraditionalChinese).</summary>
        private static bool IsChinese
        {
            get
            {
                // If reading the game language throws, the panel falls back to English.
                try
                {
                    LocalizedText.Language l = LocalizedText.CURRENT_LANGUAGE;
                    return l == LocalizedText.Language.SimplifiedChinese || l == LocalizedText.Language.TraditionalChinese;
                }
                catch { return false; }
            }
        }

        /// <summary>Pick the string for the current game language.</summary>
        private static string L(string zh, string en) { return IsChinese ? zh : en; }

        // ============ GUI ============
        private void OnGUI()
        {
            if (!PanelVisible) return;
            InitStyles();
            // The returned rect is stored back, so dragging the window persists between frames.
            _panelRect = GUILayout.Window(20180316, _panelRect, DrawPanel, L("A-Drink-with-Friends 测试面板", "A-Drink-with-Friends"), _bgStyle,
                GUILayout.Width(430f));
        }

        /// <summary>
        /// Each widget returns its new value, and a config entry is written only when that value
        /// differs. OnGUI can run several times per frame, so this avoids rewriting entries on
        /// every pass.
        /// </summary>
        private void DrawPanel(int id)
        {
            GUILayout.Space(4f);
            GUILayout.Label("A-Drink-with-Friends", _titleStyle);
            GUILayout.Label(L(
                string.Format("按 {0} 开关本面板 · {1} 切换总开关", PanelKey.Value, ToggleKey.Value),
                string.Format("{0} toggles this panel · {1} toggles the mod", PanelKey.Value, ToggleKey.Value)), _hintStyle);
            GUILayout.Space(10f);

            // ---- main toggles (edit the config entries directly) ----
            bool wEnabled = ToggleRow(L("总开关", "Master switch"), Enabled.Value);
            if (wEnabled != Enabled.Value) Enabled.Value = wEnabled;

            bool wRot = ToggleRow(L("旋转", "Rotation"), EnableRotation.Value);
            if (wRot != EnableRotation.Value) EnableRotation.Value = wRot;

            bool wStr = ToggleRow(L("伸缩", "Stretch"), EnableStretch.Value);
            if (wStr != EnableStretch.Value) EnableStretch.Value = wStr;

            bool wChars = ToggleRow(L("其他玩家角色", "Other players"), AffectCharacters.Value);
            if (wChars != AffectCharacters.Value) AffectCharacters.Value = wChars;

            GUILayout.Space(6f);
            float wSpeed = SliderWithInput(L("一圈秒数（速度）", "Seconds per cycle"), CycleSeconds.Value, 0.1f, 60f,
                                           ref _speedText, ref _speedTextFor);
            // Changes smaller than 0.0001 are ignored, so float noise from the slider does not
            // rewrite the entry.
            if (Mathf.Abs(wSpeed - CycleSeconds.Value) > 0.0001f) CycleSeconds.Value = wSpeed;

            float wMul = SliderRow(L("伸缩倍率", "Stretch multiplier"), StretchMultiplier.Value, 0f, 3f, "x{0:F2}");
            if (Mathf.Abs(wMul - StretchMultiplier.Value) > 0.0001f) StretchMultiplier.Value = wMul;

            // The slider covers only 0.25–4 turns, a narrower span than the config range.
            float wTurns = SliderRow(L("每周期圈数", "Turns per cycle"), RotationTurnsPerCycle.Value, 0.25f, 4f, "{0:F2}");
            if (Mathf.Abs(wTurns - RotationTurnsPerCycle.Value) > 0.0001f) RotationTurnsPerCycle.Value = wTurns;

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            GUILayout.Label(L("旋转轴", "Rotation axis"), _lblStyle, GUILayout.Width(175f));
            // Each click advances the axis via NextAxis: Y → X → Z → XY → Y.
            if (GUILayout.Button(RotationAxis.Value, _btnStyle, GUILayout.Width(60f))) RotationAxis.Value = NextAxis(RotationAxis.Value);
            // Shows the unclamped product. Example: multiplier 2.5 displays ±37.5%.
            GUILayout.Label(L(string.Format("当前幅度 ±{0:F1}%", BaseAmplitude * StretchMultiplier.Value * 100f),
                              string.Format("Amplitude ±{0:F1}%", BaseAmplitude * StretchMultiplier.Value * 100f)), _lblStyle);
            GUILayout.EndHorizontal();

            GUILayout.Space(10f);
            GUILayout.Label(L("预设（一键改参数 + 放歌）", "Presets (apply settings + play music)"), _hintStyle);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Preset1Name.Value, _btnStyle, GUILayout.Width(150f)))
                ApplyPreset(Preset1Name.Value, Preset1File.Value, Preset1Cycle.Value, Preset1Stretch.Value);
            if (GUILayout.Button(Preset2Name.Value, _btnStyle, GUILayout.Width(150f)))
                ApplyPreset(Preset2Name.Value, Preset2File.Value, Preset2Cycle.Value, Preset2Stretch.Value);
            GUILayout.EndHorizontal();

            bool wMus = ToggleRow(L("音乐", "Music"), MusicEnabled.Value);
            if (wMus != MusicEnabled.Value)
            {
                MusicEnabled.Value = wMus;
                // Turning music off also stops any load in progress and the current clip.
                if (!wMus) StopMusic();
                Logger.LogInfo("[Jelly] music " + (wMus ? "ON" : "OFF"));
            }

            bool wLoop = ToggleRow(L("循环音乐", "Loop music"), LoopMusic.Value);
            if (wLoop != LoopMusic.Value)
            {
                LoopMusic.Value = wLoop;
                // Applied to the source immediately, so a song already playing picks up the new
                // loop setting.
                if (_audio != null) _audio.loop = wLoop;
            }

            GUILayout.Space(10f);
            GUILayout.Label(L("本地玩家不会旋转（模型和摄像机绑定）", "The local player is never animated (model is bound to the camera)"), _hintStyle);

            // Blacklist: show the currently excluded types and names.
            GUILayout.Space(8f);
            GUILayout.Label(L("以下的实体与名字因不知名原因动画异常，加入黑名单：", "The following types and names glitch out for unknown reasons; they are blacklisted:"), _hintStyle);
            // The raw config strings are shown as stored, not the parsed token lists.
            GUILayout.Label(L("类型：" + ExcludeTypes.Value, "Types: " + ExcludeTypes.Value), _hintStyle);
            GUILayout.Label(L("名字：" + ExcludeNames.Value, "Names: " + ExcludeNames.Value), _hintStyle);

            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(L("关闭", "Close"), _btnStyle, GUILayout.Width(90f))) PanelVisible = false;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // Called last so the other controls get their input first; any remaining drag on the
            // window moves it.
            GUI.DragWindow();
        }

        private static string NextAxis(string cur)
        {
            // Null is treated as "Y", so it advances to "X"; any unknown value resets to "Y".
            switch ((cur ?? "Y").Trim().ToUpperInvariant())
            {
                case "Y": return "X";
                case "X": return "Z";
                case "Z": return "XY";
                default: return "Y";
            }
        }

        /// <summary>
        /// Draws a label and an ON/OFF button; a click returns the flipped value, otherwise the
        /// input is returned unchanged.
        /// </summary>
        private bool ToggleRow(string label, bool value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _lblStyle, GUILayout.Width(175f));
            if (GUILayout.Button(value ? L("开", "ON") : L("关", "OFF"), _btnStyle, GUILayout.Width(70f))) value = !value;
            GUILayout.EndHorizontal();
            return value;
        }

        private float SliderRow(string label, float value, float min, float max, string fmt)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _lblStyle, GUILayout.Width(175f));
            float v = GUILayout.HorizontalSlider(value, min, max, GUILayout.Width(140f));
            // fmt is a string.Format pattern applied to the slider value, for example "x{0:F2}"
            // showing x1.50.
            GUILayout.Label(string.Format(fmt, v), _lblStyle, GUILayout.Width(60f));
            GUILayout.EndHorizontal();
            return v;
        }

        /// <summary>Slider plus an editable number field. Arbitrary values can be typed; empty / bad input keeps the previous value.</summary>
        private float SliderWithInput(string label, float value, float min, float max, ref string cache, ref float cacheFor)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _lblStyle, GUILayout.Width(175f));
            // The result stays at value unless the slider moves or valid text is typed.
            float result = value;
            float slider = GUILayout.HorizontalSlider(value, min, max, GUILayout.Width(110f));
            if (Mathf.Abs(slider - value) > 0.00001f)
            {
                result = slider;
                cache = slider.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                cacheFor = result;
            }

            // Reformats the field when it is empty or when the value changed elsewhere, such as a
            // preset or config edit, since the last format.
            if (string.IsNullOrEmpty(cache) || Mathf.Abs(cacheFor - value) > 0.0001f)
            {
                cache = value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                cacheFor = value;
            }

            string typed = GUILayout.TextField(cache, _fieldStyle, GUILayout.Width(62f));
            // The raw typed text is kept even if it does not parse, so partial input like "1." can
            // still be edited.
            if (typed != cache)
            {
                cache = typed;
                float num;
                if (float.TryParse(typed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out num))
                {
                    // Example: with min 0.1 and max 60, typing "75" returns 60; typing "abc"
                    // leaves the result unchanged.
                    result = Mathf.Clamp(num, min, max);
                    cacheFor = result;
                }
            }
            GUILayout.EndHorizontal();
            return result;
        }

        /// <summary>
        /// Builds the GUI styles once, and again whenever a background texture has been lost.
        /// </summary>
        private void InitStyles()
        {
            // Rebuild the styles lazily whenever the textures have been lost.
            if (_texBg == null || _texBtn == null) _stylesReady = false;
            if (_stylesReady) return;
            _stylesReady = true;
            Color mainColor = HexToColor("1B5E20"), hintColor = HexToColor("4E6B52");

            _texBg = MakeTex(_texBg, HexToColor("DFFFE4"));
            _texBtn = MakeTex(_texBtn, Color.white);
            _texBtnHover = MakeTex(_texBtnHover, HexToColor("E8FFE8"));

            // The background texture, text colour, font size and padding are set on copies of the
            // default skin styles.
            _bgStyle = new GUIStyle(GUI.skin.box) { normal = { background = _texBg, textColor = mainColor }, fontSize = 14, padding = new RectOffset(12, 12, 10, 10) };
            _btnStyle = new GUIStyle(GUI.skin.button)
            {
                normal = { background = _texBtn, textColor = Color.black },
                hover = { background = _texBtnHover, textColor = mainColor },
                active = { background = _texBtnHover, textColor = Color.black },
                focused = { background = _texBtn, textColor = Color.black },
                fontSize = 13,
                fixedHeight = 26f
            };
            _fieldStyle = new GUIStyle(GUI.skin.textField) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
            _lblStyle = new GUIStyle(GUI.skin.label) { normal = { textColor = mainColor }, fontSize = 12, alignment = TextAnchor.MiddleLeft };
            _titleStyle = new GUIStyle(GUI.skin.label) { normal = { textColor = mainColor }, fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _hintStyle = new GUIStyle(GUI.skin.label) { normal = { textColor = hintColor }, fontSize = 11, wordWrap = true };
        }

        /// <summary>
        /// Destroys the old texture before creating a new 1×1 one, so rebuilding styles does not
        /// leave orphaned textures.
        /// </summary>
        private static Texture2D MakeTex(Texture2D old, Color c)
        {
            if (old != null) Destroy(old);
            var tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, c);
            tex.Apply();
            DontDestroyOnLoad(tex);
            return tex;
        }

        /// <summary>
        /// Parses a six-digit hex colour with an optional leading '#', with alpha fixed at 1.
        /// Example: a pair "80" gives 128/255, about 0.502.
        /// </summary>
        private static Color HexToColor(string h)
        {
            if (h[0] == '#') h = h.Substring(1);
            return new Color(
                Convert.ToInt32(h.Substring(0, 2), 16) / 255f,
                Convert.ToInt32(h.Substring(2, 2), 16) / 255f,
                Convert.ToInt32(h.Substring(4, 2), 16) / 255f,
                1f);
        }
    }
}
