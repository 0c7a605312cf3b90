using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace OnlineWorkshops
{
    public class CarmodGarage : Script
    {
        /// <summary>
        /// When false, Log writes nothing and ProbeInterior returns at once, but Notify still shows
        /// its on-screen message and the boot chain runs the same way.
        /// </summary>
        public static bool isDebug = true;

        /// <summary>
        /// Computed once during type initialisation; IsLegacy and every edition-dependent offset
        /// below derive from it, so it has to stay above them because static initialisers run in
        /// textual order.
        /// </summary>
        public static readonly GameEdition Edition = DetectEdition();

        /// <summary>
        /// Besides naming the shop in ArmSession and LaunchShop, this value is inlined as a literal
        /// byte in VarPredicateSig and LegacyVarPredicateSig and feeds FlagsSlot, so changing it
        /// changes both the signatures and the global slot.
        /// </summary>
        const int ShopId = 45;
        const int SubId = 18;

        const int ShopIdSuperMod = 44;
        /// <summary>
        /// Native hashes passed to Function.Call as Hash; each constant is named after the native
        /// it is called as, and the argument lists at the call sites follow those names.
        /// </summary>
        const ulong N_REQUEST_SCRIPT = 7977554008792313486UL;
        const ulong N_HAS_SCRIPT_LOADED = 16630842602425130737UL;
        const ulong N_DOES_SCRIPT_EXIST = 18159767552029868442UL;
        const ulong N_SET_SCRIPT_AS_NO_LONGER_NEEDED = 14487285925372368972UL;
        const ulong N_TERMINATE_THREAD = 14461491531900042452UL;
        const ulong N_IS_THREAD_ACTIVE = 5109806802820293655UL;
        const ulong N_BEGIN_ENUMERATING_THREADS = 15771515346973967272UL;
        const ulong N_GET_ID_OF_NEXT_THREAD_IN_ENUMERATION = 3509705009990028191UL;
        const ulong N_GET_NAME_OF_THREAD = 406497875456797035UL;
        const ulong N_START_NEW_SCRIPT_WITH_ARGS = 13311091582424151521UL;
        const ulong N_GET_FREE_STACKS_OF_THIS_SIZE = 18351349330601704463UL;
        const ulong N_SET_CONTROL_VALUE_NEXT_FRAME = 16763057966653091934UL;
        /// <summary>
        /// Passed to N_SET_CONTROL_VALUE_NEXT_FRAME by MaintainShopExit on every tick of a
        /// super-mod arming, once with first argument 0 and once with 2.
        /// </summary>
        const int InputContext = 51;
        const ulong N_FREEZE_ENTITY_POSITION = 4795391166277829702UL;
        const ulong N_SET_ENTITY_LOAD_COLLISION_FLAG = 992985146056095358UL;
        const ulong N_SET_ENTITY_SHOULD_FREEZE_WAITING_ON_COLLISION = 4111792081076072460UL;

        const ulong N_GET_INTERIOR_AT_COORDS = 12751933987834943939UL;
        const ulong N_GET_INTERIOR_AT_COORDS_WITH_TYPE = 411983278217074684UL;
        const ulong N_IS_VALID_INTERIOR = 2787982420646491347UL;
        const ulong N_PIN_INTERIOR_IN_MEMORY = 3216741939161133639UL;
        const ulong N_UNPIN_INTERIOR = 2746296917326628417UL;
        const ulong N_IS_INTERIOR_READY = 7432836922140208910UL;
        const ulong N_RETAIN_ENTITY_IN_INTERIOR = 9433835734320521911UL;
        const ulong N_FORCE_ROOM_FOR_ENTITY = 5949884333633149191UL;
        const ulong N_SET_FOCUS_POS_AND_VEL = 13507514344510389797UL;
        const ulong N_CLEAR_FOCUS = 3582399230505917858UL;
        const ulong N_NEW_LOAD_SCENE_START_SPHERE = 12452370149643997616UL;
        const ulong N_NEW_LOAD_SCENE_STOP = 13949725492155249828UL;
        const ulong N_IS_NEW_LOAD_SCENE_LOADED = 123889098213268177UL;

        const ulong N_REQUEST_COLLISION_AT_COORD = 526990946549928359UL;
        const ulong N_ACTIVATE_INTERIOR_ENTITY_SET = 6190315277334034081UL;
        const ulong N_REFRESH_INTERIOR = 4752278595253525216UL;
        const ulong N_IS_PLAYER_SWITCH_IN_PROGRESS = 15695836346704376671UL;
        const ulong N_IS_SCREEN_FADED_IN = 6522783478398879352UL;
        const ulong N_RENDER_SCRIPT_CAMS = 569060033405794044UL;
        const ulong N_ON_ENTER_MP = 614956098268163829UL;
        const ulong N_SET_INSTANCE_PRIORITY_MODE = 11218003581167595640UL;
        const ulong N_REQUEST_IPL = 4734559983020792692UL;

        /// <summary>
        /// Only shown in StateLine as the bit11 field of the super-mod flag word; nothing else
        /// reads or writes this bit here.
        /// </summary>
        const int BitShopSlotLive = 11;

        /// <summary>
        /// Bit positions inside the per-shop flag words at FlagsSlot and FlagsSlotSuperMod; SetBit
        /// and ClearBit shift 1 by them, so BitShopBlocked 18 is mask 0x00040000 and
        /// BitScriptRunning 16 is 0x00010000.
        /// </summary>
        const int BitShopAvailable = 0;
        const int BitPlayerKickingOff = 1;
        const int BitShopBlocked = 18;
        const int BitScriptRunning = 16;
        /// <summary>
        /// ScrSlot is not read anywhere in this class.
        /// </summary>
        const int ScrSlot = 8;

        /// <summary>
        /// Four 8-byte argument slots: StartWithArgs fills a buffer of this many int64 values,
        /// PoisonStaticsArgs overwrites the same count starting at StArg0, and LocateStaticsJob
        /// builds a 32-byte pattern from it.
        /// </summary>
        const int ParamCount = 4;

        /// <summary>
        /// Bit in the StShopFlags static that StateLine reports as allowed; the class only displays
        /// it.
        /// </summary>
        const int FlagInitialAssetsRequested = 27;
        /// <summary>
        /// Values of the StShopStage static: ArmSession writes WaitForEntry, OnAborted and
        /// ParkShopIfWaiting write Idle, and the exit logic treats a return to WaitForEntry after
        /// leaving as the end of a session.
        /// </summary>
        const int ShopStageInitialise = 0;
        const int ShopStageWaitForEntry = 1;
        const int ShopStageEntryIntro = 2;
        const int ShopStageWaitForTrigger = 3;
        const int ShopStageBrowseItems = 4;
        const int ShopStageIdle = 6;

        /// <summary>
        /// Values of the StBrowseStage static; IsTuningActive counts Init, Intro and Browsing as an
        /// active session, and writing Bail is how StopTuning, OnAborted and MaintainShopExit push
        /// the shop out of browsing.
        /// </summary>
        const int BrowseStageInit = 0;
        const int BrowseStageIntro = 1;
        const int BrowseStageBrowsing = 2;
        const int BrowseStageOutro = 6;
        const int BrowseStageBail = 8;

        /// <summary>
        /// MaintainBoot handles exactly one state per tick. BootBusy marks LoadYsc through
        /// ReloadWait as the states that show the progress notice, and Failed has no case in the
        /// switch, so the chain sits there until Restart triggers RestartChain.
        /// </summary>
        enum Boot
        {
            WaitGame,
            LoadYsc,
            Patch,
            PatchWait,
            PatchRetry,
            Reload,
            ReloadWait,
            Primed,
            Start,
            Statics,
            StaticsWait,
            InitWait,
            Ready,
            Failed
        }

        /// <summary>
        /// One bytecode patch site: a byte signature whose window at WildAt holds either Original
        /// or Patched, plus the scan results (Target, hints, State) that the worker and the tick
        /// both update.
        /// </summary>
        sealed class SigDef
        {
            public string Name;
            public byte[] Sig;
            /// <summary>
            /// Start of the window of Original.Length bytes that the scan does not match literally;
            /// those bytes must equal Original or Patched for a hit to count.
            /// </summary>
            public int WildAt;
            public byte[] Original;
            public byte[] Patched;
            public string Key;
            /// <summary>
            /// Size and protection of the memory region where Target was last found; OrderByHint
            /// ranks a region with the same size first on the next scan, and SaveCache writes both
            /// to disk.
            /// </summary>
            public long HintSize;
            public uint HintProtect;
            /// <summary>
            /// Index into Sig of its rarest byte outside the window, set once by InitDefs;
            /// ScanSigsPass compares only this byte before trying a full match.
            /// </summary>
            public int AnchorAt;
            /// <summary>
            /// Set when ApplyPatch succeeded and the site is trusted; AllPatched requires it, and
            /// PatchBytecodeJob leaves it false for a patched-only site until a full sweep has
            /// finished.
            /// </summary>
            public bool Verified;
            /// <summary>
            /// True when the only copy seen so far already held Patched bytes; the scan keeps
            /// looking for a copy still holding Original bytes while this is set.
            /// </summary>
            public bool TargetPatchedOnly;
            /// <summary>
            /// Volatile because the worker writes it during scans and the tick reads it when
            /// building the failure list in MaintainBoot.
            /// </summary>
            public volatile string State = "not scanned";
            /// <summary>
            /// Address of the first window byte; zero means not found, and ApplyPatch resets it to
            /// zero when the bytes there are neither Original nor Patched.
            /// </summary>
            public IntPtr Target = IntPtr.Zero;
        }

        static readonly bool IsLegacy = Edition == GameEdition.Legacy;
        /// <summary>
        /// The script thread name that is loaded, launched, enumerated and compared in
        /// OurThreadAlive; ScriptNameHash below is derived from it.
        /// </summary>
        static readonly string ScriptName = IsLegacy ? "personal_carmod_shop" : "car_meet_carmod";

        /// <summary>
        /// PickStack tries these sizes in this order and uses the first one for which the game
        /// reports a free stack.
        /// </summary>
        static readonly int[] StackCandidates = { 15900, 8344, 8032, 5050, 5000, 4600, 4592 };

        /// <summary>
        /// Global indices for the shop control block, offset by edition; for example FlagsSlot is
        /// 102563 + 1442 + 1 + 45 = 104051 on Enhanced and 102538 + 1442 + 1 + 45 = 104026 on
        /// Legacy.
        /// </summary>
        static readonly int ShopCtrlBase = IsLegacy ? 102538 : 102563;
        static readonly int ShopReadyA = ShopCtrlBase + 16;
        static readonly int ShopReadyB = ShopCtrlBase + 17;
        static readonly int FlagsArray = ShopCtrlBase + 1442;
        static readonly int FlagsSlot = FlagsArray + 1 + ShopId;
        static readonly int FlagsSlotSuperMod = FlagsArray + 1 + ShopIdSuperMod;
        /// <summary>
        /// Bits cleared together by ClearShopCleanupBits; as one mask they are 0x02483C02, so a
        /// flag word of 0x0248FFFF becomes 0x0000C3FD after clearing.
        /// </summary>
        static readonly int[] ShopCleanupBits = { 1, 10, 11, 12, 13, 19, 22, 25 };
        static readonly int SubIdGlobal = IsLegacy ? 104674 : 104699;
        static readonly int SubIdZeroFlag = IsLegacy ? 105511 : 105538;
        /// <summary>
        /// Global indices read and written by UnblockDraw: field 28 is tested and zeroed, field 31
        /// is compared with ScriptNameHash and field 32 is set to 1.
        /// </summary>
        static readonly int DrawBlockBase = IsLegacy ? 2685965 : 2685970;
        static readonly int DrawBlockF28 = DrawBlockBase + 28;
        static readonly int DrawBlockF31 = DrawBlockBase + 31;
        static readonly int DrawBlockF32 = DrawBlockBase + 32;

        /// <summary>
        /// Same formula as FlagsSlot but for any shop id, so PrepGlobals can target the slot of
        /// whichever shop is being launched.
        /// </summary>
        static int FlagsSlotOf(int shop)
        {
            return FlagsArray + 1 + shop;
        }

        /// <summary>
        /// Statics indices count 8-byte slots, so ReadStatic(idx) touches statics + idx * 8; StArg0
        /// = StaticsCount - 4 makes the last four slots the launch arguments, 2234 to 2237 on
        /// Enhanced.
        /// </summary>
        static readonly int StaticsCount = IsLegacy ? 2232 : 2238;
        static readonly int StShop = IsLegacy ? 764 : 766;
        /// <summary>
        /// Worked value: 766 + 683 = 1449 on Enhanced and 764 + 679 = 1443 on Legacy.
        /// </summary>
        static readonly int StVariation = StShop + (IsLegacy ? 679 : 683);
        /// <summary>
        /// Worked value: 766 + 120 + 31 = 917 on Enhanced and 764 + 119 + 31 = 914 on Legacy;
        /// StIntroStep uses the same base plus 5.
        /// </summary>
        static readonly int StBrowseStage = StShop + (IsLegacy ? 119 : 120) + 31;
        static readonly int StIntroStep = StShop + (IsLegacy ? 119 : 120) + 5;
        static readonly int StArg0 = StaticsCount - 4;

        static readonly int StShopStage = StShop + 11;
        static readonly int StPlayerInShop = StShop + 7;
        static readonly int StDataSet = StShop + 9;
        static readonly int StVehMod = StShop + (IsLegacy ? 409 : 413);
        static readonly int StContextId = StShop + 3;
        static readonly int StShopFlags = IsLegacy ? 1808 : 1814;
        static readonly int StKeeper = StShop + 12;
        /// <summary>
        /// Holds the keeper ped handle; FindHaoPed tries this handle before searching the world by
        /// model.
        /// </summary>
        static readonly int StKeeperPed = StKeeper;
        static readonly int StKeeperModel = StKeeper + (IsLegacy ? 3 : 4);
        /// <summary>
        /// ReadHaoAnchor reads X, Y and Z as floats from three consecutive slots starting here, and
        /// the heading from StKeeperHeading.
        /// </summary>
        static readonly int StKeeperPosX = StKeeperModel + 3;
        static readonly int StKeeperHeading = StKeeperModel + 12;

        /// <summary>
        /// Volatile because the worker sets it in Accept and LocateStaticsJob while the tick reads
        /// it; zero means no usable block, and almost every steering method returns early in that
        /// case.
        /// </summary>
        static volatile IntPtr _statics = IntPtr.Zero;
        /// <summary>
        /// Thread id of the launched or adopted script, zero when none; OurThreadAlive also checks
        /// the thread's name, so a reused id running another script counts as dead.
        /// </summary>
        static int _handle;
        static int _stack;
        static Boot _boot = Boot.WaitGame;
        /// <summary>
        /// Start at -1 so the first readable values always differ and are logged as a transition by
        /// MaintainShopExit.
        /// </summary>
        static int _lastLoggedStage = -1;
        static int _lastLoggedBrowse = -1;
        static int _lastLoggedIntro = -1;

        /// <summary>
        /// Compared with the DrawBlockF31 global in UnblockDraw and written into the second half of
        /// the ctxSig pattern in LocateStaticsJob.
        /// </summary>
        static readonly int ScriptNameHash = Game.GenerateHash(ScriptName);

        /// <summary>
        /// Size and protection of the region where the statics block was last found;
        /// LocateStaticsJob uses them to order regions and SaveCache writes them with the address.
        /// </summary>
        static long _staticsHintSize;
        static uint _staticsHintProtect;
        /// <summary>
        /// Counts ticks spent waiting in LoadYsc, not milliseconds; past 1800 ticks the chain
        /// fails.
        /// </summary>
        static int _bootTries;
        static int _staticsRetries;
        static bool _editionLogged;

        /// <summary>
        /// Upper bound on extra statics scan passes, used both by StaticsWait resuming an
        /// unfinished cursor and by Ready retrying a missing block.
        /// </summary>
        const int MaxStaticsPasses = 6;

        /// <summary>
        /// After six unverified passes the chain reloads the script, and after three reload cycles
        /// it fails; each retry waits 150 ms in PatchRetry.
        /// </summary>
        const int MaxPatchTries = 6;
        const int PatchRetryDelayMs = 150;
        static int _patchTries;
        static int _patchRetryAt;

        /// <summary>
        /// ReloadWait waits up to 3000 ms for the script to report unloaded before loading it again
        /// anyway.
        /// </summary>
        const int MaxReloadCycles = 3;
        const int ReloadUnloadTimeoutMs = 3000;
        static int _reloadCycles;
        static int _reloadWaitUntil;

        /// <summary>
        /// ArmTimeoutMs bounds how long MaintainShopExit waits for the shop to reach BrowseItems;
        /// InitWaitMs bounds InitWait before arming regardless.
        /// </summary>
        const int ArmTimeoutMs = 10000;
        const int InitWaitMs = 5000;
        static int _initWaitSince;
        static readonly object _logLock = new object();
        /// <summary>
        /// Session flags: _leaving marks an exit in progress, _dormant a shop parked in Idle,
        /// _tuningRequested a wanted session, _sawBrowsing that browsing was reached and _arming
        /// that the entry is being forced; ResetExitState clears them together.
        /// </summary>
        static bool _leaving;
        static bool _dormant;
        static bool _tuningRequested;
        static int _exitsHandled;
        static bool _sawBrowsing;
        static bool _arming;
        static int _armTimer;
        static int _armLog;
        static int _activeVariation = -1;
        /// <summary>
        /// Shared empty result for GetInteriorEntitySets, so callers only need a Length check and
        /// no null test.
        /// </summary>
        static readonly string[] EmptySets = new string[0];

        /// <summary>
        /// Backs IsReady; set only after every site is patched and cleared by Fail, RestartChain
        /// and the re-patch path in Primed.
        /// </summary>
        static bool _patched;
        /// <summary>
        /// A StartTuning call made before the thread and statics are ready is parked in these
        /// fields; Start, Statics, StaticsWait and InitWait carry it until ArmSession runs with
        /// _pendingVariation and _pendingShop.
        /// </summary>
        static bool _activateRequested;
        static int _pendingVariation;
        static int _pendingShop;
        /// <summary>
        /// Makes the forced end of the super-mod intro run at most once per session; ResetExitState
        /// clears it.
        /// </summary>
        static bool _bennyForced;
        /// <summary>
        /// Reset to the current time whenever a logged stage value changes, so it measures how long
        /// the intro step has stayed the same for the 8000 ms rule.
        /// </summary>
        static int _introStuckSince;
        /// <summary>
        /// Frame counters and log timestamps for the super-mod flag bits that MaintainShopExit
        /// keeps restoring; the logs are limited to one every 3000 ms.
        /// </summary>
        static int _bit0Lost;
        static int _bit0LostLog;
        static int _kickSeen;
        static int _kickSeenLog;
        static int _beatLog;
        static int _stallLog;
        static string _stallWhy;
        static bool _logStarted;
        static volatile string _logError;
        static bool _logErrorShown;

        /// <summary>
        /// One notification kept on screen by re-showing it every StickyRefreshMs; _stickyHandle is
        /// the shown notification, zero when none.
        /// </summary>
        static string _stickyText;
        static int _stickyHandle;
        static int _stickyNextAt;
        const int StickyRefreshMs = 3000;

        /// <summary>
        /// ETA notice limits: 30 s shown while progress is too low to estimate, 300 s maximum,
        /// refresh every 1000 ms, and nothing shown during the first 1500 ms of a boot phase.
        /// </summary>
        const int EtaFallbackSec = 30;
        const int EtaMaxSec = 300;
        const int EtaRefreshMs = 1000;
        const int NoticeDelayMs = 1500;
        static int _bootStartedAt;
        static int _etaShown;
        static int _etaNextAt;

        /// <summary>
        /// Game time of the last OnTick; IsTicking treats a gap of 2000 ms or more as stalled.
        /// </summary>
        static int _lastTick;

        /// <summary>
        /// Variation numbers written to StVariation and SubIdGlobal; VariationBennys is negative
        /// and only serves as a key for the pose and interior lookups, because that shop is
        /// launched through ShopIdSuperMod.
        /// </summary>
        public const int VariationBunker = 11;
        public const int VariationHangar = 12;
        public const int VariationHackerTruck = 16;
        public const int VariationCarMeet = 18;
        public const int VariationAutoShop = 19;
        public const int VariationFixerHq = 20;
        public const int VariationBennys = -44;

        static readonly Model HaoModel = new Model(Game.GenerateHash("ig_hao_02"));
        /// <summary>
        /// The keeper is frozen while the player is 60 m away or farther, and counts as fallen
        /// through when more than 2 m below its anchor.
        /// </summary>
        const float HaoNearDist = 60f;
        const float HaoFallDepth = 2f;
        /// <summary>
        /// Keeper ped state: the current ped, its last anchor position and heading, whether it is
        /// frozen, whether the anchor was logged, and when it was last checked.
        /// </summary>
        static Ped _hao;
        static Vector3 _haoPos;
        static bool _haoPosKnown;
        static bool _haoFrozen;
        static bool _haoLogged;
        static int _lastHaoCheck;
        static float _haoHeading;

        /// <summary>
        /// Shared 5000 ms limit for finding the interior, for it becoming ready, and for it
        /// reloading after entity sets.
        /// </summary>
        const int InteriorReadyTimeoutMs = 5000;
        /// <summary>
        /// Interior id currently pinned in memory, zero when none; ReleaseInterior unpins it and
        /// resets _activeVariation.
        /// </summary>
        static int _pinnedInterior;

        /// <summary>
        /// Entity set names enabled for the hangar, nightclub and auto shop interiors;
        /// GetInteriorEntitySets uses the hangar and auto shop ones.
        /// </summary>
        const string HangarLighting = "set_lighting_hangar_a";
        const string HangarFloor = "set_floor_1";
        const string HangarWallTint = "set_lighting_wall_tint01";
        const string HangarOffice = "set_office_basic";
        const string HangarBedroom = "set_bedroom_traditional";

        const string NightclubDesignSet = "Int_03_ba_Design_01";
        const string NightclubLightRig = "Int_03_ba_Light_Rig1";

        const string AutoShopStyle = "entity_set_style_1";
        const string AutoShopLift = "entity_set_car_lift_default";
        const string AutoShopBedroom = "entity_set_bedroom_empty";

        /// <summary>
        /// Map IPLs requested once from the constructor, before any shop is launched.
        /// </summary>
        static readonly string[] MpIpls =
        {
            "tr_tuner_meetup",
            "tr_tuner_race_line",
            "hei_ch1_06e_mansion_original",
            "hei_ch1_06f_mansion_original",
            "hei_ch1_06e_props_original",
            "hei_ch1_roads_original",
            "apa_ch2_04_mansion_original",
            "apa_ch2_04_props_original",
            "apa_ch2_04_mansion_grass",
            "hei_ch1_09_mansion_original",
            "hei_ch1_09_props_original",
            "tr_tuner_shop_burton",
            "tr_tuner_shop_mesa",
            "tr_tuner_shop_mission",
            "tr_tuner_shop_rancho",
            "tr_tuner_shop_strawberry"
        };

        /// <summary>
        /// Set by FocusOn so ReleaseStreamingFocus only clears focus this class forced; the load
        /// scene waits up to 10000 ms for a 100 m sphere.
        /// </summary>
        static bool _focusForced;
        const float LoadSceneRadius = 100f;
        const int LoadSceneTimeoutMs = 10000;

        const ulong N_SET_ROOM_FOR_GAME_VIEWPORT_BY_KEY = 4638077247980279225UL;
        /// <summary>
        /// True while MaintainViewportRoom is forcing the viewport room, so the release runs once
        /// when the session ends.
        /// </summary>
        static bool _viewportForced;

        const ulong N_GET_INTERIOR_FROM_ENTITY = 2380075781929936571UL;
        const ulong N_GET_ROOM_KEY_FROM_ENTITY = 5170871713518273099UL;
        const ulong N_IS_INTERIOR_ENTITY_SET_ACTIVE = 3888820095585132909UL;
        /// <summary>
        /// Last logged probe values; _probeArmed marks that a baseline was taken for the current
        /// session and _extrasAt limits ProbeExtras to every 500 ms.
        /// </summary>
        static bool _probeSets;
        static bool _probeArmed;
        static int _extrasAt;

        /// <summary>
        /// Set by Restart and applied by OnTick only while no worker job runs, because RestartChain
        /// drops the scan cursors the worker would be using.
        /// </summary>
        static bool _restartRequested;

        /// <summary>
        /// Game time of the last PatchesStillInPlace check while Primed; checks run about once per
        /// EtaRefreshMs.
        /// </summary>
        static int _lastPatchCheck;

        /// <summary>
        /// Windows memory constants compared with VirtualQuery results: committed state, private
        /// type, guard pages and read-write protection.
        /// </summary>
        const uint MEM_COMMIT = 0x1000;
        const uint MEM_PRIVATE = 0x20000;
        const uint PAGE_GUARD = 0x100;
        const uint PAGE_READWRITE = 0x04;
        /// <summary>
        /// Regions larger than 1 GiB are left out of scans, and EnumRegions stops walking at
        /// UserSpaceMax.
        /// </summary>
        const long RegionCap = 1024L * 1024 * 1024;
        const long UserSpaceMax = 0x7FFFFFFF0000;

        /// <summary>
        /// Background scan thread; _workerBusy is true from StartWorkerJob until the job's finally
        /// block, and the tick waits on it before starting or reading the next step.
        /// </summary>
        static Thread _worker;
        static volatile bool _workerBusy;
        /// <summary>
        /// Messages the worker leaves for the tick: _workerNotify is logged and _workerAlert is
        /// shown on screen; a newer value replaces one not yet picked up.
        /// </summary>
        static volatile string _workerNotify;
        static volatile string _workerAlert;
        /// <summary>
        /// Bytes read and regions entered in the current scan, reported in the summary tails; both
        /// are reset whenever a new cursor is built.
        /// </summary>
        static long _scanBytes;
        static int _scanRegions;

        /// <summary>
        /// Scans read memory in 64 KiB chunks; CacheVersion must match the version line of the
        /// cache file or LoadCache ignores the file.
        /// </summary>
        const int ChunkSize = 64 * 1024;
        const string CacheVersion = "workshops-cache-1";

        /// <summary>
        /// Preferred subfolder name for log and cache; OnTick warns on screen when DataDir ended up
        /// somewhere whose path does not end with it.
        /// </summary>
        const string DataFolderName = "Online Workshops in SP";
        static string _dataDir;
        static bool _dirReported;
        static string _dirTrace;

        /// <summary>
        /// Field order and widths follow the Windows structure VirtualQuery fills; Marshal.SizeOf
        /// of this struct is passed as the buffer length, so the layout must not change.
        /// </summary>
        struct MEMORY_BASIC_INFORMATION
        {
            public IntPtr BaseAddress;
            public IntPtr AllocationBase;
            public uint AllocationProtect;
            public IntPtr RegionSize;
            public uint State;
            public uint Protect;
            public uint Type;
        }

        /// <summary>
        /// A committed readable region recorded by EnumRegions, with the protection and type that
        /// Rank uses.
        /// </summary>
        struct MemRegion
        {
            public long Base;
            public long Size;
            public uint Protect;
            public uint Type;
        }

        /// <summary>
        /// Resumable scan position: the region list, the current region index, the next address to
        /// read, the total bytes and the bytes of finished regions; Done is set once every region
        /// was read.
        /// </summary>
        sealed class ScanCursor
        {
            public List<MemRegion> Regions;
            public int RegionIdx;
            public long Next;
            public long Total;
            public long Passed;
            public bool Done;
        }

        /// <summary>
        /// Each scan pass stops after 6000 ms; the clock is checked every 64 chunks, which is every
        /// 4 MiB read.
        /// </summary>
        const int ScanBudgetMs = 6000;
        const int BudgetCheckEvery = 64;
        /// <summary>
        /// Scan progress in thousandths, written by the worker and read by EtaSeconds; 1000 means
        /// the sweep finished.
        /// </summary>
        static volatile int _scanPermille;
        /// <summary>
        /// Region being read right now, so a visitor that finds a hit can record that region's size
        /// and protection as hints.
        /// </summary>
        static MemRegion _scanCurRegion;
        /// <summary>
        /// Cursors kept between passes so a budget-limited scan resumes where it stopped; setting
        /// one to null forces a fresh region list.
        /// </summary>
        static ScanCursor _patchCursor;
        static ScanCursor _staticsCursor;
        /// <summary>
        /// True once a patch scan has read every region; PatchBytecodeJob then trusts patched-only
        /// sites because no copy with Original bytes remained.
        /// </summary>
        static bool _fullSweepDone;

        [DllImport("kernel32.dll")]
        static extern IntPtr VirtualQuery(IntPtr lpAddress, out MEMORY_BASIC_INFORMATION lpBuffer, IntPtr dwLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool VirtualProtect(IntPtr lpAddress, IntPtr dwSize, uint flNewProtect, out uint lpflOldProtect);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, byte[] lpBuffer, IntPtr dwSize, out IntPtr lpNumberOfBytesRead);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, byte[] lpBuffer, IntPtr dwSize, out IntPtr lpNumberOfBytesWritten);

        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// Pseudo-handle for the current process, passed to ReadProcessMemory and
        /// WriteProcessMemory so reads and writes target the game's own memory.
        /// </summary>
        static readonly IntPtr SelfProc = GetCurrentProcess();

        /// <summary>
        /// Picks Enhanced when the main module name contains "enhanced" in any case and Legacy for
        /// any other name; if the module cannot be read it falls back to Enhanced.
        /// </summary>
        static GameEdition DetectEdition()
        {
            try
            {
                string exe = Process.GetCurrentProcess().MainModule.ModuleName ?? "";
                return exe.IndexOf("enhanced", StringComparison.OrdinalIgnoreCase) >= 0 ? GameEdition.Enhanced : GameEdition.Legacy;
            }
            catch { }

            return GameEdition.Enhanced;
        }

        /// <summary>
        /// LoadCache runs first so cached targets exist before the first tick; Interval 0 makes
        /// OnTick run every frame, and the MP-related natives and IPL requests are issued once
        /// here.
        /// </summary>
        public CarmodGarage()
        {
            LoadCache();
            Tick += OnTick;
            Aborted += OnAborted;
            Interval = 0;

            Function.Call((Hash)N_ON_ENTER_MP);
            Function.Call((Hash)N_SET_INSTANCE_PRIORITY_MODE, 1);
            foreach (string ipl in MpIpls)
            {
                Function.Call((Hash)N_REQUEST_IPL, ipl);
            }
        }

        /// <summary>
        /// On script abort the pinned interior is released, and if the statics are known the shop
        /// is pushed out: Bail while tuning is active, otherwise the shop stage is set to Idle.
        /// Errors are swallowed because the script is going away.
        /// </summary>
        void OnAborted(object sender, EventArgs e)
        {
            try
            {
                ReleaseInterior();
                if (_statics == IntPtr.Zero)
                {
                    return;
                }

                if (IsTuningActive)
                {
                    WriteStatic(_statics, StBrowseStage, BrowseStageBail);
                }
                else
                {
                    WriteStatic(_statics, StShopStage, ShopStageIdle);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Repeats of the same reason within 5000 ms are dropped, so a stall hit every frame logs
        /// about once every five seconds; a new reason logs at once.
        /// </summary>
        static void LogStall(string why)
        {
            if (why == _stallWhy && Game.GameTime - _stallLog < 5000)
            {
                return;
            }

            _stallWhy = why;
            _stallLog = Game.GameTime;
            Log("~o~shop upkeep stalled: " + why);
        }

        /// <summary>
        /// Byte signature of the intro site; the four bytes at WildAt 17 must read as P3Original
        /// before patching and as P3Patched after.
        /// </summary>
        static readonly byte[] P3Sig =
        {
            0x5D, 0xBD, 0x10, 0x00, 0x2A, 0x06, 0x56, 0x05, 0x00, 0x5D, 0x23, 0x43, 0x01, 0x20, 0x56, 0x1D,
            0x01, 0x00, 0x00, 0x00, 0x00, 0x06, 0x2A, 0x56, 0x06, 0x00, 0x5D, 0x15, 0x43, 0x01, 0x06, 0x1F,
            0x56, 0x04, 0x01
        };
        static readonly byte[] P3Original = { 0x2C, 0x01, 0x02, 0xCD };
        static readonly byte[] P3Patched = { 0x72, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Byte signature of the second intro site; its window at WildAt 7 uses P8Original and
        /// P8Patched.
        /// </summary>
        static readonly byte[] P8Sig =
        {
            0x5D, 0xE9, 0x42, 0x01, 0x56, 0x60, 0x00, 0x00, 0x00, 0x00, 0x00, 0x06, 0x56, 0x51, 0x00, 0x72,
            0x71, 0x2C, 0x08, 0x02, 0x0B, 0x4F, 0xFE, 0x02
        };
        static readonly byte[] P8Original = { 0x2C, 0x01, 0x02, 0xCD };
        static readonly byte[] P8Patched = { 0x72, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Window contents for the two aircraft sites built by AircraftFlagSig; both P9 and P10 use
        /// this pair.
        /// </summary>
        static readonly byte[] AircraftFlagOriginal = { 0x5D, 0x9E, 0x61, 0x14 };
        static readonly byte[] AircraftFlagPatched = { 0x2B, 0x72, 0x00, 0x00 };

        /// <summary>
        /// Byte signature of the shop lockdown site; the window starts at WildAt 8.
        /// </summary>
        static readonly byte[] P4Sig =
        {
            0x55, 0x05, 0x00, 0x71, 0x38, 0x01, 0x42, 0x1E, 0x00, 0x00, 0x00, 0x00, 0x2A, 0x56, 0x07, 0x00,
            0x38, 0x00, 0x2F, 0x25, 0x15, 0x09, 0x1F, 0x2A, 0x56, 0x0B, 0x00
        };
        static readonly byte[] P4Original = { 0x38, 0x00, 0x41, 0x07 };
        static readonly byte[] P4Patched = { 0x71, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Window contents shared by every variation predicate site built by VarPredicateSig.
        /// </summary>
        static readonly byte[] VarPredOriginal = { 0x2C, 0x01, 0x01, 0x88 };
        static readonly byte[] VarPredPatched = { 0x72, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Legacy window contents; the variation sites use the first pair and both intro sites use
        /// the cutscene pair.
        /// </summary>
        static readonly byte[] LegacyVarPredOriginal = { 0x2C, 0x01, 0x00, 0x40 };
        static readonly byte[] LegacyVarPredPatched = { 0x72, 0x00, 0x00, 0x00 };
        static readonly byte[] LegacyCutsceneOriginal = { 0x2C, 0x01, 0x00, 0xEE };
        static readonly byte[] LegacyCutscenePatched = { 0x72, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Legacy counterparts of the Enhanced signatures above, with the same WildAt positions as
        /// their Enhanced entries in LegacyDefs.
        /// </summary>
        static readonly byte[] LegacyP3Sig =
        {
            0x5D, 0x9D, 0x16, 0x00, 0x2A, 0x06, 0x56, 0x05, 0x00, 0x5D, 0xB2, 0x61, 0x00, 0x20, 0x56, 0x1D,
            0x01, 0x00, 0x00, 0x00, 0x00, 0x06, 0x2A, 0x56, 0x06, 0x00, 0x5D, 0xA4, 0x61, 0x00, 0x06, 0x1F,
            0x56, 0x04, 0x01
        };

        static readonly byte[] LegacyP8Sig =
        {
            0x5D, 0x78, 0x61, 0x00, 0x56, 0x60, 0x00, 0x00, 0x00, 0x00, 0x00, 0x06, 0x56, 0x51, 0x00, 0x72,
            0x71, 0x2C, 0x08, 0x03, 0x10, 0x4F, 0xFC, 0x02
        };

        static readonly byte[] LegacyP4Sig =
        {
            0x55, 0x05, 0x00, 0x71, 0x38, 0x01, 0x42, 0x1E, 0x00, 0x00, 0x00, 0x00, 0x2A, 0x56, 0x07, 0x00,
            0x38, 0x00, 0x2F, 0x25, 0x15, 0x09, 0x1F, 0x2A, 0x56, 0x0B, 0x00
        };
        static readonly byte[] LegacyP4Original = { 0x38, 0x00, 0x41, 0x07 };
        static readonly byte[] LegacyP4Patched = { 0x71, 0x00, 0x00, 0x00 };

        static readonly byte[] LegacyAircraftFlagOriginal = { 0x5D, 0x88, 0x28, 0x17 };
        static readonly byte[] LegacyAircraftFlagPatched = { 0x2B, 0x72, 0x00, 0x00 };

        /// <summary>
        /// Weights indexed by byte value that PickAnchor compares; the byte with the lowest weight
        /// in a signature becomes its anchor, so the scan's first-byte test rejects most positions.
        /// </summary>
        static readonly ushort[] ByteFreq = {
            12898, 6723, 2937, 2003, 2084, 1868, 2039, 811, 1559, 1210, 810, 770, 554, 657, 371, 426, 674, 273, 253, 231,
            270, 238, 230, 286, 354, 226, 181, 193, 247, 222, 160, 820, 686, 215, 148, 235, 141, 1635, 144, 178, 1136, 924, 1362, 172,
            1488, 330, 1881, 232, 407, 118, 218, 365, 249, 241, 245, 959, 4112, 1786, 119, 84, 106, 315, 143, 208, 552, 606, 446, 1190,
            178, 242, 336, 695, 165, 170, 85, 96, 109, 167, 100, 750, 269, 183, 141, 94, 124, 2232, 2306, 515, 153, 151, 131, 148,
            203, 1595, 132, 99, 145, 726, 223, 129, 653, 245, 779, 96, 314, 101, 112, 92, 89, 71, 140, 170, 425, 1748, 1173, 335,
            552, 256, 179, 228, 357, 147, 350, 121, 85, 96, 92, 117, 109, 99, 248, 153, 68, 96, 80, 87, 104, 71, 72, 76,
            67, 88, 57, 134, 121, 98, 68, 88, 67, 199, 133, 66, 81, 124, 112, 85, 131, 299, 74, 127, 104, 99, 130, 96,
            110, 82, 68, 96, 71, 83, 63, 86, 66, 70, 89, 64, 77, 81, 54, 88, 125, 63, 82, 90, 83, 58, 58, 93,
            83, 78, 81, 66, 88, 155, 138, 140, 150, 163, 62, 86, 70, 175, 63, 75, 120, 92, 62, 68, 89, 100, 56, 126,
            82, 76, 86, 82, 61, 57, 100, 100, 66, 71, 71, 65, 79, 76, 65, 61, 63, 83, 68, 56, 66, 72, 82, 69,
            75, 89, 66, 63, 82, 66, 70, 67, 65, 93, 55, 65, 114, 67, 69, 72, 84, 81, 635, 198
        };

        /// <summary>
        /// Legacy weight table, used in place of ByteFreq when Edition is Legacy.
        /// </summary>
        static readonly ushort[] LegacyByteFreq = {
            12649, 6396, 3068, 1897, 2084, 1795, 1915, 856, 1706, 1171, 825, 781, 625, 695, 373, 389, 751, 287, 235, 211,
            237, 288, 262, 229, 303, 214, 168, 223, 261, 207, 199, 932, 697, 224, 203, 143, 162, 1655, 137, 159, 1134, 982, 1345, 177,
            1531, 332, 1803, 219, 409, 120, 242, 380, 255, 237, 256, 982, 4214, 1795, 122, 101, 110, 283, 145, 220, 593, 615, 429, 1159,
            150, 245, 332, 740, 183, 171, 95, 94, 98, 136, 82, 749, 283, 169, 149, 110, 132, 2214, 2341, 525, 156, 128, 118, 172,
            136, 1581, 101, 163, 74, 784, 270, 126, 608, 222, 800, 88, 338, 222, 90, 104, 113, 73, 89, 88, 371, 1813, 1183, 315,
            556, 328, 198, 267, 262, 217, 356, 119, 184, 98, 92, 87, 106, 108, 243, 67, 68, 80, 77, 78, 71, 80, 91, 76,
            76, 99, 69, 160, 121, 72, 93, 95, 78, 77, 69, 72, 75, 342, 120, 108, 84, 109, 125, 98, 105, 90, 69, 65,
            126, 102, 82, 117, 95, 112, 61, 93, 74, 69, 102, 74, 73, 77, 56, 75, 81, 65, 71, 101, 92, 59, 66, 58,
            78, 78, 130, 120, 114, 225, 96, 115, 193, 143, 58, 78, 82, 96, 68, 66, 99, 94, 65, 67, 115, 99, 66, 73,
            85, 80, 75, 126, 79, 61, 88, 86, 68, 78, 58, 67, 81, 64, 57, 67, 67, 75, 79, 60, 77, 47, 64, 76,
            60, 62, 83, 63, 80, 57, 71, 70, 77, 109, 66, 76, 82, 119, 66, 74, 757, 84, 77, 203
        };

        /// <summary>
        /// Must be initialised before AllDefs, since InitDefs reads it through PickAnchor and
        /// static initialisers run in textual order.
        /// </summary>
        static readonly ushort[] AnchorFreq = (Edition == GameEdition.Legacy ? LegacyByteFreq : ByteFreq);

        /// <summary>
        /// Enhanced site definitions; every variation site shares the predicate builder and differs
        /// only in the variation byte, and Key names its line in the cache file.
        /// </summary>
        static readonly SigDef DefP1 = new SigDef
        {
            Name = "P1 car meet var",
            Key = "p1",
            Sig = VarPredicateSig(VariationCarMeet),
            WildAt = 5,
            Original = VarPredOriginal,
            Patched = VarPredPatched
        };

        static readonly SigDef DefP3 = new SigDef
        {
            Name = "P3 intro",
            Key = "p3",
            Sig = P3Sig,
            WildAt = 17,
            Original = P3Original,
            Patched = P3Patched
        };

        static readonly SigDef DefP4 = new SigDef
        {
            Name = "P4 shop lockdown",
            Key = "p4",
            Sig = P4Sig,
            WildAt = 8,
            Original = P4Original,
            Patched = P4Patched
        };

        static readonly SigDef DefP5 = new SigDef
        {
            Name = "P5 hacker truck var",
            Key = "p5",
            Sig = VarPredicateSig(VariationHackerTruck),
            WildAt = 5,
            Original = VarPredOriginal,
            Patched = VarPredPatched
        };

        static readonly SigDef DefP6 = new SigDef
        {
            Name = "P6 hangar var",
            Key = "p6",
            Sig = VarPredicateSig(VariationHangar),
            WildAt = 5,
            Original = VarPredOriginal,
            Patched = VarPredPatched
        };

        static readonly SigDef DefP7 = new SigDef
        {
            Name = "P7 fixer hq var",
            Key = "p7",
            Sig = VarPredicateSig(VariationFixerHq),
            WildAt = 5,
            Original = VarPredOriginal,
            Patched = VarPredPatched
        };

        static readonly SigDef DefP8 = new SigDef
        {
            Name = "P8 fixer hq intro",
            Key = "p8",
            Sig = P8Sig,
            WildAt = 7,
            Original = P8Original,
            Patched = P8Patched
        };

        /// <summary>
        /// P9 and P10 share the same window bytes and differ only in the two values passed to
        /// AircraftFlagSig.
        /// </summary>
        static readonly SigDef DefP9 = new SigDef
        {
            Name = "P9 aircraft big-veh",
            Key = "p9",
            Sig = AircraftFlagSig(0x06, 0x05),
            WildAt = 7,
            Original = AircraftFlagOriginal,
            Patched = AircraftFlagPatched
        };

        static readonly SigDef DefP10 = new SigDef
        {
            Name = "P10 aircraft model",
            Key = "p10",
            Sig = AircraftFlagSig(0x05, 0x00),
            WildAt = 7,
            Original = AircraftFlagOriginal,
            Patched = AircraftFlagPatched
        };

        static readonly SigDef DefP11 = new SigDef
        {
            Name = "P11 auto shop var",
            Key = "p11",
            Sig = VarPredicateSig(VariationAutoShop),
            WildAt = 5,
            Original = VarPredOriginal,
            Patched = VarPredPatched
        };

        /// <summary>
        /// Legacy definitions carry the same Key values as the Enhanced ones, so cache lines and
        /// PatchNames look the same, while CachePath keeps the two editions in separate files.
        /// </summary>
        static readonly SigDef[] LegacyDefs =
        {
            new SigDef { Name = "P1 car meet var", Key = "p1", Sig = LegacyVarPredicateSig(VariationCarMeet), WildAt = 5, Original = LegacyVarPredOriginal, Patched = LegacyVarPredPatched },
            new SigDef { Name = "P3 intro", Key = "p3", Sig = LegacyP3Sig, WildAt = 17, Original = LegacyCutsceneOriginal, Patched = LegacyCutscenePatched },
            new SigDef { Name = "P4 shop lockdown", Key = "p4", Sig = LegacyP4Sig, WildAt = 8, Original = LegacyP4Original, Patched = LegacyP4Patched },
            new SigDef { Name = "P5 hacker truck var", Key = "p5", Sig = LegacyVarPredicateSig(VariationHackerTruck), WildAt = 5, Original = LegacyVarPredOriginal, Patched = LegacyVarPredPatched },
            new SigDef { Name = "P6 hangar var", Key = "p6", Sig = LegacyVarPredicateSig(VariationHangar), WildAt = 5, Original = LegacyVarPredOriginal, Patched = LegacyVarPredPatched },
            new SigDef { Name = "P7 fixer hq var", Key = "p7", Sig = LegacyVarPredicateSig(VariationFixerHq), WildAt = 5, Original = LegacyVarPredOriginal, Patched = LegacyVarPredPatched },
            new SigDef { Name = "P8 fixer hq intro", Key = "p8", Sig = LegacyP8Sig, WildAt = 7, Original = LegacyCutsceneOriginal, Patched = LegacyCutscenePatched },
            new SigDef { Name = "P9 aircraft big-veh", Key = "p9", Sig = LegacyAircraftFlagSig(0x06, 0x05), WildAt = 7, Original = LegacyAircraftFlagOriginal, Patched = LegacyAircraftFlagPatched },
            new SigDef { Name = "P10 aircraft model", Key = "p10", Sig = LegacyAircraftFlagSig(0x05, 0x00), WildAt = 7, Original = LegacyAircraftFlagOriginal, Patched = LegacyAircraftFlagPatched },
            new SigDef { Name = "P11 auto shop var", Key = "p11", Sig = LegacyVarPredicateSig(VariationAutoShop), WildAt = 5, Original = LegacyVarPredOriginal, Patched = LegacyVarPredPatched }
        };

        /// <summary>
        /// The active set of definitions; every patch, cache and verification loop goes through it,
        /// and InitDefs sets each AnchorAt here.
        /// </summary>
        static readonly SigDef[] AllDefs = Edition == GameEdition.Legacy ? InitDefs(LegacyDefs) : InitDefs(DefP1, DefP3, DefP4, DefP5, DefP6, DefP7, DefP8, DefP9, DefP10, DefP11);

        /// <summary>
        /// Fills AnchorAt in place and returns the same array, so the definitions are ready when
        /// AllDefs is assigned.
        /// </summary>
        static SigDef[] InitDefs(params SigDef[] defs)
        {
            foreach (SigDef d in defs)
            {
                d.AnchorAt = PickAnchor(d);
            }

            return defs;
        }

        /// <summary>
        /// Picks the first index with the lowest AnchorFreq weight outside the window. Example:
        /// weights 50, 10, 10, 30, 5 at indices 0 to 4 with WildAt 3 and a four-byte Original skip
        /// indices 3 and 4 and return 1, since only a strictly lower weight replaces the best.
        /// </summary>
        static int PickAnchor(SigDef d)
        {
            int best = 0;
            int bestF = int.MaxValue;
            for (int i = 0; i < d.Sig.Length; i++)
            {
                if (InWild(d, i))
                {
                    continue;
                }

                int f = AnchorFreq[d.Sig[i]];
                if (f < bestF)
                {
                    bestF = f;
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// True for the window indices; with WildAt 5 and a four-byte Original, indices 5 to 8 are
        /// inside.
        /// </summary>
        static bool InWild(SigDef d, int i)
        {
            return i >= d.WildAt && i < d.WildAt + d.Original.Length;
        }

        /// <summary>
        /// Builds the 44-byte predicate signature with ShopId and the given variation inlined as
        /// bytes; all sites built from it use WildAt 5.
        /// </summary>
        static byte[] VarPredicateSig(byte variation)
        {
            return new byte[] {
                0x2D, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x06, 0x56, 0x04, 0x00, 0x71, 0x2E, 0x00,
                0x01, 0x50, 0xFE, 0x02, 0x25, ShopId, 0x57, 0x0F, 0x00, 0x4F, 0xFE, 0x02, 0x47, 0xAB, 0x02, 0x25,
                variation, 0x57, 0x04, 0x00, 0x72, 0x2E, 0x00, 0x01, 0x71, 0x2E, 0x00, 0x01
            };
        }

        static byte[] LegacyVarPredicateSig(byte variation)
        {
            return new byte[] {
                0x2D, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x06, 0x56, 0x04, 0x00, 0x71, 0x2E, 0x00,
                0x01, 0x50, 0xFC, 0x02, 0x25, ShopId, 0x57, 0x0F, 0x00, 0x4F, 0xFC, 0x02, 0x47, 0xA7, 0x02, 0x25,
                variation, 0x57, 0x04, 0x00, 0x72, 0x2E, 0x00, 0x01, 0x71, 0x2E, 0x00, 0x01
            };
        }

        /// <summary>
        /// Builds the 40-byte aircraft signature with the two given values inserted at fixed
        /// positions; both sites built from it use WildAt 7.
        /// </summary>
        static byte[] AircraftFlagSig(byte flagLocal, byte modelLocal)
        {
            return new byte[] {
                0x71, 0x39, flagLocal, 0x2C, 0x01, 0x04, 0x95, 0x00, 0x00, 0x00, 0x00, 0x2A, 0x56, 0x13, 0x00,
                0x38, modelLocal, 0x2C, 0x05, 0x02, 0x5A, 0x2A, 0x06, 0x56, 0x07, 0x00, 0x38, modelLocal, 0x2C,
                0x05, 0x04, 0x39, 0x20, 0x1F, 0x56, 0x03, 0x00, 0x72, 0x39, flagLocal
            };
        }

        static byte[] LegacyAircraftFlagSig(byte flagLocal, byte modelLocal)
        {
            return new byte[] {
                0x71, 0x39, flagLocal, 0x2C, 0x01, 0x02, 0x69, 0x00, 0x00, 0x00, 0x00, 0x2A, 0x56, 0x13, 0x00,
                0x38, modelLocal, 0x2C, 0x05, 0x01, 0x8A, 0x2A, 0x06, 0x56, 0x07, 0x00, 0x38, modelLocal, 0x2C,
                0x05, 0x00, 0x91, 0x20, 0x1F, 0x56, 0x03, 0x00, 0x72, 0x39, flagLocal
            };
        }

        /// <summary>
        /// Shop and variation the current thread was started with, set in Launch; StaticsPlausible
        /// and LocateStaticsJob match the statics against them, and an adopted thread keeps
        /// whatever values were last set.
        /// </summary>
        static int _launchedVariation = VariationCarMeet;
        static int _launchedShop = ShopId;

        static string LogPath()
        {
            return Path.Combine(DataDir(), "workshops.log");
        }

        /// <summary>
        /// Copies the current log to workshops.prev.log before Log truncates it on the first write
        /// of a session; any failure is ignored and logging goes on.
        /// </summary>
        static void RotateLog()
        {
            try
            {
                string path = LogPath();
                if (!File.Exists(path))
                {
                    return;
                }

                File.Copy(path, Path.Combine(DataDir(), "workshops.prev.log"), true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Appends one timestamped line with Plain applied, under _logLock because the log is
        /// shared with other callers. The first call of a session truncates the file and writes a
        /// header; a write failure is kept in _logError for OnTick to show once.
        /// </summary>
        internal static void Log(string text)
        {
            if (!isDebug)
            {
                return;
            }

            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            try
            {
                lock (_logLock)
                {
                    string header = null;
                    if (!_logStarted)
                    {
                        _logStarted = true;
                        RotateLog();
                        header = "=== Online Workshops in SP, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " ===" + Environment.NewLine
                             + "log dir: " + WhereDidFilesGo() + Environment.NewLine;
                    }

                    // FileMode.Create only on the first write of a session, so the old log
                    // (already copied by RotateLog) is replaced; the share flags let other
                    // programs read or delete the file while it is open.
                    using (var fs = new FileStream(LogPath(), header != null ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    using (var sw = new StreamWriter(fs))
                    {
                        if (header != null)
                        {
                            sw.Write(header);
                        }

                        sw.Write(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + Plain(text) + Environment.NewLine);
                    }
                }
            }
            catch (Exception e)
            {
                _logError = e.GetType().Name + ": " + e.Message;
            }
        }

        /// <summary>
        /// Logs, then shows the text on screen; empty text is neither logged nor shown, and display
        /// errors are swallowed.
        /// </summary>
        static void Notify(string text)
        {
            Log(text);
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            try
            {
                GTA.UI.Notification.Show(text);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Keeps one message on screen through MaintainSticky; empty text clears it, and the same
        /// text already showing is left alone so it does not flicker.
        /// </summary>
        static void StickyNotify(string text, bool log = true)
        {
            if (log)
            {
                Log(text);
            }

            if (string.IsNullOrEmpty(text))
            {
                StickyClear();
                return;
            }

            if (text == _stickyText && _stickyHandle != 0)
            {
                return;
            }

            _stickyText = text;
            // Zeroing _stickyNextAt makes the MaintainSticky call below replace the old
            // notification at once rather than after the refresh delay.
            _stickyNextAt = 0;
            MaintainSticky();
        }

        static void StickyClear()
        {
            _stickyText = null;
            HideSticky();
        }

        static void HideSticky()
        {
            if (_stickyHandle == 0)
            {
                return;
            }

            try
            {
                GTA.UI.Notification.Hide(_stickyHandle);
            }
            catch (Exception) { }

            _stickyHandle = 0;
        }

        /// <summary>
        /// Notifications fade on their own, so while text is set the shown one is hidden and shown
        /// again every StickyRefreshMs (3000 ms).
        /// </summary>
        static void MaintainSticky()
        {
            if (_stickyText == null)
            {
                return;
            }

            if (_stickyHandle != 0 && Game.GameTime < _stickyNextAt)
            {
                return;
            }

            HideSticky();
            try
            {
                _stickyHandle = GTA.UI.Notification.Show(_stickyText);
            }
            catch (Exception) { }

            _stickyNextAt = Game.GameTime + StickyRefreshMs;
        }

        /// <summary>
        /// States in which the chain is loading or patching, the only ones that show the ETA
        /// notice.
        /// </summary>
        static bool BootBusy(Boot b)
        {
            return b == Boot.LoadYsc || b == Boot.Patch || b == Boot.PatchWait || b == Boot.PatchRetry || b == Boot.Reload || b == Boot.ReloadWait;
        }

        /// <summary>
        /// Restarts the notice clock and progress, so the first notice appears 1500 ms later and
        /// the ETA may start high again.
        /// </summary>
        static void BeginBootNotice()
        {
            _bootStartedAt = Game.GameTime;
            _etaNextAt = 0;
            _etaShown = 0;
            _scanPermille = 0;
        }

        /// <summary>
        /// Shows the ETA only in busy states, only after NoticeDelayMs has passed since the phase
        /// began, and at most once per EtaRefreshMs; log is false so the changing countdown does
        /// not fill the log.
        /// </summary>
        static void MaintainBootNotice()
        {
            if (!BootBusy(_boot))
            {
                return;
            }

            if (Game.GameTime - _bootStartedAt < NoticeDelayMs)
            {
                return;
            }

            if (Game.GameTime < _etaNextAt)
            {
                return;
            }

            _etaNextAt = Game.GameTime + EtaRefreshMs;
            int sec = EtaSeconds();
            StickyNotify("~y~Initializing MP script. Please wait.\n~s~Workshops will not work during initialization.\n~y~About " + sec + (sec == 1 ? " second" : " seconds") + " remaining", false);
        }

        /// <summary>
        /// Scales elapsed time by remaining progress. Example: 10000 ms elapsed at 250 permille
        /// gives 10000 * 750 / 250 = 30000 ms, rounded up to 30 s. Below 20 permille the 30 s
        /// fallback is used, the result is kept within 1 to 300 s, and it never rises above the
        /// value shown before.
        /// </summary>
        static int EtaSeconds()
        {
            int elapsed = Game.GameTime - _bootStartedAt;
            int permil = _scanPermille;

            int sec = permil < 20 || elapsed <= 0
                ? EtaFallbackSec
                : (int)((elapsed * (long)(1000 - permil) / permil + 999) / 1000);

            if (sec < 1)
            {
                sec = 1;
            }

            if (sec > EtaMaxSec)
            {
                sec = EtaMaxSec;
            }

            if (_etaShown > 0 && sec > _etaShown)
            {
                sec = _etaShown;
            }

            _etaShown = sec;
            return sec;
        }

        /// <summary>
        /// Clears the ETA notice and announces readiness; MaintainBoot calls it once the patches
        /// are in place.
        /// </summary>
        static void BootDone()
        {
            StickyClear();
            Notify("~g~Online Workshops ready");
        }

        /// <summary>
        /// Drops three-character colour tokens such as "~g~" and turns line breaks into spaces, so
        /// "~g~ready\nok" becomes "ready ok" and each log entry stays on one line.
        /// </summary>
        static string Plain(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '~' && i + 2 < text.Length && text[i + 2] == '~')
                {
                    i += 2;
                    continue;
                }

                sb.Append(c == '\n' || c == '\r' ? ' ' : c);
            }

            return sb.ToString();
        }

        public static bool IsReady
        {
            get
            {
                return _patched;
            }
        }

        /// <summary>
        /// True while OnTick ran within the last 2000 ms; false before the first tick since
        /// _lastTick starts at zero.
        /// </summary>
        public static bool IsTicking
        {
            get
            {
                return _lastTick != 0 && Game.GameTime - _lastTick < 2000;
            }
        }

        /// <summary>
        /// One-line snapshot of the statics and shop flag globals for logs. Statics reads after the
        /// first ignore failures and show 0, and failed global reads show FFFFFFFF.
        /// </summary>
        public static string StateLine()
        {
            if (_statics == IntPtr.Zero)
            {
                return "statics are gone";
            }

            int stage;
            if (!ReadStatic(_statics, StShopStage, out stage))
            {
                return "statics unreadable";
            }

            int browse;
            ReadStatic(_statics, StBrowseStage, out browse);

            int inShop, dataSet, keeper, snap, ctx, var, shopFlags, shopId;
            int intro;
            ReadStatic(_statics, StIntroStep, out intro);
            ReadStatic(_statics, StPlayerInShop, out inShop);
            ReadStatic(_statics, StDataSet, out dataSet);
            ReadStatic(_statics, StKeeperPed, out keeper);
            ReadStatic(_statics, StVehMod, out snap);
            ReadStatic(_statics, StContextId, out ctx);
            ReadStatic(_statics, StVariation, out var);
            ReadStatic(_statics, StShopFlags, out shopFlags);
            ReadStatic(_statics, StShop, out shopId);

            int flags44 = SafeReadGlobal(FlagsSlotSuperMod);
            int flags45 = SafeReadGlobal(FlagsSlot);
            int flagsLo = SafeReadGlobal(FlagsSlotSuperMod - 1);

            return "stage=" + stage + " browse=" + browse + " intro=" + intro + " inShop=" + inShop + " dataSet=" + dataSet + " keeper=" + keeper + " veh=" + snap
                   + " ctx=" + ctx + " shop=" + shopId + " var=" + var + " launch=" + _launchedShop + "/" + _launchedVariation + " allowed=" + ((shopFlags >> FlagInitialAssetsRequested) & 1) + " flags=0x" + shopFlags.ToString("X8")
                   + " f44=0x" + flags44.ToString("X8") + " bit11=" + ((flags44 >> BitShopSlotLive) & 1)
                   + " f45=0x" + flags45.ToString("X8")
                   + " fLo=0x" + flagsLo.ToString("X8")
                   + " thread=" + (OurThreadAlive() ? "alive" : "DEAD") + " tick=" + (IsTicking ? "ok" : "STALLED");
        }

        /// <summary>
        /// True only while the shop stage is BrowseItems and the browse stage is Init, Intro or
        /// Browsing; any unreadable value counts as not active.
        /// </summary>
        public static bool IsTuningActive
        {
            get
            {
                if (_statics == IntPtr.Zero)
                {
                    return false;
                }

                int stage;
                if (!ReadStatic(_statics, StShopStage, out stage))
                {
                    return false;
                }

                int browse;
                if (!ReadStatic(_statics, StBrowseStage, out browse))
                {
                    return false;
                }

                return stage == ShopStageBrowseItems && (browse == BrowseStageInit || browse == BrowseStageIntro || browse == BrowseStageBrowsing);
            }
        }

        public static bool StartTuning()
        {
            return StartTuning(VariationCarMeet);
        }

        /// <summary>
        /// Fixed player pose for each supported variation; any other value returns false with a
        /// zero position, which makes PrepareInterior release the interior and fail.
        /// </summary>
        public static bool GetBrowsePose(int variation, out Vector3 pos, out float heading)
        {
            switch (variation)
            {
                case VariationBennys: pos = new Vector3(-211.888f, -1324.1129f, 29.8893f); heading = 163.8972f; return true;
                case VariationHangar: pos = new Vector3(-1266.802f, -3014.837f, -49.0f); heading = 0.0f; return true;

                case VariationHackerTruck: pos = new Vector3(-1420.8846f, -3014.8914f, -80.6422f); heading = 18.8886f; return true;
                case VariationCarMeet: pos = new Vector3(-2169.811f, 1155.823f, -25.0f); heading = 179.5f; return true;

                case VariationAutoShop: pos = new Vector3(-1351.707f, 155.8296f, -100.1944f); heading = 178.7478f; return true;
                case VariationFixerHq: pos = new Vector3(-1065.526f, -74.694f, -91.2f); heading = 90.0f; return true;
                case VariationBunker: pos = new Vector3(834.2265f, -3234.795f, -98.4865f); heading = 62.28f; return true;
                default: pos = Vector3.Zero; heading = 0.0f; return false;
            }
        }

        /// <summary>
        /// Interior type name for the typed lookup in PrepareInterior; null falls back to finding
        /// the interior by coordinates only.
        /// </summary>
        static string GetInteriorName(int variation)
        {
            switch (variation)
            {
                case VariationBennys: return "lr_supermod_int";
                case VariationCarMeet: return "tr_tuner_car_meet";
                case VariationBunker: return "gr_grdlc_int_02";

                case VariationHangar: return "sm_smugdlc_int_01";

                case VariationHackerTruck: return "ba_dlc_int_03_ba";
                case VariationAutoShop: return "tr_tuner_mod_garage";
                case VariationFixerHq: return "sf_dlc_garage_sec";
                default: return null;
            }
        }

        public static bool GetBrowsePos(int variation, out Vector3 pos)
        {
            float unused;
            return GetBrowsePose(variation, out pos, out unused);
        }

        /// <summary>
        /// Entity sets enabled after pinning; only the hangar and auto shop have any, and the
        /// shared empty array makes PopulateInterior return early for the rest.
        /// </summary>
        static string[] GetInteriorEntitySets(int variation)
        {
            switch (variation)
            {
                case VariationHangar:
                    return new[] { "set_tint_shell", "set_modarea", "set_crane_tint", "set_bedroom_tint", HangarLighting, HangarFloor, HangarWallTint, HangarOffice, HangarBedroom };
                case VariationHackerTruck:
                    return EmptySets;
                case VariationAutoShop:
                    return new[] { AutoShopStyle, AutoShopLift, AutoShopBedroom, "entity_set_lightbox" };
                case VariationBennys:
                    return EmptySets;
                default:
                    return EmptySets;
            }
        }

        /// <summary>
        /// Blocks the script with Script.Wait(0) loops: waits up to 5000 ms for a valid interior at
        /// the browse position, pins it, waits up to 5000 ms for it to be ready, enables its entity
        /// sets, then returns the load scene result.
        /// </summary>
        public static bool PrepareInterior(int variation)
        {
            Vector3 pos;
            if (!GetBrowsePos(variation, out pos))
            {
                ReleaseInterior();
                return false;
            }

            FocusOn(pos);

            string want = GetInteriorName(variation);
            int interior = 0;
            bool typeHit = false;
            int started = Game.GameTime;
            while (true)
            {
                // The typed lookup runs first so the named interior wins when several overlap; a
                // zero result falls back to the plain coordinate lookup on the same tick.
                if (want != null)
                {
                    interior = Function.Call<int>((Hash)N_GET_INTERIOR_AT_COORDS_WITH_TYPE, pos.X, pos.Y, pos.Z, want);
                    typeHit = interior != 0;
                }

                if (interior == 0)
                {
                    interior = Function.Call<int>((Hash)N_GET_INTERIOR_AT_COORDS, pos.X, pos.Y, pos.Z);
                }

                if (interior != 0 && Function.Call<bool>((Hash)N_IS_VALID_INTERIOR, interior))
                {
                    break;
                }

                if (Game.GameTime - started > InteriorReadyTimeoutMs)
                {
                    ReleaseInterior();
                    Log("~o~interior '" + (want ?? "?") + "' not found at " + pos);
                    return false;
                }
                Script.Wait(0);
            }

            // Pins only when the found interior differs from the one already pinned, so calling
            // this again for the same place neither unpins nor pins again.
            if (_pinnedInterior != interior)
            {
                ReleaseInterior();
                Function.Call((Hash)N_PIN_INTERIOR_IN_MEMORY, interior);
                _pinnedInterior = interior;
            }

            started = Game.GameTime;
            while (!Function.Call<bool>((Hash)N_IS_INTERIOR_READY, interior))
            {
                if (Game.GameTime - started > InteriorReadyTimeoutMs)
                {
                    Log("~o~interior did not load in time");
                    return false;
                }

                Script.Wait(0);
            }

            // The log marks whether the interior matched the wanted type name or was only found by
            // coordinates.
            Log("interior " + interior + " ready for var " + variation + " @ " + pos + (typeHit ? " (matched '" + want + "')" : " (~o~NOT '" + (want ?? "?") + "' - found by coords only)"));
            _activeVariation = variation;
            PopulateInterior(interior, variation);

            return WaitForLoadScene(pos);
        }

        /// <summary>
        /// Moves streaming focus to the browse position and asks for collision there; _focusForced
        /// lets ReleaseStreamingFocus clear it later.
        /// </summary>
        static void FocusOn(Vector3 pos)
        {
            Function.Call((Hash)N_SET_FOCUS_POS_AND_VEL, pos.X, pos.Y, pos.Z, 0f, 0f, 0f);
            Function.Call((Hash)N_REQUEST_COLLISION_AT_COORD, pos.X, pos.Y, pos.Z);
            _focusForced = true;
        }

        /// <summary>
        /// Clears focus only when FocusOn set it, so it can be called from ReleaseInterior on every
        /// exit path.
        /// </summary>
        public static void ReleaseStreamingFocus()
        {
            if (!_focusForced)
            {
                return;
            }

            _focusForced = false;

            try
            {
                Function.Call((Hash)N_CLEAR_FOCUS);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Starts a 100 m load scene at the position and polls for up to 10000 ms, asking for
        /// collision again each frame; returns false on timeout.
        /// </summary>
        static bool WaitForLoadScene(Vector3 pos)
        {
            Function.Call((Hash)N_NEW_LOAD_SCENE_START_SPHERE, pos.X, pos.Y, pos.Z, LoadSceneRadius, 0);

            bool ready = false;
            int started = Game.GameTime;
            while (Game.GameTime - started <= LoadSceneTimeoutMs)
            {
                if (Function.Call<bool>((Hash)N_IS_NEW_LOAD_SCENE_LOADED))
                {
                    ready = true;
                    break;
                }

                Function.Call((Hash)N_REQUEST_COLLISION_AT_COORD, pos.X, pos.Y, pos.Z);
                Script.Wait(0);
            }

            // The load scene is stopped on both the success and the timeout path, so none is left
            // running.
            Function.Call((Hash)N_NEW_LOAD_SCENE_STOP);

            if (!ready)
            {
                Log("~o~load scene timed out at " + pos);
            }

            return ready;
        }

        /// <summary>
        /// Enables each entity set, refreshes the interior and waits up to 5000 ms for it to be
        /// ready again; a timeout is only logged.
        /// </summary>
        static void PopulateInterior(int interior, int variation)
        {
            string[] sets = GetInteriorEntitySets(variation);
            if (sets.Length == 0)
            {
                return;
            }

            for (int i = 0; i < sets.Length; i++)
            {
                Function.Call((Hash)N_ACTIVATE_INTERIOR_ENTITY_SET, interior, sets[i]);
            }

            Function.Call((Hash)N_REFRESH_INTERIOR, interior);

            int started = Game.GameTime;
            while (!Function.Call<bool>((Hash)N_IS_INTERIOR_READY, interior))
            {
                if (Game.GameTime - started > InteriorReadyTimeoutMs)
                {
                    Log("~o~interior did not reload after entity sets");
                    return;
                }

                Script.Wait(0);
            }
        }

        /// <summary>
        /// Only the hacker truck variation gets its viewport room forced while tuning.
        /// </summary>
        static bool NeedsViewportRoom(int variation)
        {
            return variation == VariationHackerTruck;
        }

        /// <summary>
        /// While a hacker truck session is active and an interior is pinned, sets the viewport room
        /// from the player's current room key each tick; when that stops being true it releases
        /// once. A room key of zero is skipped.
        /// </summary>
        static void MaintainViewportRoom()
        {
            bool wanted = IsTuningActive && _pinnedInterior != 0 && NeedsViewportRoom(_activeVariation);
            if (!wanted)
            {
                if (_viewportForced)
                {
                    _viewportForced = false;
                    ReleaseViewportRoom();
                }

                return;
            }

            Ped ped = Game.Player.Character;
            if (ped == null || !ped.Exists())
            {
                return;
            }

            int room = Function.Call<int>((Hash)N_GET_ROOM_KEY_FROM_ENTITY, ped.Handle);
            if (room == 0)
            {
                return;
            }

            Function.Call((Hash)N_SET_ROOM_FOR_GAME_VIEWPORT_BY_KEY, room);
            _viewportForced = true;
        }

        /// <summary>
        /// Sets the viewport room to the player's current room key, or to 0 when there is no player
        /// ped.
        /// </summary>
        static void ReleaseViewportRoom()
        {
            int room = 0;

            Ped ped = Game.Player.Character;
            if (ped != null && ped.Exists())
            {
                room = Function.Call<int>((Hash)N_GET_ROOM_KEY_FROM_ENTITY, ped.Handle);
            }

            Function.Call((Hash)N_SET_ROOM_FOR_GAME_VIEWPORT_BY_KEY, room);
        }

        static int _probeInterior = -1;
        static int _probeRoom = -1;

        /// <summary>
        /// Debug-only tracing while tuning: the first active tick logs a baseline interior, room
        /// and entity set state, later ticks log only changes, and leaving tuning clears the
        /// baseline.
        /// </summary>
        static void ProbeInterior()
        {
            if (!isDebug)
            {
                return;
            }

            if (!IsTuningActive)
            {
                if (_probeArmed)
                {
                    _probeArmed = false;
                    _probeInterior = -1;
                    _probeRoom = -1;
                }

                return;
            }

            Ped ped = Game.Player.Character;
            if (ped == null || !ped.Exists())
            {
                return;
            }

            int interior = Function.Call<int>((Hash)N_GET_INTERIOR_FROM_ENTITY, ped.Handle);
            int room = Function.Call<int>((Hash)N_GET_ROOM_KEY_FROM_ENTITY, ped.Handle);

            ProbeExtras(ped);

            bool sets = false;
            string[] want = GetInteriorEntitySets(_activeVariation);
            if (interior != 0 && want.Length > 0)
            {
                // Only the first entity set of the variation is checked as a marker for whether
                // the sets are active.
                sets = Function.Call<bool>((Hash)N_IS_INTERIOR_ENTITY_SET_ACTIVE, interior, want[0]);
            }

            if (!_probeArmed)
            {
                _probeArmed = true;
                _probeInterior = interior;
                _probeRoom = room;
                _probeSets = sets;
                Log("probe start: int=" + interior + " room=" + room + " sets=" + sets);
                return;
            }

            if (interior != _probeInterior || room != _probeRoom || sets != _probeSets)
            {
                Log("~o~probe: int " + _probeInterior + "->" + interior + " room " + _probeRoom + "->" + room + " sets " + _probeSets + "->" + sets);
                _probeInterior = interior;
                _probeRoom = room;
                _probeSets = sets;
            }
        }

        public static int PinnedInterior
        {
            get
            {
                return _pinnedInterior;
            }
        }

        /// <summary>
        /// Keeps an entity in the pinned interior; does nothing when no interior is pinned or the
        /// handle is zero.
        /// </summary>
        public static void RetainInInterior(int entityHandle)
        {
            if (_pinnedInterior == 0 || entityHandle == 0)
            {
                return;
            }

            try
            {
                Function.Call((Hash)N_RETAIN_ENTITY_IN_INTERIOR, entityHandle, _pinnedInterior);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// False when nothing is pinned or the handle is zero, otherwise compares the entity's
        /// interior with the pinned one.
        /// </summary>
        public static bool IsInPinnedInterior(int entityHandle)
        {
            if (_pinnedInterior == 0 || entityHandle == 0)
            {
                return false;
            }

            return GetInteriorOf(entityHandle) == _pinnedInterior;
        }

        public static int GetRoomOf(int entityHandle)
        {
            if (entityHandle == 0)
            {
                return 0;
            }

            return Function.Call<int>((Hash)N_GET_ROOM_KEY_FROM_ENTITY, entityHandle);
        }

        /// <summary>
        /// Debug report of the player's position, heading, interior and room, with a check against
        /// one room name hash and a typed lookup of the hangar interior at that spot.
        /// </summary>
        public static void ReportSpot()
        {
            Ped ped = Game.Player.Character;
            if (ped == null || !ped.Exists())
            {
                return;
            }

            Vector3 p = ped.Position;
            int interior = GetInteriorOf(ped.Handle);
            int room = GetRoomOf(ped.Handle);
            string line = "spot: ped @ " + p + " head=" + ped.Heading.ToString("0.0") + " int=" + interior + " room=" + room + " hangarRoom=" + (room == Game.GenerateHash("GtaMloRoom001")) + " smugAtCoords=" + Function.Call<int>((Hash)N_GET_INTERIOR_AT_COORDS_WITH_TYPE, p.X, p.Y, p.Z, "sm_smugdlc_int_01");
            Log(line);
        }

        public static int GetInteriorOf(int entityHandle)
        {
            if (entityHandle == 0)
            {
                return 0;
            }

            return Function.Call<int>((Hash)N_GET_INTERIOR_FROM_ENTITY, entityHandle);
        }

        /// <summary>
        /// Logs the ped, vehicle and camera positions at most every 500 ms.
        /// </summary>
        static void ProbeExtras(Ped ped)
        {
            if (Game.GameTime - _extrasAt < 500)
            {
                return;
            }

            _extrasAt = Game.GameTime;

            Vector3 cam = GameplayCamera.Position;
            Vehicle veh = ped.CurrentVehicle;
            string vehPart = "veh=none";
            if (veh != null && veh.Exists())
            {
                vehPart = "veh @ " + veh.Position + " int=" + GetInteriorOf(veh.Handle) + " room=" + GetRoomOf(veh.Handle);
            }

            Log("probe+: ped @ " + ped.Position + " inVeh=" + (veh != null && veh.Exists()) + "  " + vehPart + "  cam @ " + cam);
        }

        /// <summary>
        /// Clears forced focus first, then unpins the interior if one is pinned and resets
        /// _activeVariation so the viewport and probe code stop.
        /// </summary>
        static void ReleaseInterior()
        {
            ReleaseStreamingFocus();

            if (_pinnedInterior == 0)
            {
                return;
            }

            try
            {
                Function.Call((Hash)N_UNPIN_INTERIOR, _pinnedInterior);
            }
            catch (Exception) { }

            _pinnedInterior = 0;
            _activeVariation = -1;
        }

        public static bool StartTuning(int variation)
        {
            return StartTuning(variation, ShopId);
        }

        /// <summary>
        /// Refuses before the patches are in place and treats a session already active, arming or
        /// pending as success. It requires the player to be in a vehicle, prepares the interior,
        /// and then either arms at once or records the request for MaintainBoot.
        /// </summary>
        public static bool StartTuning(int variation, int shopId)
        {
            if (!IsReady)
            {
                Log("~o~tuning is not ready yet: " + _boot);
                return false;
            }

            if (IsTuningActive || _arming || _activateRequested)
            {
                return true;
            }

            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return false;
            }

            Vehicle veh = player.CurrentVehicle;
            if (veh == null || !veh.Exists())
            {
                Log("~o~get in a vehicle - tuning works on the player's vehicle");
                return false;
            }

            // Blocks until the interior is ready or timed out; the result is not checked, so a
            // session can start with the interior missing.
            PrepareInterior(variation);

            // Fast path: with a live thread and known statics the session is armed at once;
            // otherwise the pending fields make MaintainBoot go through Start and InitWait to arm
            // later.
            if (_boot == Boot.Ready && _statics != IntPtr.Zero && OurThreadAlive())
            {
                return ArmSession(variation, shopId);
            }

            _pendingVariation = variation;
            _pendingShop = shopId;
            _activateRequested = true;
            _tuningRequested = true;
            _dormant = false;
            _leaving = false;
            _sawBrowsing = false;
            Log("~g~tuning requested (shop " + shopId + " var " + variation + ") - launching " + ScriptName + " veh=" + veh.DisplayName + "/" + veh.ClassType);
            return true;
        }

        /// <summary>
        /// Writes the wanted shop, variation and WaitForEntry stage into the statics and starts the
        /// arm timer. If the shop is already in EntryIntro, WaitForTrigger or BrowseItems it adopts
        /// that session unchanged. Any failed write releases the interior and returns false.
        /// </summary>
        static bool ArmSession(int variation, int shopId)
        {
            Ped player = Game.Player.Character;
            Vehicle veh = player != null && player.Exists() ? player.CurrentVehicle : null;
            if (veh == null || !veh.Exists())
            {
                Log("~o~arming aborted: player is not in a vehicle");
                ReleaseInterior();
                return false;
            }

            _dormant = false;
            _leaving = false;
            _sawBrowsing = false;
            _tuningRequested = true;

            int curStage, curBrowse;
            if (ReadStatic(_statics, StShopStage, out curStage) && ReadStatic(_statics, StBrowseStage, out curBrowse))
            {
                if (curStage == ShopStageBrowseItems
                    || curStage == ShopStageEntryIntro
                    || curStage == ShopStageWaitForTrigger)
                {
                    _arming = false;
                    // A session adopted while already browsing counts as having reached browsing,
                    // so a later Outro or Bail is treated as the player leaving.
                    _sawBrowsing = curBrowse == BrowseStageBrowsing;
                    Log("~g~shop had already entered on its own (stage=" + curStage + " browse=" + curBrowse + ") - adopting the live session instead of re-arming: " + StateLine());
                    return true;
                }
            }

            if (!WriteStatic(_statics, StShop, shopId))
            {
                ReleaseInterior();
                return false;
            }

            // Only the ShopId shop takes a variation, written both to its static and to
            // SubIdGlobal; the super-mod shop only gets its available bit set.
            if (shopId == ShopId)
            {
                if (!WriteStatic(_statics, StVariation, variation))
                {
                    ReleaseInterior();
                    return false;
                }

                WriteGlobal(SubIdGlobal, variation);
            }
            else
            {
                SetBit(FlagsSlotSuperMod, BitShopAvailable);

            }

            // Moving the stage to WaitForEntry is what starts the entry; MaintainShopExit then
            // watches for BrowseItems or the 10000 ms timeout.
            if (!WriteStatic(_statics, StShopStage, ShopStageWaitForEntry))
            {
                ReleaseInterior();
                return false;
            }

            _arming = true;
            _armTimer = Game.GameTime;
            _armLog = Game.GameTime;
            Log("~g~tuning started, shop " + shopId + " variation " + variation + " veh=" + veh.DisplayName + "/" + veh.ClassType + ": " + StateLine());
            return true;
        }

        /// <summary>
        /// Variations that can be launched through ShopId; VariationBunker and VariationBennys are
        /// missing, so LaunchVariation replaces them with VariationCarMeet and StaticsPlausible
        /// rejects them.
        /// </summary>
        static bool IsKnownVariation(int v)
        {
            return v == VariationHangar || v == VariationHackerTruck || v == VariationCarMeet || v == VariationAutoShop || v == VariationFixerHq;
        }

        /// <summary>
        /// Moves a thread waiting at WaitForEntry to Idle and marks it dormant, so MaintainShopExit
        /// does not end that session; returns false while arming, without statics, or at any other
        /// stage.
        /// </summary>
        public static bool ParkShopIfWaiting()
        {
            if (_statics == IntPtr.Zero || !OurThreadAlive())
            {
                return false;
            }

            if (_arming)
            {
                return false;
            }

            int stage;
            if (!ReadStatic(_statics, StShopStage, out stage))
            {
                return false;
            }

            if (stage != ShopStageWaitForEntry)
            {
                return false;
            }

            if (!WriteStatic(_statics, StShopStage, ShopStageIdle))
            {
                return false;
            }

            _dormant = true;
            _leaving = false;
            _sawBrowsing = false;
            _tuningRequested = false;
            Log("~o~shop parked in IDLE by the fallback watchdog");
            return true;
        }

        public static bool StartTuningHangar()
        {
            return StartTuning(VariationHangar);
        }

        public static bool StartTuningHackerTruck()
        {
            return StartTuning(VariationHackerTruck);
        }

        public static bool StartTuningFixerHq()
        {
            return StartTuning(VariationFixerHq);
        }

        public static bool StartTuningAutoShop()
        {
            return StartTuning(VariationAutoShop);
        }

        public static bool StartTuningBennys()
        {
            return StartTuning(VariationBennys, ShopIdSuperMod);
        }

        /// <summary>
        /// Requests an exit by writing Bail; _leaving then lets MaintainShopExit end the session
        /// once the stage returns to WaitForEntry. Returns false when nothing is active or the
        /// write fails.
        /// </summary>
        public static bool StopTuning()
        {
            if (_statics == IntPtr.Zero)
            {
                return false;
            }

            if (!IsTuningActive)
            {
                return false;
            }

            if (!WriteStatic(_statics, StBrowseStage, BrowseStageBail))
            {
                return false;
            }

            _sawBrowsing = true;
            _leaving = true;
            return true;
        }

        /// <summary>
        /// Only sets a flag; OnTick runs RestartChain once no worker job is busy.
        /// </summary>
        public static void Restart()
        {
            _restartRequested = true;
        }

        /// <summary>
        /// Order each frame: deliver worker messages, one-time reports, the sticky notice, a
        /// pending restart, the boot chain, the ETA notice, then the keeper ped, exit, viewport,
        /// probe and draw upkeep. Any exception ends the frame early and is logged through
        /// LogStall.
        /// </summary>
        void OnTick(object sender, EventArgs e)
        {
            _lastTick = Game.GameTime;
            try
            {
                string n = _workerNotify;
                if (n != null)
                {
                    _workerNotify = null;
                    Log(n);
                }

                string a = _workerAlert;
                if (a != null)
                {
                    _workerAlert = null;
                    Notify(a);
                }

                // Runs once per session with debug on; DataDir is resolved by WhereDidFilesGo just
                // above, so _dataDir is set before EndsWith is called.
                if (isDebug && !_dirReported)
                {
                    _dirReported = true;
                    Log("files: " + WhereDidFilesGo());

                    if (!_dataDir.EndsWith(DataFolderName, StringComparison.OrdinalIgnoreCase))
                    {
                        GTA.UI.Notification.Show("~o~Workshops: log/cache are NOT in the mod folder\n~s~" + _dataDir);
                    }
                }

                if (_logError != null && !_logErrorShown)
                {
                    _logErrorShown = true;
                    GTA.UI.Notification.Show("~r~Workshops: cannot write workshops.log\n~s~" + _logError);
                }

                MaintainSticky();

                // RestartChain drops the scan cursors, so it waits for the worker to finish rather
                // than cut off a running scan.
                if (_restartRequested && !_workerBusy)
                {
                    _restartRequested = false;
                    RestartChain();
                }
                MaintainBoot();
                MaintainBootNotice();
                // Keeper ped errors are swallowed here so that the exit and viewport upkeep after
                // it still run that frame.
                try
                {
                    KeepHaoPed();
                }
                catch (Exception)
                {
                }

                MaintainShopExit();
                MaintainViewportRoom();
                ProbeInterior();
                UnblockDraw();
            }
            catch (Exception ex)
            {
                LogStall("tick failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// One step of the boot chain per call. Normal path: WaitGame, LoadYsc, Patch or PatchWait,
        /// then Primed; a tuning request adds Start, Statics, StaticsWait, InitWait and Ready.
        /// Patch failures loop through PatchRetry and Reload, and unrecoverable ones go to Failed.
        /// </summary>
        void MaintainBoot()
        {
            switch (_boot)
            {
                case Boot.WaitGame:
                    {
                        if (!GameReady())
                        {
                            return;
                        }

                        if (!_editionLogged)
                        {
                            _editionLogged = true;
                            Log("edition = " + Edition + ", target script = " + ScriptName);
                        }

                        BeginBootNotice();
                        _boot = Boot.LoadYsc;
                        return;
                    }
                case Boot.LoadYsc:
                    {
                        // Request and check run every tick until loaded; the give-up limit is 1800
                        // ticks rather than a time span.
                        if (!Function.Call<bool>((Hash)N_DOES_SCRIPT_EXIST, ScriptName))
                        {
                            Fail(ScriptName + ".ysc not found");
                            return;
                        }

                        Function.Call((Hash)N_REQUEST_SCRIPT, ScriptName);
                        if (!Function.Call<bool>((Hash)N_HAS_SCRIPT_LOADED, ScriptName))
                        {
                            if (++_bootTries > 1800)
                            {
                                Fail(".ysc load timed out");
                            }
                            return;
                        }

                        _bootTries = 0;

                        _boot = Boot.Patch;
                        return;
                    }
                case Boot.Patch:
                    {
                        // With no definitions for this edition the chain fails at once with a
                        // message.
                        if (AllDefs.Length == 0)
                        {
                            Fail(Edition + ": набор патчей для " + ScriptName + " ещё не выведен (Фаза B)");
                            return;
                        }

                        // QuickPatch succeeds only when every definition already has a target that
                        // it can patch or confirm, which happens with cached or previously found
                        // addresses; then no scan is needed.
                        if (QuickPatch())
                        {
                            BootDone();
                            _patched = true;
                            _boot = _activateRequested ? Boot.Start : Boot.Primed;
                            return;
                        }

                        if (_workerBusy)
                        {
                            return;
                        }

                        // Starts one budgeted scan pass on the worker; PatchWait picks up the
                        // result once _workerBusy drops.
                        StartWorkerJob("auto-patching bytecode (" + PatchNames() + ")", PatchBytecodeJob);
                        _boot = Boot.PatchWait;
                        return;
                    }
                case Boot.PatchWait:
                    {
                        if (_workerBusy)
                        {
                            return;
                        }

                        // Counts definitions that are not both verified and targeted; any left
                        // over means another pass or a reload.
                        int left = 0;
                        foreach (SigDef d in AllDefs)
                        {
                            if (!AllPatched(d))
                            {
                                left++;
                            }
                        }

                        if (left > 0)
                        {
                            // Example: the sixth unverified pass moves to Reload and bumps
                            // _reloadCycles; the fourth time that happens exceeds MaxReloadCycles
                            // and the chain fails with each site's State.
                            if (++_patchTries >= MaxPatchTries)
                            {
                                if (++_reloadCycles > MaxReloadCycles)
                                {
                                    string list = "";
                                    foreach (SigDef d in AllDefs)
                                    {
                                        list += (list.Length > 0 ? " | " : "") + d.Name + " " + d.State;
                                    }

                                    Fail("patch did not apply after " + MaxReloadCycles + " reload(s): " + list);
                                    return;
                                }

                                Log("~y~patch stuck - reloading " + ScriptName + " for a clean copy (" + _reloadCycles + "/" + MaxReloadCycles + ") ...");
                                _boot = Boot.Reload;
                                return;
                            }

                            Log("~y~patching bytecode: pass " + (_patchTries + 1) + "/" + MaxPatchTries + ", " + left + " site(s) left ...");
                            _patchRetryAt = Game.GameTime + PatchRetryDelayMs;
                            _boot = Boot.PatchRetry;
                            return;
                        }

                        // Success resets both counters, saves the found addresses, and goes to
                        // Start when a tuning request is waiting, otherwise to Primed.
                        _patchTries = 0;
                        _reloadCycles = 0;
                        BootDone();
                        SaveCache();
                        _patched = true;
                        _boot = _activateRequested ? Boot.Start : Boot.Primed;
                        return;
                    }
                case Boot.PatchRetry:
                    {
                        if (Game.GameTime < _patchRetryAt)
                        {
                            return;
                        }

                        _boot = Boot.Patch;
                        return;
                    }
                // Terminates every instance of the script, releases it and forgets all targets,
                // the patch cursor, the thread and the statics, so the next load is scanned from
                // scratch.
                case Boot.Reload:
                    {
                        TerminateAllInstances();
                        Function.Call((Hash)N_SET_SCRIPT_AS_NO_LONGER_NEEDED, ScriptName);

                        foreach (SigDef d in AllDefs)
                        {
                            d.Target = IntPtr.Zero;
                            d.Verified = false;
                            d.TargetPatchedOnly = false;
                        }

                        _patchCursor = null;
                        _fullSweepDone = false;

                        _patchTries = 0;
                        _handle = 0;
                        _statics = IntPtr.Zero;
                        ResetExitState();

                        _reloadWaitUntil = Game.GameTime + ReloadUnloadTimeoutMs;
                        _boot = Boot.ReloadWait;
                        return;
                    }
                // Waits until the script reports unloaded or ReloadUnloadTimeoutMs passes, then
                // restarts the notice and loads again.
                case Boot.ReloadWait:
                    {
                        bool unloaded = !Function.Call<bool>((Hash)N_HAS_SCRIPT_LOADED, ScriptName);
                        bool timedOut = Game.GameTime >= _reloadWaitUntil;

                        if (!unloaded)
                        {
                            if (!timedOut)
                            {
                                return;
                            }

                            Log("~o~" + ScriptName + " still loaded after unload request - reloading anyway");
                        }
                        else
                        {
                            Log("~y~" + ScriptName + " unloaded - reloading for a clean patch");
                        }

                        BeginBootNotice();
                        _boot = Boot.LoadYsc;
                        return;
                    }
                // Idle state between sessions. A tuning request goes to Start only when the script
                // is still loaded and every patch still reads as patched; otherwise the chain
                // loads and patches again first.
                case Boot.Primed:
                    {
                        if (_activateRequested)
                        {
                            if (Function.Call<bool>((Hash)N_HAS_SCRIPT_LOADED, ScriptName) && PatchesStillInPlace())
                            {
                                _boot = Boot.Start;
                            }
                            else
                            {
                                BeginBootNotice();
                                _boot = Boot.LoadYsc;
                            }

                            return;
                        }

                        // About once a second checks that the patched bytes are still there; if
                        // any site lost them, all targets are forgotten and the chain goes back to
                        // LoadYsc.
                        if (Game.GameTime - _lastPatchCheck > EtaRefreshMs)
                        {
                            _lastPatchCheck = Game.GameTime;
                            if (!PatchesStillInPlace())
                            {
                                Log("~o~bytecode reloaded without patches (savegame?) - re-patching");
                                foreach (SigDef d in AllDefs)
                                {
                                    d.Target = IntPtr.Zero;
                                    d.Verified = false;
                                    d.TargetPatchedOnly = false;
                                }

                                _patchCursor = null;
                                _fullSweepDone = false;

                                _patchTries = 0;
                                _reloadCycles = 0;
                                _patched = false;
                                BeginBootNotice();
                                _boot = Boot.LoadYsc;
                            }
                        }

                        return;
                    }
                // Adopts a running instance when there is one; when a request needs a different
                // shop or variation than the adopted thread was launched with, that thread is
                // killed so Launch starts a matching one. A zero handle after Launch fails the
                // chain.
                case Boot.Start:
                    {
                        _statics = IntPtr.Zero;
                        _staticsRetries = 0;
                        _staticsCursor = null;

                        _handle = AdoptRunningInstance();
                        if (_handle != 0 && _activateRequested)
                        {
                            int wantShop = LaunchShop();
                            int wantVar = LaunchVariation();
                            if (_launchedShop != wantShop || _launchedVariation != wantVar)
                            {
                                Log("~o~adopted instance was launched as shop " + _launchedShop + "/" + _launchedVariation + ", need " + wantShop + "/" + wantVar + " - relaunching");
                                KillStale();
                            }
                        }

                        if (_handle == 0)
                        {
                            Launch();
                        }

                        if (_handle == 0)
                        {
                            Fail("START_NEW_SCRIPT_WITH_ARGS returned 0");
                            return;
                        }
                        _boot = Boot.Statics;
                        return;
                    }
                // Reuses the cached statics address when it still passes StaticsPlausible;
                // otherwise starts a scan pass on the worker. Both paths go to StaticsWait.
                case Boot.Statics:
                    {
                        if (_staticsCached != IntPtr.Zero && StaticsPlausible(_staticsCached))
                        {
                            _statics = _staticsCached;
                            Log("~g~statics @0x" + ((long)_statics).ToString("X") + " (previous address, no scan)");
                            _boot = Boot.StaticsWait;
                            return;
                        }

                        if (_workerBusy)
                        {
                            return;
                        }

                        StartWorkerJob("searching for script statics", LocateStaticsJob);
                        _boot = Boot.StaticsWait;
                        return;
                    }
                case Boot.StaticsWait:
                    {
                        if (_workerBusy)
                        {
                            return;
                        }

                        // An unfinished scan that has not found the block resumes in another pass,
                        // up to MaxStaticsPasses; a found block is saved to the cache.
                        if (_statics == IntPtr.Zero && _staticsCursor != null && !_staticsCursor.Done && ++_staticsRetries < MaxStaticsPasses)
                        {
                            _boot = Boot.Statics;
                            return;
                        }

                        if (_statics != IntPtr.Zero)
                        {
                            _staticsRetries = 0;
                            SaveCache();
                        }

                        _boot = Boot.Ready;

                        // A pending request needs the statics: without them the thread is
                        // terminated and the request dropped; with them the chain waits in
                        // InitWait for the shop to leave its first stage.
                        if (_activateRequested)
                        {
                            if (_statics == IntPtr.Zero)
                            {
                                _activateRequested = false;
                                Log("~o~statics not found - aborting activation, terminating " + ScriptName);
                                EndSession();
                                return;
                            }

                            _initWaitSince = Game.GameTime;
                            _boot = Boot.InitWait;
                            return;
                        }

                        if (_statics == IntPtr.Zero)
                        {
                            Notify("~o~Online Workshops: script statics were not found\n~s~exiting may restart the intro");
                        }
                        else
                        {
                            Log("~g~script statics located");
                        }
                        return;
                    }
                // Waits until the shop stage leaves Initialise, or the stage cannot be read, or
                // InitWaitMs passes, then arms the pending request; a dead thread or a failed arm
                // ends the session.
                case Boot.InitWait:
                    {
                        if (!OurThreadAlive())
                        {
                            Log("~o~" + ScriptName + " thread gone while initialising - ending session");
                            EndSession();
                            return;
                        }

                        int curStage;
                        bool stageOk = ReadStatic(_statics, StShopStage, out curStage);
                        bool initDone = !stageOk || curStage != ShopStageInitialise;
                        bool timedOut = Game.GameTime - _initWaitSince > InitWaitMs;

                        if (!initDone && !timedOut)
                        {
                            return;
                        }

                        if (timedOut)
                        {
                            Log("~o~shop is still initialising after " + InitWaitMs + " ms - arming anyway: " + StateLine());
                        }

                        _activateRequested = false;
                        _boot = Boot.Ready;
                        if (!ArmSession(_pendingVariation, _pendingShop))
                        {
                            Log("~o~arming failed right after launch - terminating " + ScriptName);
                            EndSession();
                        }
                        return;
                    }
                // Steady state during a session; a dead thread ends it, missing statics trigger
                // another scan while retries remain, and a request without statics goes back to
                // Start.
                case Boot.Ready:
                    {
                        if (!OurThreadAlive())
                        {
                            Log("~o~" + ScriptName + " thread gone - ending session, back to primed");
                            EndSession();
                            return;
                        }

                        if (_statics == IntPtr.Zero && _handle != 0 && _staticsRetries < MaxStaticsPasses)
                        {
                            _staticsRetries++;
                            _staticsCursor = null;
                            _boot = Boot.Statics;
                        }
                        else if (_statics == IntPtr.Zero && _activateRequested)
                        {
                            _boot = Boot.Start;
                        }

                        return;
                    }
            }
        }

        /// <summary>
        /// Keeps the keeper ped at its anchor from the statics, only while the boot state is Ready.
        /// It checks every 500 ms with a known ped and every 100 ms while searching. Far from the
        /// player the ped is snapped and frozen with collision loading on; near the player it is
        /// snapped back if frozen or fallen, then unfrozen.
        /// </summary>
        static void KeepHaoPed()
        {
            if (_boot != Boot.Ready)
            {
                return;
            }

            bool heldHao = _hao != null && _hao.Exists() && _hao.Model == HaoModel;

            int every = heldHao ? 500 : 100;
            if (Game.GameTime - _lastHaoCheck < every)
            {
                return;
            }

            _lastHaoCheck = Game.GameTime;

            if (!heldHao)
            {
                _hao = FindHaoPed();
                if (_hao == null)
                {
                    _haoPosKnown = false;
                    return;
                }

                _haoFrozen = false;
            }

            Vector3 anchor;
            float heading;
            // A fresh anchor from the statics wins; otherwise the last known position and heading
            // are reused, and with neither the check stops.
            if (ReadHaoAnchor(out anchor, out heading))
            {
                _haoPos = anchor;
                _haoPosKnown = true;
            }
            else if (_haoPosKnown)
            {
                anchor = _haoPos;
                heading = _haoHeading;
            }
            else
            {
                return;
            }

            Ped player = Game.Player.Character;
            bool playerNear = player != null && player.Exists() && player.Position.DistanceToSquared(_haoPos) < HaoNearDist * HaoNearDist;
            bool fellThrough = _hao.Position.Z < anchor.Z - HaoFallDepth;

            if (!playerNear)
            {
                // DistanceToSquared above 1 means more than 1 m from the anchor.
                if (_hao.Position.DistanceToSquared(anchor) > 1f)
                {
                    SnapHao(anchor, heading);
                }

                Function.Call((Hash)N_SET_ENTITY_LOAD_COLLISION_FLAG, _hao, true);
                Function.Call((Hash)N_FREEZE_ENTITY_POSITION, _hao, true);
                _haoFrozen = true;
                return;
            }

            if (_haoFrozen || fellThrough)
            {
                SnapHao(anchor, heading);
                // The fall is logged only for a ped that was not frozen, since a frozen ped is
                // snapped back on every near-player check anyway.
                if (fellThrough && !_haoFrozen)
                {
                    Log("Hao fell through the floor, restored");
                }
            }

            Function.Call((Hash)N_FREEZE_ENTITY_POSITION, _hao, false);
            _haoFrozen = false;
        }

        /// <summary>
        /// Prefers the ped handle registered in the statics when it exists and has the keeper
        /// model; otherwise takes the first ped of that model in the world, or null when there is
        /// none.
        /// </summary>
        static Ped FindHaoPed()
        {
            int registered;
            if (_statics != IntPtr.Zero && ReadStatic(_statics, StKeeperPed, out registered) && registered != 0)
            {
                Ped p = Entity.FromHandle(registered) as Ped;
                if (p != null && p.Exists() && p.Model == HaoModel)
                {
                    return p;
                }
            }

            Ped[] all = World.GetAllPeds(new[] { HaoModel });
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>
        /// Reads X, Y, Z and heading from the statics; any failed or non-finite read, or a position
        /// of exactly zero on all three axes, returns false. A valid read also updates _haoHeading
        /// and logs the anchor once.
        /// </summary>
        static bool ReadHaoAnchor(out Vector3 pos, out float heading)
        {
            pos = Vector3.Zero;
            heading = 0f;
            if (_statics == IntPtr.Zero)
            {
                return false;
            }

            float px, py, pz, hd;
            if (!ReadStaticFloat(_statics, StKeeperPosX, out px))
            {
                return false;
            }

            if (!ReadStaticFloat(_statics, StKeeperPosX + 1, out py))
            {
                return false;
            }

            if (!ReadStaticFloat(_statics, StKeeperPosX + 2, out pz))
            {
                return false;
            }

            if (!ReadStaticFloat(_statics, StKeeperHeading, out hd))
            {
                return false;
            }

            if (px == 0f && py == 0f && pz == 0f)
            {
                return false;
            }

            pos = new Vector3(px, py, pz);
            heading = hd;
            _haoHeading = hd;

            if (!_haoLogged)
            {
                _haoLogged = true;
                Log("Hao anchor " + px.ToString("F1") + " " + py.ToString("F1") + " " + pz.ToString("F1"));
            }

            return true;
        }

        /// <summary>
        /// Moves and turns the ped, and sets it to freeze while waiting on collision so it does not
        /// drop through an unloaded floor.
        /// </summary>
        static void SnapHao(Vector3 pos, float heading)
        {
            _hao.Position = pos;
            _hao.Heading = heading;

            Function.Call((Hash)N_SET_ENTITY_SHOULD_FREEZE_WAITING_ON_COLLISION, _hao, true);
        }

        /// <summary>
        /// The thread must be active and still carry ScriptName, so a thread id reused by another
        /// script counts as dead.
        /// </summary>
        static bool OurThreadAlive()
        {
            if (_handle == 0)
            {
                return false;
            }

            if (!Function.Call<bool>((Hash)N_IS_THREAD_ACTIVE, _handle))
            {
                return false;
            }

            string name = Function.Call<string>((Hash)N_GET_NAME_OF_THREAD, _handle);
            return name == ScriptName;
        }

        /// <summary>
        /// False as soon as any definition has no target or its bytes no longer classify as
        /// patched.
        /// </summary>
        static bool PatchesStillInPlace()
        {
            foreach (SigDef d in AllDefs)
            {
                if (d.Target == IntPtr.Zero)
                {
                    return false;
                }

                if (ClassifyHit(d.Target, d) != 'P')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Waits for a living player ped, no player switch in progress and a fully faded-in screen
        /// before the boot chain starts.
        /// </summary>
        static bool GameReady()
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {
                return false;
            }

            if (Function.Call<bool>((Hash)N_IS_PLAYER_SWITCH_IN_PROGRESS))
            {
                return false;
            }

            return Function.Call<bool>((Hash)N_IS_SCREEN_FADED_IN);
        }

        /// <summary>
        /// Stops the chain in Failed, drops readiness and any pending request, and tells the player
        /// to call Restart.
        /// </summary>
        static void Fail(string why)
        {
            _boot = Boot.Failed;
            _patched = false;
            _activateRequested = false;
            StickyClear();
            Notify("~r~Workshops: " + why + "\n~s~CarmodGarage.Restart() - to retry");
        }

        /// <summary>
        /// Tries every definition that already has a target; definitions without one make the
        /// result false but the others are still patched.
        /// </summary>
        static bool QuickPatch()
        {
            bool all = true;
            foreach (SigDef d in AllDefs)
            {
                if (d.Target == IntPtr.Zero)
                {
                    all = false;
                    continue;
                }

                if (ApplyPatch(d))
                {
                    d.Verified = true;
                    d.State += " (quick)";
                }
                else
                {
                    all = false;
                }
            }

            return all;
        }

        /// <summary>
        /// Order matters: PoisonStaticsArgs needs a live thread and the statics pointer, so it runs
        /// before the threads are terminated and _statics is cleared. The chain returns to Primed.
        /// </summary>
        void EndSession()
        {
            PoisonStaticsArgs();
            TerminateAllInstances();
            ReleaseInterior();
            _handle = 0;
            _statics = IntPtr.Zero;
            ResetExitState();
            _activateRequested = false;
            _boot = Boot.Primed;
            Log("~y~session ended - " + ScriptName + " terminated, back to primed");
        }

        /// <summary>
        /// Overwrites the four argument slots with -1, so StaticsPlausible later rejects this block
        /// (slot StArg0 no longer equals the launched shop) and a scan cannot settle on the old
        /// thread's memory.
        /// </summary>
        static void PoisonStaticsArgs()
        {
            if (_statics == IntPtr.Zero || !OurThreadAlive())
            {
                return;
            }

            if (!StaticsPlausible(_statics))
            {
                return;
            }

            for (int i = 0; i < ParamCount; i++)
            {
                WriteStatic(_statics, StArg0 + i, -1);
            }
        }

        /// <summary>
        /// Per-frame session upkeep while Ready. It logs stage transitions, keeps the super-mod
        /// shop open, watches arming for success or timeout, forces a Bail when the shop entered on
        /// its own, and ends the session once the shop returns to WaitForEntry.
        /// </summary>
        void MaintainShopExit()
        {
            if (_boot != Boot.Ready)
            {
                return;
            }

            if (_statics == IntPtr.Zero)
            {
                LogStall("statics pointer is gone");
                return;
            }

            if (!OurThreadAlive())
            {
                LogStall(ScriptName + " thread is gone");
                return;
            }

            int browse;
            if (!ReadStatic(_statics, StBrowseStage, out browse))
            {
                // An unreadable stage means the block is gone; clearing _statics lets the Ready
                // state start a new scan.
                _statics = IntPtr.Zero;
                LogStall("browse stage unreadable - dropping statics");
                return;
            }

            int stage;
            if (!ReadStatic(_statics, StShopStage, out stage))
            {
                _statics = IntPtr.Zero;
                LogStall("shop stage unreadable - dropping statics");
                return;
            }

            int intro;
            if (!ReadStatic(_statics, StIntroStep, out intro))
            {
                intro = -1;
            }

            if (stage != _lastLoggedStage || browse != _lastLoggedBrowse || intro != _lastLoggedIntro)
            {
                Log("shop: stage " + _lastLoggedStage + "->" + stage + " browse " + _lastLoggedBrowse + "->" + browse + " intro " + _lastLoggedIntro + "->" + intro + (_leaving ? " [leaving]" : "") + (_dormant ? " [dormant]" : ""));
                _lastLoggedStage = stage;
                _lastLoggedBrowse = browse;
                _lastLoggedIntro = intro;
                _introStuckSince = Game.GameTime;
            }

            // While anything is in flight, a full StateLine is logged every 3000 ms as a
            // heartbeat.
            if (_tuningRequested || _leaving || _arming)
            {
                if (Game.GameTime - _beatLog > 3000)
                {
                    _beatLog = Game.GameTime;
                    Log("alive: " + StateLine());
                }
            }

            int mod;
            // Super-mod upkeep runs only while that shop id is in the statics and a session is
            // arming, wanted or active.
            if (ReadStatic(_statics, StShop, out mod) && mod == ShopIdSuperMod && (_arming || _tuningRequested || IsTuningActive))
            {
                int latch;
                bool tourLatched = ReadStatic(_statics, StBennyIntroLatch, out latch) && latch != 0;
                // Intro step 2 counts as stuck after 8000 ms with no logged stage change; either
                // that or a nonzero latch makes the code end the intro once by turning off script
                // cameras with a 3000 ms blend and moving straight to Browsing.
                bool tourStuck = intro == 2 && _introStuckSince != 0 && Game.GameTime - _introStuckSince > 8000;
                if (!_bennyForced && browse == BrowseStageIntro && (tourLatched || tourStuck))
                {
                    _bennyForced = true;
                    Function.Call((Hash)N_RENDER_SCRIPT_CAMS, false, false, 3000, true, false);
                    WriteStatic(_statics, StBennyIntroLatch, 0);
                    WriteStatic(_statics, StIntroStep, 0);
                    WriteStatic(_statics, StBrowseStage, BrowseStageBrowsing);
                    Log("~g~Benny intro finished by hand (" + (tourLatched ? "latch" : "timeout") + "): the one-shot showroom tour cannot complete in SP");
                }

                // Tracks how often the available bit was found cleared, logging at most every 3000
                // ms, and then sets it again every frame.
                int f44 = SafeReadGlobal(FlagsSlotSuperMod);
                if ((f44 & (1 << BitShopAvailable)) == 0)
                {
                    _bit0Lost++;
                    if (Game.GameTime - _bit0LostLog > 3000)
                    {
                        _bit0LostLog = Game.GameTime;
                        Log("~o~shop-open bit was cleared by someone else (" + _bit0Lost + " frame(s) so far): f44=0x" + f44.ToString("X8"));
                    }
                }

                SetBit(FlagsSlotSuperMod, BitShopAvailable);

                // The kicking-off bit is cleared each frame it appears, with the same 3000 ms log
                // limit.
                if ((f44 & (1 << BitPlayerKickingOff)) != 0)
                {
                    _kickSeen++;
                    if (Game.GameTime - _kickSeenLog > 3000)
                    {
                        _kickSeenLog = Game.GameTime;
                        Log("~o~kicking-off flag was raised by the game (" + _kickSeen + " frame(s) so far): f44=0x" + f44.ToString("X8"));
                    }

                    ClearBit(FlagsSlotSuperMod, BitPlayerKickingOff);
                }

                // An Idle stage during arming is pushed back to WaitForEntry, and the local copy
                // is updated so the checks below see the new stage.
                if (_arming && stage == ShopStageIdle)
                {

                    WriteStatic(_statics, StShopStage, ShopStageWaitForEntry);
                    stage = ShopStageWaitForEntry;
                }

                int snap;
                // A nonzero vehicle slot is taken as ready; until the stage reaches BrowseItems
                // the control values are fed each frame, with errors ignored.
                bool modelsReady = ReadStatic(_statics, StVehMod, out snap) && snap != 0;
                if (_arming && modelsReady && stage != ShopStageBrowseItems)
                {
                    try
                    {
                        Function.Call((Hash)N_SET_CONTROL_VALUE_NEXT_FRAME, 0, InputContext, 1.0f);
                        Function.Call((Hash)N_SET_CONTROL_VALUE_NEXT_FRAME, 2, InputContext, 1.0f);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Arming ends on BrowseItems; after ArmTimeoutMs the cached statics are dropped so the
            // next session scans again, and the session ends. Otherwise progress is logged once a
            // second and the rest of the exit logic waits.
            if (_arming)
            {
                if (stage == ShopStageBrowseItems)
                {
                    _arming = false;
                    Log("arming done in " + (Game.GameTime - _armTimer) + " ms");
                    return;
                }

                if (Game.GameTime - _armTimer > ArmTimeoutMs)
                {
                    _arming = false;
                    Log("~o~the shop did not accept the entry - terminating: " + StateLine());
                    _staticsCached = IntPtr.Zero;
                    EndSession();
                    return;
                }

                if (Game.GameTime - _armLog > EtaRefreshMs)
                {
                    _armLog = Game.GameTime;
                    Log("arming: " + StateLine());
                }

                return;
            }

            // A shop in BrowseItems with no session wanted or leaving is forced out with Bail and
            // marked as leaving.
            if (!_tuningRequested && !_leaving && stage == ShopStageBrowseItems && browse != BrowseStageBail)
            {
                WriteStatic(_statics, StBrowseStage, BrowseStageBail);
                _sawBrowsing = true;
                _leaving = true;
                return;
            }

            // A dormant shop is left alone; otherwise reaching Browsing is recorded, and after
            // that an Outro or Bail browse stage means the player is leaving.
            if (!_dormant)
            {
                if (stage == ShopStageBrowseItems && browse == BrowseStageBrowsing)
                {
                    _sawBrowsing = true;
                }

                if (_sawBrowsing && !_leaving)
                {
                    if (browse == BrowseStageOutro || browse == BrowseStageBail)
                    {
                        _leaving = true;
                    }
                }
            }

            // While leaving, the Outro stage is replaced with Bail.
            if (_leaving && browse == BrowseStageOutro)
            {
                WriteStatic(_statics, StBrowseStage, BrowseStageBail);
            }

            // The return to WaitForEntry after leaving is the end of the exit: the session is
            // ended and the thread terminated.
            if (_leaving && stage == ShopStageWaitForEntry)
            {
                _exitsHandled++;
                Log("shop exit complete - terminating " + ScriptName);
                EndSession();
                return;
            }

            // A non-dormant shop back at WaitForEntry without a leave in progress has no session,
            // so it is ended too.
            if (!_dormant && !_leaving && stage == ShopStageWaitForEntry)
            {
                Log("shop returned to WAIT with no active session - terminating " + ScriptName);
                EndSession();
                return;
            }
        }

        /// <summary>
        /// Clears every per-session flag and counter together so the next session starts clean;
        /// called on reload, session end, adoption and restart.
        /// </summary>
        static void ResetExitState()
        {
            _bennyForced = false;
            _introStuckSince = 0;
            _bit0Lost = 0;
            _bit0LostLog = 0;
            _kickSeen = 0;
            _kickSeenLog = 0;
            _leaving = false;
            _dormant = false;
            _sawBrowsing = false;
            _tuningRequested = false;
            _arming = false;
            _exitsHandled = 0;
        }

        /// <summary>
        /// While our thread is alive, clears DrawBlockF28 and sets DrawBlockF32 to 1 whenever F28
        /// is nonzero and F31 holds ScriptNameHash.
        /// </summary>
        void UnblockDraw()
        {
            if (!OurThreadAlive())
            {
                return;
            }
            int blockedBy = ReadGlobal(DrawBlockF28);
            int blockOwner = ReadGlobal(DrawBlockF31);

            if (blockedBy != 0 && blockOwner == ScriptNameHash)
            {
                WriteGlobal(DrawBlockF28, 0);
                WriteGlobal(DrawBlockF32, 1);
            }
        }

        /// <summary>
        /// Reads the low four bytes of an 8-byte slot; example: index 917 reads at statics + 7336.
        /// A zero base or a failed read returns false with val 0.
        /// </summary>
        static bool ReadStatic(IntPtr statics, int idx, out int val)
        {
            val = 0;
            if (statics == IntPtr.Zero)
            {
                return false;
            }

            byte[] b = new byte[4];
            if (!SafeRead((IntPtr)((long)statics + idx * 8L), b, 4))
            {
                return false;
            }

            val = BitConverter.ToInt32(b, 0);
            return true;
        }

        /// <summary>
        /// Same slot layout as ReadStatic, read as a float; NaN and infinity count as a failed
        /// read.
        /// </summary>
        static bool ReadStaticFloat(IntPtr statics, int idx, out float val)
        {
            val = 0f;
            if (statics == IntPtr.Zero)
            {
                return false;
            }

            byte[] b = new byte[4];
            if (!SafeRead((IntPtr)((long)statics + idx * 8L), b, 4))
            {
                return false;
            }

            val = BitConverter.ToSingle(b, 0);
            return !float.IsNaN(val) && !float.IsInfinity(val);
        }

        /// <summary>
        /// Writes only the low four bytes of the slot and leaves the upper four untouched.
        /// </summary>
        static bool WriteStatic(IntPtr statics, int idx, int val)
        {
            if (statics == IntPtr.Zero)
            {
                return false;
            }

            return SafeWrite((IntPtr)((long)statics + idx * 8L), BitConverter.GetBytes(val), 4);
        }

        /// <summary>
        /// Accepts a candidate only when its shop slot holds ShopId or ShopIdSuperMod, its
        /// variation is known (or 0 for a super-mod launch), argument 0 equals _launchedShop,
        /// argument 2 is a known variation, and the browse stage is one of the five known values.
        /// </summary>
        static bool StaticsPlausible(IntPtr cand)
        {
            int v;
            if (!ReadStatic(cand, StShop, out v) || (v != ShopId && v != ShopIdSuperMod))
            {
                return false;
            }

            if (!ReadStatic(cand, StVariation, out v) || (!IsKnownVariation(v) && !(_launchedShop == ShopIdSuperMod && v == 0)))
            {
                return false;
            }

            if (!ReadStatic(cand, StArg0, out v) || v != _launchedShop)
            {
                return false;
            }

            if (!ReadStatic(cand, StArg0 + 2, out v) || !IsKnownVariation(v))
            {
                return false;
            }

            if (!ReadStatic(cand, StBrowseStage, out v))
            {
                return false;
            }

            return v == BrowseStageInit || v == BrowseStageIntro || v == BrowseStageBrowsing || v == BrowseStageOutro || v == BrowseStageBail;
        }

        /// <summary>
        /// ReadProcessMemory on our own process returns false for unreadable pages, so scans can
        /// probe arbitrary addresses; a short read also counts as failure.
        /// </summary>
        static bool SafeRead(IntPtr addr, byte[] buf, int len)
        {
            IntPtr n;
            return ReadProcessMemory(SelfProc, addr, buf, (IntPtr)len, out n) && (long)n == len;
        }

        static bool SafeWrite(IntPtr addr, byte[] buf, int len)
        {
            IntPtr n;
            return WriteProcessMemory(SelfProc, addr, buf, (IntPtr)len, out n) && (long)n == len;
        }

        static readonly byte[] _m4 = new byte[4];

        /// <summary>
        /// Compares four bytes at p with the first four of expect through the shared _m4 buffer; an
        /// unreadable address is a mismatch.
        /// </summary>
        static bool Match4(IntPtr p, byte[] expect)
        {
            if (!SafeRead(p, _m4, 4))
            {
                return false;
            }

            for (int i = 0; i < 4; i++)
            {
                if (_m4[i] != expect[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True only when the address lies in a committed, readable region and all len bytes end
        /// inside that same region.
        /// </summary>
        static bool RangeValid(IntPtr addr, int len)
        {
            MEMORY_BASIC_INFORMATION mbi;
            int sz = Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION));
            if (VirtualQuery(addr, out mbi, (IntPtr)sz) == IntPtr.Zero)
            {
                return false;
            }

            if ((mbi.State & MEM_COMMIT) == 0)
            {
                return false;
            }

            if (!ProtectReadable(mbi.Protect))
            {
                return false;
            }

            long start = (long)mbi.BaseAddress;
            long end = start + (long)mbi.RegionSize;
            long a = (long)addr;
            return a >= start && a + len <= end;
        }

        /// <summary>
        /// Guard pages are rejected first; then only the standard readable protections pass:
        /// read-only, read-write, write-copy, execute-read, execute-read-write and
        /// execute-write-copy.
        /// </summary>
        static bool ProtectReadable(uint p)
        {
            if ((p & PAGE_GUARD) != 0)
            {
                return false;
            }

            switch (p)
            {
                case 0x02:
                case PAGE_READWRITE:
                case 0x08:
                case 0x20:
                case 0x40:
                case 0x80:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Resolves the data folder and returns the trace of every candidate tried.
        /// </summary>
        public static string WhereDidFilesGo()
        {
            DataDir();
            return _dirTrace ?? "";
        }

        /// <summary>
        /// Tries, in order, the WORKSHOPS_LOG_DIR environment variable, the base directory plus the
        /// folder name, the assembly's directory plus the folder name, the base directory itself,
        /// local app data plus the folder name, and the temp path; the first writable one is
        /// cached. If all fail, "." is used.
        /// </summary>
        static string DataDir()
        {
            if (_dataDir != null)
            {
                return _dataDir;
            }

            string beside = null;
            try
            {
                string asm = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(asm))
                {
                    beside = Path.GetDirectoryName(asm);
                }
            }
            catch (Exception) { }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string env = null;
            try
            {
                env = Environment.GetEnvironmentVariable("WORKSHOPS_LOG_DIR");
            }
            catch (Exception) { }

            var cands = new List<string>
            {
                env,
                baseDir == null ? null : Path.Combine(baseDir, DataFolderName),
                beside == null ? null : Path.Combine(beside, DataFolderName),
                baseDir,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolderName),
                Path.GetTempPath()
            };

            var trace = new StringBuilder();
            foreach (string c in cands)
            {
                if (string.IsNullOrEmpty(c))
                {
                    continue;
                }

                string why = TryUseDir(c);
                if (why == null)
                {
                    _dataDir = c;
                    trace.Append("USING ").Append(c);
                    _dirTrace = trace.ToString();
                    return _dataDir;
                }

                trace.Append("skip ").Append(c).Append(" (").Append(why).Append("); ");
            }

            _dataDir = ".";
            _dirTrace = trace.Append("USING . (all candidates failed)").ToString();
            return _dataDir;
        }

        /// <summary>
        /// Returns null when the folder can be created or already exists and a one-byte probe file
        /// can be written; otherwise returns a short reason. A read-only attribute on the folder is
        /// removed first, and the probe file is deleted afterwards.
        /// </summary>
        static string TryUseDir(string dir)
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception e)
            {
                return "mkdir: " + e.GetType().Name;
            }

            try
            {
                var di = new DirectoryInfo(dir);
                if ((di.Attributes & FileAttributes.ReadOnly) != 0)
                {
                    di.Attributes &= ~FileAttributes.ReadOnly;
                }
            }
            catch (Exception) { }

            string probe = Path.Combine(dir, "workshops.write.tmp");
            try
            {
                using (var fs = new FileStream(probe, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    fs.WriteByte(0);
                }

                try
                {
                    File.Delete(probe);
                }
                catch (Exception) { }

                return null;
            }
            catch (Exception e)
            {
                return e.GetType().Name;
            }
        }

        /// <summary>
        /// Separate cache files per edition, so addresses from one edition are never loaded for the
        /// other.
        /// </summary>
        static string CachePath()
        {
            return Path.Combine(DataDir(), Edition == GameEdition.Legacy ? "OnlineWorkshops.legacy.cache" : "OnlineWorkshops.cache");
        }

        /// <summary>
        /// Hash of every signature and WildAt, so a cache written for other signatures is ignored.
        /// Example: one signature {1, 2} with WildAt 0 gives 17*31+1 = 528, 528*31+2 = 16370,
        /// 16370*31+0 = 507470, written as "0007BE4E"; int overflow simply wraps.
        /// </summary>
        static string SigFingerprint()
        {
            int h = 17;
            foreach (SigDef d in AllDefs)
            {
                foreach (byte b in d.Sig)
                {
                    h = h * 31 + b;
                }

                h = h * 31 + d.WildAt;
            }

            return h.ToString("X8");
        }

        /// <summary>
        /// Parses hex and returns 0 for anything unparsable, which leaves a Target of zero and so
        /// reads as not found.
        /// </summary>
        static long Hex(string s)
        {
            long v;
            return long.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// Reads key=value lines; the file is used only when its version line and signature
        /// fingerprint both match. Each definition's line is "address,size,protect" in hex and
        /// marks the site as cached but unverified; a "statics" line fills the cached statics
        /// address and hints. Any error leaves the cache unused.
        /// </summary>
        static void LoadCache()
        {
            try
            {
                string path = CachePath();
                if (!File.Exists(path))
                {
                    return;
                }

                var kv = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                    {
                        kv[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }

                string ver;
                if (!kv.TryGetValue("version", out ver) || ver != CacheVersion)
                {
                    return;
                }

                string fp;
                if (!kv.TryGetValue("sigs", out fp) || fp != SigFingerprint())
                {
                    return;
                }

                foreach (SigDef d in AllDefs)
                {
                    string line;
                    if (!kv.TryGetValue(d.Key, out line))
                    {
                        continue;
                    }

                    string[] f = line.Split(',');
                    if (f.Length < 3)
                    {
                        continue;
                    }

                    d.Target = (IntPtr)Hex(f[0]);
                    d.HintSize = Hex(f[1]);
                    d.HintProtect = (uint)Hex(f[2]);
                    d.State = "from cache (unverified)";
                }

                string stline;
                if (kv.TryGetValue("statics", out stline))
                {
                    string[] f = stline.Split(',');
                    if (f.Length >= 3)
                    {
                        _staticsCached = (IntPtr)Hex(f[0]);
                        _staticsHintSize = Hex(f[1]);
                        _staticsHintProtect = (uint)Hex(f[2]);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Rewrites the whole file with version, fingerprint, one line per found target and the
        /// statics line when known; definitions without a target are left out.
        /// </summary>
        static void SaveCache()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("version=" + CacheVersion);
                sb.AppendLine("sigs=" + SigFingerprint());

                foreach (SigDef d in AllDefs)
                {
                    if (d.Target == IntPtr.Zero)
                    {
                        continue;
                    }

                    sb.AppendLine(d.Key + "=" + ((long)d.Target).ToString("X") + "," + d.HintSize.ToString("X") + "," + d.HintProtect.ToString("X"));
                }

                if (_statics != IntPtr.Zero)
                {
                    sb.AppendLine("statics=" + ((long)_statics).ToString("X") + "," + _staticsHintSize.ToString("X") + "," + _staticsHintProtect.ToString("X"));
                }

                using (var fs = new FileStream(CachePath(), FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                using (var sw = new StreamWriter(fs))
                {
                    sw.Write(sb.ToString());
                }

                Log("cache saved: " + CachePath());
            }
            catch (Exception e)
            {
                Log("~o~cache NOT saved: " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Walks the address space with VirtualQuery from 0 up to UserSpaceMax, keeping committed
        /// readable regions no smaller than minSize and no larger than RegionCap; it stops on a
        /// failed query, a zero size or an address that does not advance.
        /// </summary>
        static List<MemRegion> EnumRegions(long minSize)
        {
            var list = new List<MemRegion>(8192);
            int sz = Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION));
            long a = 0;
            while (a < UserSpaceMax)
            {
                MEMORY_BASIC_INFORMATION m;
                if (VirtualQuery((IntPtr)a, out m, (IntPtr)sz) == IntPtr.Zero)
                {
                    break;
                }

                long size = (long)m.RegionSize;
                if (size <= 0)
                {
                    break;
                }

                if ((m.State & MEM_COMMIT) != 0 && ProtectReadable(m.Protect) && size <= RegionCap && size >= minSize)
                {
                    MemRegion r;
                    r.Base = (long)m.BaseAddress;
                    r.Size = size;
                    r.Protect = m.Protect;
                    r.Type = m.Type;
                    list.Add(r);
                }

                long next = (long)m.BaseAddress + size;
                if (next <= a)
                {
                    break;
                }

                a = next;
            }

            return list;
        }

        static void OrderByHint(List<MemRegion> regions, long hintSize, uint hintProtect)
        {
            // Sorts by descending Rank, so regions like the hinted one are read first and a found
            // site tends to turn up early in the first pass.
            regions.Sort((a, b) => Rank(b, hintSize, hintProtect).CompareTo(Rank(a, hintSize, hintProtect)));
        }

        /// <summary>
        /// Ranks 4 for the hinted size and protection, 3 for the hinted size only, 2 for private
        /// read-write, 1 for other private memory and 0 for everything else.
        /// </summary>
        static int Rank(MemRegion r, long hintSize, uint hintProtect)
        {
            if (hintSize > 0 && r.Size == hintSize)
            {
                return r.Protect == hintProtect ? 4 : 3;
            }

            if (r.Type != MEM_PRIVATE)
            {
                return 0;
            }

            return r.Protect == PAGE_READWRITE ? 2 : 1;
        }

        /// <summary>
        /// Sums the region sizes as the progress total and resets the permille shown in the ETA.
        /// </summary>
        static ScanCursor NewCursor(List<MemRegion> regions)
        {
            long total = 0;
            foreach (MemRegion r in regions)
            {
                total += r.Size;
            }

            _scanPermille = 0;
            return new ScanCursor { Regions = regions, Total = total };
        }

        /// <summary>
        /// Reads the cursor's regions in chunks, calling visit on each; consecutive chunks overlap
        /// by overlap bytes so a pattern crossing a chunk edge is still seen. Returns true when
        /// visit reports done, false when the time budget runs out or all regions were read, the
        /// last also setting Done.
        /// </summary>
        static bool ScanRegions(ScanCursor cursor, int overlap, int budgetMs, Func<byte[], int, long, bool> visit)
        {
            byte[] buf = new byte[ChunkSize];
            var sw = Stopwatch.StartNew();
            int tick = 0;

            while (cursor.RegionIdx < cursor.Regions.Count)
            {
                MemRegion reg = cursor.Regions[cursor.RegionIdx];
                _scanCurRegion = reg;
                long end = reg.Base + reg.Size;

                // A Next outside the current region means a new region, so reading starts at its
                // base and the region counter is bumped.
                if (cursor.Next < reg.Base || cursor.Next >= end)
                {
                    cursor.Next = reg.Base;
                    _scanRegions++;
                }

                while (cursor.Next < end)
                {
                    if (++tick >= BudgetCheckEvery)
                    {
                        tick = 0;
                        ReportProgress(cursor, cursor.Passed + (cursor.Next - reg.Base));
                        if (sw.ElapsedMilliseconds >= budgetMs)
                        {
                            return false;
                        }
                    }

                    long chunkBase = cursor.Next;
                    int read = (int)Math.Min(ChunkSize, end - chunkBase);
                    // A region tail no longer than the overlap was already covered by the previous
                    // chunk.
                    if (read <= overlap)
                    {
                        break;
                    }

                    if (SafeRead((IntPtr)chunkBase, buf, read))
                    {
                        _scanBytes += read;
                        if (visit(buf, read, chunkBase))
                        {
                            // Example: with ChunkSize 65536 and an overlap of 43, the next chunk
                            // starts 65493 bytes later.
                            cursor.Next = chunkBase + (ChunkSize - overlap);
                            return true;
                        }
                    }

                    cursor.Next = chunkBase + (ChunkSize - overlap);
                }

                // Finished region: add its size to Passed, report progress and move to the next
                // region.
                cursor.Next = 0;
                cursor.Passed += reg.Size;
                ReportProgress(cursor, cursor.Passed);
                cursor.RegionIdx++;
            }

            cursor.Done = true;
            _scanPermille = 1000;
            return false;
        }

        /// <summary>
        /// Converts bytes done into thousandths, for example 300 MB of 1200 MB gives 250; it
        /// ignores empty totals.
        /// </summary>
        static void ReportProgress(ScanCursor cursor, long done)
        {
            if (cursor.Total <= 0 || done <= 0)
            {
                return;
            }

            long pm = done * 1000L / cursor.Total;
            int clamped = pm < 0 ? 0 : pm > 1000 ? 1000 : (int)pm;
            _scanPermille = clamped;
        }

        /// <summary>
        /// One budgeted scan pass over all definitions: the overlap is the longest signature minus
        /// one, and region ordering uses the first definition that has a hint. Returns true only
        /// when every definition ends with a target.
        /// </summary>
        static bool ScanSigsPass(SigDef[] defs, ref ScanCursor cursor, int budgetMs)
        {
            int maxSig = 0;
            long hintSize = 0;
            uint hintProtect = 0;
            foreach (SigDef d in defs)
            {
                if (d.Sig.Length > maxSig)
                {
                    maxSig = d.Sig.Length;
                }

                if (hintSize == 0 && d.HintSize > 0)
                {
                    hintSize = d.HintSize;
                    hintProtect = d.HintProtect;
                }
            }

            if (cursor == null || cursor.Done)
            {
                List<MemRegion> regions = EnumRegions(maxSig);
                OrderByHint(regions, hintSize, hintProtect);
                cursor = NewCursor(regions);
                _scanBytes = 0;
                _scanRegions = 0;
            }

            ScanRegions(cursor, maxSig - 1, budgetMs, (buf, len, chunkBase) =>
            {
                bool scanned = true;

                for (int s = 0; s < defs.Length; s++)
                {
                    SigDef d = defs[s];
                    // Definitions with a target holding Original bytes are skipped; patched-only
                    // ones keep searching for an original copy.
                    if (d.Target != IntPtr.Zero && !d.TargetPatchedOnly)
                    {
                        continue;
                    }

                    byte[] sig = d.Sig;
                    int n = sig.Length;
                    int a = d.AnchorAt;
                    byte first = sig[a];

                    // Only positions where the anchor byte matches are tried; h = start - AnchorAt
                    // is the signature start, and the bound keeps h + n inside the chunk.
                    for (int start = a, last = len - n + a; start <= last; start++)
                    {
                        if (buf[start] != first)
                        {
                            continue;
                        }

                        int h = start - a;
                        int k = 0;
                        while (k < n)
                        {
                            if (k < d.WildAt || k >= d.WildAt + d.Original.Length)
                            {
                                if (buf[h + k] != sig[k])
                                {
                                    break;
                                }
                            }

                            k++;
                        }

                        if (k != n)
                        {
                            continue;
                        }

                        int off = h + d.WildAt;
                        bool orig = true;
                        bool patched = true;
                        for (int i = 0; i < d.Original.Length; i++)
                        {
                            if (buf[off + i] != d.Original[i])
                            {
                                orig = false;
                            }

                            if (buf[off + i] != d.Patched[i])
                            {
                                patched = false;
                            }
                        }

                        // A full match whose window is neither Original nor Patched is not a site.
                        if (!orig && !patched)
                        {
                            continue;
                        }

                        // A patched-only copy does not replace a target that is already known.
                        if (patched && d.Target != IntPtr.Zero)
                        {
                            continue;
                        }

                        d.Target = (IntPtr)(chunkBase + off);
                        d.TargetPatchedOnly = !orig;
                        d.HintSize = _scanCurRegion.Size;
                        d.HintProtect = _scanCurRegion.Protect;
                        // A copy with Original bytes ends the search for this definition in this
                        // chunk; a patched-only copy is recorded and the search goes on.
                        if (orig)
                        {
                            break;
                        }
                    }

                    // The chunk visitor reports done only when every definition has a target with
                    // Original bytes, which ends the pass early.
                    if (d.Target == IntPtr.Zero || d.TargetPatchedOnly)
                    {
                        scanned = false;
                    }
                }

                return scanned;
            });

            foreach (SigDef d in defs)
            {
                if (d.Target == IntPtr.Zero)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Treated as done only when the patch was verified and a target is still known.
        /// </summary>
        static bool AllPatched(SigDef d)
        {
            return d.Verified && d.Target != IntPtr.Zero;
        }

        /// <summary>
        /// Joins each name up to its first space, so the first entries give "P1+P3+...".
        /// </summary>
        static string PatchNames()
        {
            string s = "";
            foreach (SigDef d in AllDefs)
            {
                int cut = d.Name.IndexOf(' ');
                s += (s.Length > 0 ? "+" : "") + (cut > 0 ? d.Name.Substring(0, cut) : d.Name);
            }

            return s;
        }

        /// <summary>
        /// Classifies four bytes at t: 'x' when not in a readable committed range, 'P' for the
        /// patched bytes, 'O' for the original bytes, and '?' for anything else.
        /// </summary>
        static char ClassifyHit(IntPtr t, SigDef def)
        {
            if (!RangeValid(t, 4))
            {
                return 'x';
            }

            if (Match4(t, def.Patched))
            {
                return 'P';
            }

            if (Match4(t, def.Original))
            {
                return 'O';
            }

            return '?';
        }

        /// <summary>
        /// Starts job on a background thread unless one is running; _workerBusy is set before the
        /// thread starts and cleared in finally, and an exception becomes an on-screen alert.
        /// </summary>
        static void StartWorkerJob(string title, Action job)
        {
            if (_workerBusy)
            {
                return;
            }

            _workerBusy = true;

            Log("~y~" + title + " (in background, game will not freeze) ...");
            _worker = new Thread(() =>
            {
                try
                {
                    job();
                }
                catch (Exception e)
                {
                    _workerAlert = "~r~scan failed: " + e.GetType().Name + " " + e.Message;
                }
                finally
                {
                    _workerBusy = false;
                }
            });
            _worker.IsBackground = true;
            _worker.Start();
        }

        /// <summary>
        /// Runs one scan pass, then tries to patch every definition with a target and builds the
        /// status text for the tick. A patched-only site is verified only after a full sweep. When
        /// the sweep finished with no site found, an alert is raised.
        /// </summary>
        static void PatchBytecodeJob()
        {
            bool complete = ScanSigsPass(AllDefs, ref _patchCursor, ScanBudgetMs);
            if (_patchCursor != null && _patchCursor.Done)
            {
                _fullSweepDone = true;
            }

            string lines = "";
            int okCount = 0;
            int missing = 0;
            foreach (SigDef d in AllDefs)
            {
                d.Verified = false;

                if (d.Target == IntPtr.Zero)
                {
                    d.State = "not found";
                    missing++;
                }
                else
                {
                    if (ApplyPatch(d))
                    {
                        okCount++;
                        d.Verified = !d.TargetPatchedOnly || _fullSweepDone;
                    }

                    lines += d.Name + ": " + d.State + "\n";
                }
            }

            string tail = "[" + (_scanBytes >> 20) + " MB / " + _scanRegions + " rgn" + (_patchCursor != null && _patchCursor.Done ? ", full sweep" : ", partial") + "]";

            if (okCount == AllDefs.Length)
            {
                _workerNotify = "~g~" + lines + tail;
                return;
            }

            _workerNotify = "~o~" + lines + tail + (complete ? "" : "\nbudget spent, continuing on the next pass");

            if (missing == AllDefs.Length && _patchCursor != null && _patchCursor.Done)
            {
                _workerAlert = "~r~patch sites not found in memory";
            }
        }

        /// <summary>
        /// Already patched bytes count as success. Bytes that are neither original nor patched, or
        /// an unreadable page, drop the target. Original bytes are made writable, overwritten,
        /// given their old protection back and checked again.
        /// </summary>
        static bool ApplyPatch(SigDef def)
        {
            char cls = ClassifyHit(def.Target, def);

            if (cls == 'P')
            {
                def.State = "already patched @0x" + ((long)def.Target).ToString("X");
                return true;
            }

            if (cls != 'O')
            {
                def.State = (cls == 'x' ? "page went stale" : "unexpected bytes");
                def.Target = IntPtr.Zero;
                def.TargetPatchedOnly = false;
                return false;
            }

            uint oldProt;
            if (!VirtualProtect(def.Target, (IntPtr)4, PAGE_READWRITE, out oldProt))
            {
                def.State = "VirtualProtect failed";
                return false;
            }

            bool wrote = SafeWrite(def.Target, def.Patched, 4);

            uint tmp;
            // The old protection is restored whether or not the write worked; the reclassify below
            // decides success.
            VirtualProtect(def.Target, (IntPtr)4, oldProt, out tmp);

            if (wrote && ClassifyHit(def.Target, def) == 'P')
            {
                def.State = "patched @0x" + ((long)def.Target).ToString("X");
                return true;
            }

            def.State = "write did not stick";
            def.Target = IntPtr.Zero;
            def.TargetPatchedOnly = false;
            return false;
        }

        /// <summary>
        /// Last accepted statics address, loaded from the cache and tried first in the Statics
        /// state; the arm timeout and a failed scan clear it.
        /// </summary>
        static IntPtr _staticsCached = IntPtr.Zero;

        /// <summary>
        /// Finds the statics block two ways in one budgeted pass. The first looks for the four
        /// launch arguments in memory and steps back StArg0 slots. The second finds the thread's id
        /// followed by the name hash and tests pointer-sized values near it. The first plausible
        /// candidate is accepted.
        /// </summary>
        static void LocateStaticsJob()
        {
            byte[] argSig = new byte[ParamCount * 8];
            // Same 32-byte layout as the StartWithArgs buffer: shop at 0, variation at 16, zeros
            // at 8 and 24.
            BitConverter.GetBytes((long)_launchedShop).CopyTo(argSig, 0);
            BitConverter.GetBytes((long)_launchedVariation).CopyTo(argSig, 2 * 8);

            // Thread id in bytes 0 to 3 followed by ScriptNameHash in bytes 4 to 7.
            byte[] ctxSig = new byte[8];
            BitConverter.GetBytes(_handle).CopyTo(ctxSig, 0);
            BitConverter.GetBytes(ScriptNameHash).CopyTo(ctxSig, 4);

            int minSig = Math.Max(argSig.Length, ctxSig.Length);

            if (_staticsCursor == null || _staticsCursor.Done)
            {
                List<MemRegion> regions = EnumRegions(minSig);
                OrderByHint(regions, _staticsHintSize, _staticsHintProtect);
                _staticsCursor = NewCursor(regions);
                _scanBytes = 0;
                _scanRegions = 0;
            }

            IntPtr found = IntPtr.Zero;
            string how = "";
            int ctxSeen = 0;

            byte[] p8 = new byte[8];

            ScanRegions(_staticsCursor, minSig - 1, ScanBudgetMs, (buf, len, chunkBase) =>
            {
                for (int off = 0; off <= len - argSig.Length; off++)
                {
                    if (buf[off] != argSig[0])
                    {
                        continue;
                    }

                    int i = 1;
                    while (i < argSig.Length && buf[off + i] == argSig[i])
                    {
                        i++;
                    }

                    if (i != argSig.Length)
                    {
                        continue;
                    }

                    // The argument slots sit StArg0 slots into the block; on Enhanced that puts
                    // the candidate 2234 * 8 = 17872 bytes before the match.
                    IntPtr cand = (IntPtr)(chunkBase + off - StArg0 * 8L);
                    if (!StaticsPlausible(cand))
                    {
                        continue;
                    }

                    found = cand;
                    how = "arg-pattern";
                    _staticsHintSize = _scanCurRegion.Size;
                    _staticsHintProtect = _scanCurRegion.Protect;
                    return true;
                }

                for (int off = 0; off <= len - ctxSig.Length; off++)
                {
                    if (buf[off] != ctxSig[0])
                    {
                        continue;
                    }

                    int i = 1;
                    while (i < ctxSig.Length && buf[off + i] == ctxSig[i])
                    {
                        i++;
                    }

                    if (i != ctxSig.Length)
                    {
                        continue;
                    }

                    ctxSeen++;

                    long ctx = chunkBase + off;
                    // Reads 65 pointer-sized values from 8 bytes before the match up to 504 bytes
                    // after it, and accepts the first that points into user space and passes
                    // StaticsPlausible.
                    for (int back = -8; back < 512; back += 8)
                    {
                        if (!SafeRead((IntPtr)(ctx + back), p8, 8))
                        {
                            continue;
                        }

                        IntPtr cand = (IntPtr)BitConverter.ToInt64(p8, 0);
                        if ((long)cand <= 0 || (long)cand > UserSpaceMax || !StaticsPlausible(cand))
                        {
                            continue;
                        }

                        found = cand;
                        how = "ctx+0x" + back.ToString("X");
                        _staticsHintSize = _scanCurRegion.Size;
                        _staticsHintProtect = _scanCurRegion.Protect;
                        return true;
                    }
                }

                return false;
            });

            bool complete = _staticsCursor.Done;
            string tail = "  [" + (_scanBytes >> 20) + " MB / " + _scanRegions + " rgn" + (complete ? ", full sweep" : ", partial") + "]";

            // Without a result both the live and cached addresses are cleared; a partial sweep
            // only reports that it will continue, while a full sweep reports whether the thread
            // context pattern was seen at all.
            if (found == IntPtr.Zero)
            {
                _statics = IntPtr.Zero;
                _staticsCached = IntPtr.Zero;

                if (!complete)
                {
                    _workerNotify = "~y~statics: budget spent, continuing" + tail;
                    return;
                }

                _workerNotify = ctxSeen == 0
                    ? "~r~statics not found: scrThreadContext itself not found either (is thread " + _handle + " alive?)" + tail
                    : "~r~statics not found, but the thread context exists - widen the probe window" + tail;
                return;
            }

            Accept(found, how);
        }

        /// <summary>
        /// Stores the address as current and cached and reports the browse stage found there.
        /// </summary>
        static void Accept(IntPtr statics, string how)
        {
            _statics = statics;
            _staticsCached = statics;
            int br;
            ReadStatic(statics, StBrowseStage, out br);
            _workerNotify = "~g~statics @0x" + ((long)statics).ToString("X") + " (" + how + ")\nbrowse stage = " + br + " " + StageName(br);
        }

        static string StageName(int s)
        {
            switch (s)
            {
                case BrowseStageInit: return "INIT";
                case BrowseStageIntro: return "INTRO";
                case BrowseStageBrowsing: return "BROWSING";
                case BrowseStageOutro: return "OUTRO";
                case BrowseStageBail: return "BAIL";
                default: return "?!";
            }
        }

        /// <summary>
        /// Nonzero latch value that MaintainShopExit uses as one trigger for ending the super-mod
        /// intro, and clears when it does.
        /// </summary>
        static readonly int StBennyIntroLatch = IsLegacy ? 1895 : 1901;

        static int ReadGlobal(int index)
        {
            return GlobalVariable.Get(index).Read<int>();
        }

        /// <summary>
        /// Returns -1 instead of throwing, for logging code that must not fail.
        /// </summary>
        static int SafeReadGlobal(int index)
        {
            try
            {
                return ReadGlobal(index);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        static void WriteGlobal(int index, int value)
        {
            GlobalVariable.Get(index).Write<int>(value);
        }

        /// <summary>
        /// Read-modify-write of one global: with 0x00010801, ClearBit(…, 16) gives 0x00000801 and
        /// SetBit(…, 1) on that gives 0x00000803.
        /// </summary>
        static void ClearBit(int index, int bit)
        {
            WriteGlobal(index, ReadGlobal(index) & ~(1 << bit));
        }

        static void SetBit(int index, int bit)
        {
            WriteGlobal(index, ReadGlobal(index) | (1 << bit));
        }

        /// <summary>
        /// Returns the chain to WaitGame with every counter, cursor and flag reset, after killing
        /// our thread; it does not reload the script or forget the targets.
        /// </summary>
        void RestartChain()
        {
            KillStale();
            _statics = IntPtr.Zero;
            ResetExitState();
            _bootTries = 0;
            _staticsRetries = 0;
            _patchTries = 0;
            _reloadCycles = 0;
            _patched = false;
            _activateRequested = false;
            _patchCursor = null;
            _staticsCursor = null;
            _fullSweepDone = false;
            StickyClear();
            _boot = Boot.WaitGame;
            Log("~y~Workshops: restarting the chain");
        }

        /// <summary>
        /// Starts a new thread: kills the old one, picks a free stack, records the launch shop,
        /// prepares its globals and loads the script. It then records the variation, zeroes
        /// SubIdGlobal and starts with arguments. After 100 ms it compares SubIdGlobal with the
        /// variation for the ShopId shop.
        /// </summary>
        void Launch()
        {
            KillStale();

            if (!Function.Call<bool>((Hash)N_DOES_SCRIPT_EXIST, ScriptName))
            {
                Log("~r~" + ScriptName + ".ysc not found");
                return;
            }

            _stack = PickStack();
            if (_stack == 0)
            {
                Log("~r~no free stack of any known size class");
                return;
            }

            int launchShop = LaunchShop();
            _launchedShop = launchShop;
            PrepGlobals(launchShop);

            if (!LoadScript())
            {
                return;
            }

            int launchVariation = LaunchVariation();
            _launchedVariation = launchVariation;

            // SubIdGlobal is zeroed before the start so the later read shows whether the new
            // thread wrote the variation.
            WriteGlobal(SubIdGlobal, 0);

            _handle = StartWithArgs(_stack, launchShop, launchVariation);
            if (_handle == 0)
            {
                Log("~r~START_NEW_SCRIPT_WITH_ARGS returned 0");
                return;
            }

            Script.Wait(100);
            int snap = ReadGlobal(SubIdGlobal);
            bool carMeet = launchShop == ShopId;
            Log("~g~" + ScriptName + " thread=" + _handle + " shop=" + launchShop + "/" + launchVariation + " stack=" + _stack +
                "\n" + (!carMeet
                    ? "~g~shop " + launchShop + ": variation global is not written by the script - nothing to verify"
                    : (snap == launchVariation ? "~g~Global_104699=" + snap + " - args arrived" : "~r~Global_104699=" + snap + ", expected " + launchVariation)));
        }

        /// <summary>
        /// The pending variation is used only for an active request on the ShopId shop with a known
        /// variation; every other case launches VariationCarMeet.
        /// </summary>
        static int LaunchVariation()
        {
            if (!_activateRequested)
            {
                return VariationCarMeet;
            }

            if (_pendingShop != ShopId)
            {
                return VariationCarMeet;
            }

            if (!IsKnownVariation(_pendingVariation))
            {
                return VariationCarMeet;
            }

            return _pendingVariation;
        }

        /// <summary>
        /// ShopIdSuperMod only for an active request on that shop; every other case launches
        /// ShopId.
        /// </summary>
        static int LaunchShop()
        {
            if (!_activateRequested)
            {
                return ShopId;
            }

            if (_pendingShop != ShopIdSuperMod)
            {
                return ShopId;
            }

            return ShopIdSuperMod;
        }

        /// <summary>
        /// Enumerates up to 512 threads and returns the first one running ScriptName, terminating
        /// any others; returns 0 when none is found.
        /// </summary>
        int AdoptRunningInstance()
        {
            var found = new List<int>();

            Function.Call((Hash)N_BEGIN_ENUMERATING_THREADS);
            for (int guard = 0; guard < 512; guard++)
            {
                int id = Function.Call<int>((Hash)N_GET_ID_OF_NEXT_THREAD_IN_ENUMERATION);
                if (id == 0)
                {
                    break;
                }

                if (Function.Call<string>((Hash)N_GET_NAME_OF_THREAD, id) == ScriptName)
                {
                    found.Add(id);
                }
            }

            if (found.Count == 0)
            {
                return 0;
            }

            for (int i = 1; i < found.Count; i++)
            {
                Function.Call((Hash)N_TERMINATE_THREAD, found[i]);
            }

            ResetExitState();
            Log("~y~adopted running " + ScriptName + " thread=" + found[0] + (found.Count > 1 ? ", duplicates killed: " + (found.Count - 1) : ""));
            return found[0];
        }

        /// <summary>
        /// Enumerates up to 512 threads, terminates every one running ScriptName, then clears the
        /// running and cleanup bits and SubIdGlobal so a later launch starts from clean globals.
        /// </summary>
        void TerminateAllInstances()
        {
            var found = new List<int>();

            Function.Call((Hash)N_BEGIN_ENUMERATING_THREADS);
            for (int guard = 0; guard < 512; guard++)
            {
                int id = Function.Call<int>((Hash)N_GET_ID_OF_NEXT_THREAD_IN_ENUMERATION);
                if (id == 0)
                {
                    break;
                }

                if (Function.Call<string>((Hash)N_GET_NAME_OF_THREAD, id) == ScriptName)
                {
                    found.Add(id);
                }
            }

            for (int i = 0; i < found.Count; i++)
            {
                Function.Call((Hash)N_TERMINATE_THREAD, found[i]);
            }

            if (found.Count > 0)
            {
                Log("~o~terminated " + found.Count + " running " + ScriptName + " instance(s) before reload");
            }

            ClearRunningBits();
            WriteGlobal(SubIdGlobal, 0);
        }

        /// <summary>
        /// Terminates only our own thread when it is still alive, waits 50 ms, and clears the
        /// handle, flag bits and SubIdGlobal even when no thread was running.
        /// </summary>
        void KillStale()
        {
            if (OurThreadAlive())
            {
                Function.Call((Hash)N_TERMINATE_THREAD, _handle);
                Log("~o~old thread " + _handle + " terminated");
                Script.Wait(50);
            }

            _handle = 0;
            ClearRunningBits();
            WriteGlobal(SubIdGlobal, 0);
        }

        /// <summary>
        /// Clears the running bit and the cleanup bits in both shop flag words.
        /// </summary>
        static void ClearRunningBits()
        {
            ClearBit(FlagsSlot, BitScriptRunning);
            ClearBit(FlagsSlotSuperMod, BitScriptRunning);
            ClearShopCleanupBits(FlagsSlot);
            ClearShopCleanupBits(FlagsSlotSuperMod);
        }

        static void ClearShopCleanupBits(int slot)
        {
            for (int i = 0; i < ShopCleanupBits.Length; i++)
            {
                ClearBit(slot, ShopCleanupBits[i]);
            }
        }

        /// <summary>
        /// Requests the script and waits up to 600 frames for it to load.
        /// </summary>
        bool LoadScript()
        {
            Function.Call((Hash)N_REQUEST_SCRIPT, ScriptName);

            for (int i = 0; i < 600; i++)
            {
                if (Function.Call<bool>((Hash)N_HAS_SCRIPT_LOADED, ScriptName))
                {
                    return true;
                }

                Script.Wait(0);
            }

            Log("~r~.ysc load timed out");
            return false;
        }

        /// <summary>
        /// Packs the four arguments as int64 values into unmanaged memory, starts the thread with
        /// the chosen stack, and frees the buffer in finally.
        /// </summary>
        int StartWithArgs(int stack, int shop, int variation)
        {
            int bytes = ParamCount * 8;
            IntPtr buf = Marshal.AllocHGlobal(bytes);

            try
            {
                Marshal.WriteInt64(buf, 0 * 8, shop);
                Marshal.WriteInt64(buf, 1 * 8, 0);
                Marshal.WriteInt64(buf, 2 * 8, variation);
                Marshal.WriteInt64(buf, 3 * 8, 0);

                ulong addr = (ulong)buf.ToInt64();
                return Function.Call<int>((Hash)N_START_NEW_SCRIPT_WITH_ARGS, ScriptName, addr, ParamCount, stack);
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Returns the first candidate size with a free stack, or 0 when none has any.
        /// </summary>
        static int PickStack()
        {
            foreach (int candidate in StackCandidates)
            {
                if (Function.Call<int>((Hash)N_GET_FREE_STACKS_OF_THIS_SIZE, candidate) > 0)
                {
                    return candidate;
                }
            }

            return 0;
        }

        /// <summary>
        /// Before launch: sets both ready globals to 1, clears the blocked and cleanup bits in the
        /// launch shop's flag word, sets the available bit for the super-mod shop, and zeroes
        /// SubIdZeroFlag.
        /// </summary>
        static void PrepGlobals(int launchShop)
        {
            WriteGlobal(ShopReadyA, 1);
            WriteGlobal(ShopReadyB, 1);

            int slot = FlagsSlotOf(launchShop);
            ClearBit(slot, BitShopBlocked);
            ClearShopCleanupBits(slot);

            if (launchShop == ShopIdSuperMod)
            {
                SetBit(FlagsSlotSuperMod, BitShopAvailable);
            }
            WriteGlobal(SubIdZeroFlag, 0);
        }
    }
}
