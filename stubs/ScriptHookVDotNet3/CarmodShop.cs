// Stand-in for the game's side of the mod-shop script (personal_carmod_shop in the Legacy edition, car_meet_carmod in
// Enhanced) and the workshop interiors: the script's program in game memory with the sites that the mod patches
// (carmod_shop.txt), its threads and statics, the shop stages as the mod reads and writes them, and the interiors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GTA.Math;

namespace GTA
{
    internal static class CarmodShop
    {
        const ulong REQUEST_SCRIPT = 7977554008792313486UL;
        const ulong HAS_SCRIPT_LOADED = 16630842602425130737UL;
        const ulong DOES_SCRIPT_EXIST = 18159767552029868442UL;
        const ulong SET_SCRIPT_AS_NO_LONGER_NEEDED = 14487285925372368972UL;
        const ulong TERMINATE_THREAD = 14461491531900042452UL;
        const ulong IS_THREAD_ACTIVE = 5109806802820293655UL;
        const ulong BEGIN_ENUMERATING_THREADS = 15771515346973967272UL;
        const ulong GET_ID_OF_NEXT_THREAD_IN_ENUMERATION = 3509705009990028191UL;
        const ulong GET_NAME_OF_THREAD = 406497875456797035UL;
        const ulong START_NEW_SCRIPT_WITH_ARGS = 13311091582424151521UL;
        const ulong GET_FREE_STACKS_OF_THIS_SIZE = 18351349330601704463UL;

        static readonly bool Legacy = !GameWorld.Enhanced;
        internal static readonly string Name = Legacy ? "personal_carmod_shop" : "car_meet_carmod";

        static readonly int StaticsCount = Legacy ? 2232 : 2238;
        static readonly int StShop = Legacy ? 764 : 766;
        static readonly int StVariation = StShop + (Legacy ? 679 : 683);
        static readonly int StBrowse = StShop + (Legacy ? 119 : 120) + 31;
        static readonly int StIntro = StShop + (Legacy ? 119 : 120) + 5;
        static readonly int StStage = StShop + 11;
        static readonly int StVehicle = StShop + (Legacy ? 409 : 413);
        static readonly int StKeeper = StShop + 12;
        static readonly int StKeeperModel = StKeeper + (Legacy ? 3 : 4);
        static readonly int StKeeperPos = StKeeperModel + 3;
        static readonly int StKeeperHeading = StKeeperModel + 12;
        static readonly int StIntroLatch = Legacy ? 1895 : 1901;
        static readonly int FlagsSlot44 = (Legacy ? 102538 : 102563) + 1442 + 1 + 44;
        static readonly int SubIdGlobal = Legacy ? 104674 : 104699;
        static readonly int DrawBlock = Legacy ? 2685965 : 2685970;

        const int StageInitialise = 0, StageWaitForEntry = 1, StageEntryIntro = 2, StageBrowseItems = 4;
        const int BrowseInit = 0, BrowseIntro = 1, BrowseBrowsing = 2, BrowseOutro = 6, BrowseBail = 8;

        // the program sits in game memory below the top of what a 64-bit Windows process can address
        static readonly IntPtr ProgramAt = (IntPtr)0x10000000L;
        const int ProgramSize = 0x40000;
        const long StaticsAt = 0x20000000L;
        const int StaticsStride = 0x10000;
        const int StackSize = 5050;
        const int Stacks = 2;
        const int LoadMs = 2500;

        sealed class Site
        {
            public string Key;
            public string Hex;
            public int Start;
            public int Offset;
            public byte[] Original;
        }

        sealed class ShopThread
        {
            public int Id;
            public int Slot;
            public IntPtr Statics;
            public int Timer;
            public Ped Keeper;
        }

        static readonly List<Site> Sites = ReadSites();
        static readonly List<ShopThread> Threads = new List<ShopThread>();
        static readonly IntPtr[] SlotMemory = new IntPtr[Stacks];
        static IntPtr _program;
        static bool _present = true;
        static bool _loading;
        static bool _unneeded;
        static int _loadAt;
        static int _nextThreadId = 1000;
        static int _enum;

        [DllImport("libc")]
        static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

        [DllImport("libc")]
        static extern int munmap(IntPtr addr, UIntPtr length);

        const int PROT_READ = 1, PROT_WRITE = 2, MAP_PRIVATE = 2, MAP_ANONYMOUS = 0x20;

        /// <summary>
        /// Sites come from carmod_shop.txt lines of edition, key and hex, with the original bytes
        /// in brackets. Each site is placed at 0x1000 plus 0x3000 per earlier site, not where it
        /// lies in the game's program. For example, a second site with hex "aa[bbcc]" starts at
        /// 0x4000, gets Offset 0x4001 and has Original {bb, cc}.
        /// </summary>
        static List<Site> ReadSites()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(CarmodShop).Assembly.Location), "carmod_shop.txt");
            string edition = Legacy ? "legacy" : "enhanced";
            var sites = new List<Site>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split(' ');
                if (f.Length == 3 && f[0] == edition)
                {
                    string hex = f[2];
                    int open = hex.IndexOf('[');
                    string orig = hex.Substring(open + 1, hex.IndexOf(']') - open - 1);
                    sites.Add(new Site
                    {
                        Key = f[1],
                        Hex = hex.Replace("[", "").Replace("]", ""),
                        Start = 0x1000 + sites.Count * 0x3000,
                        Offset = 0x1000 + sites.Count * 0x3000 + open / 2,
                        Original = Enumerable.Range(0, orig.Length / 2).Select(i => Convert.ToByte(orig.Substring(i * 2, 2), 16)).ToArray()
                    });
                }
            }

            return sites;
        }

        static IntPtr Map(IntPtr at, int size)
        {
            return mmap(at, (UIntPtr)(ulong)size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, IntPtr.Zero);
        }

        // a fresh copy of the program: filler bytecode with every site at its place
        static void Load()
        {
            // Unlike the game's program, the filler is seeded random bytes. Only the listed site
            // patterns, spaced apart, can be found and patched in it.
            _program = Map(ProgramAt, ProgramSize);
            var filler = new Random(Legacy ? 5 : 6);
            for (int i = 0; i < ProgramSize; i++)
            {
                Marshal.WriteByte(_program, i, (byte)filler.Next(256));
            }

            foreach (Site s in Sites)
            {
                for (int i = 0; i < s.Hex.Length / 2; i++)
                {
                    Marshal.WriteByte(_program, s.Start + i, Convert.ToByte(s.Hex.Substring(i * 2, 2), 16));
                }
            }
        }

        static void Unload()
        {
            munmap(_program, (UIntPtr)(ulong)ProgramSize);
            _program = IntPtr.Zero;
        }

        static bool IsOurs(object name)
        {
            return name as string == Name;
        }

        static bool Patched(string key)
        {
            Site s = Sites.First(x => x.Key == key);
            return Enumerable.Range(0, s.Original.Length).Any(i => Marshal.ReadByte(_program, s.Offset + i) != s.Original[i]);
        }

        // the variation predicates and the aircraft checks that keep each shop closed in single player until patched
        static bool Admits(int variation, Vehicle veh)
        {
            // No script code runs here. A shop opens only according to whether the bracketed bytes
            // of the keyed sites differ from their originals: a listed variation needs its own
            // site changed, an aircraft also needs p9 and p10, and any other variation or vehicle
            // is let in.
            string key = variation == 18 ? "p1" : variation == 16 ? "p5" : variation == 12 ? "p6" : variation == 20 ? "p7" : variation == 19 ? "p11" : null;
            bool aircraft = veh.ClassType == VehicleClass.Planes || veh.ClassType == VehicleClass.Helicopters;
            return (key == null || Patched(key)) && (!aircraft || (Patched("p9") && Patched("p10")));
        }

        static int Get(ShopThread t, int idx)
        {
            return Marshal.ReadInt32(t.Statics, idx * 8);
        }

        static void Set(ShopThread t, int idx, int value)
        {
            Marshal.WriteInt64(t.Statics, idx * 8, value);
        }

        static void SetFloat(ShopThread t, int idx, float value)
        {
            Marshal.WriteInt64(t.Statics, idx * 8, BitConverter.ToInt32(BitConverter.GetBytes(value), 0));
        }

        static ShopThread Find(object id)
        {
            return Threads.FirstOrDefault(t => t.Id == GameWorld.I(id));
        }

        internal static object Native(ulong hash, object[] a)
        {
            switch (hash)
            {
                case DOES_SCRIPT_EXIST:
                    // Only this script's name is ever reported as existing, while the game answers
                    // for every script it has.
                    return IsOurs(a[0]) && _present;
                case REQUEST_SCRIPT:
                    if (IsOurs(a[0]) && _present)
                    {
                        _unneeded = false;
                        if (_program == IntPtr.Zero && !_loading)
                        {
                            _loading = true;
                            // Loading takes a fixed LoadMs of game time and completes in Step,
                            // rather than at the game's own streaming pace.
                            _loadAt = GameWorld.GameTime + LoadMs;
                        }
                    }

                    return null;
                case HAS_SCRIPT_LOADED:
                    return IsOurs(a[0]) && _program != IntPtr.Zero;
                case SET_SCRIPT_AS_NO_LONGER_NEEDED:
                    _unneeded |= IsOurs(a[0]);
                    return null;
                case START_NEW_SCRIPT_WITH_ARGS:
                    return Start(a);
                case IS_THREAD_ACTIVE:
                    return Find(a[0]) != null;
                case GET_NAME_OF_THREAD:
                    // Thread names and the enumeration cover only this script's threads; other ids
                    // get "" here, while the game lists and names every running thread.
                    return Find(a[0]) != null ? Name : "";
                case BEGIN_ENUMERATING_THREADS:
                    _enum = 0;
                    return null;
                case GET_ID_OF_NEXT_THREAD_IN_ENUMERATION:
                    return _enum < Threads.Count ? Threads[_enum++].Id : 0;
                case TERMINATE_THREAD:
                    Terminate(Find(a[0]));
                    return null;
                case GET_FREE_STACKS_OF_THIS_SIZE:
                    // Free stacks are answered only for StackSize and count only this script's
                    // threads; every other size gives 0, unlike the game.
                    return GameWorld.I(a[0]) == StackSize ? Stacks - Threads.Count : 0;
                default:
                    return Interiors.Native(hash, a);
            }
        }

        static int Start(object[] a)
        {
            // Only this script can be started, and only with exactly StackSize; any other name or
            // size gives 0, while the game starts any loaded script.
            if (!IsOurs(a[0]) || _program == IntPtr.Zero || GameWorld.I(a[3]) != StackSize || Threads.Count >= Stacks)
            {
                return 0;
            }

            int slot = Enumerable.Range(0, Stacks).First(s => Threads.All(t => t.Slot != s));
            if (SlotMemory[slot] == IntPtr.Zero)
            {
                SlotMemory[slot] = Map((IntPtr)(StaticsAt + slot * (long)StaticsStride), StaticsCount * 8);
            }

            var thread = new ShopThread { Id = _nextThreadId++, Slot = slot, Statics = SlotMemory[slot] };
            Clear(thread);

            var args = (IntPtr)(long)(ulong)a[1];
            int count = GameWorld.I(a[2]);
            for (int i = 0; i < count; i++)
            {
                Marshal.WriteInt64(thread.Statics, (StaticsCount - count + i) * 8, Marshal.ReadInt64(args, i * 8));
            }

            int shop = Get(thread, StaticsCount - count);
            int variation = Get(thread, StaticsCount - count + 2);
            Set(thread, StShop, shop);
            Set(thread, StVariation, variation);
            if (shop == 45)
            {
                GameWorld.Globals[SubIdGlobal] = variation;
                Ped player = GameWorld.ThePlayer.Character;
                Vector3 p = player.Position;
                thread.Keeper = new Ped(new Model("ig_hao_02"), new Vector3(p.X + 4f, p.Y + 2f, p.Z), 90f);
                Set(thread, StKeeper, thread.Keeper.Handle);
                Set(thread, StKeeperModel, thread.Keeper.Model.Hash);
                SetFloat(thread, StKeeperPos, thread.Keeper.Position.X);
                SetFloat(thread, StKeeperPos + 1, thread.Keeper.Position.Y);
                SetFloat(thread, StKeeperPos + 2, thread.Keeper.Position.Z);
                SetFloat(thread, StKeeperHeading, thread.Keeper.Heading);
            }

            GameWorld.Globals[DrawBlock + 28] = 1;
            GameWorld.Globals[DrawBlock + 31] = Game.GenerateHash(Name);
            Threads.Add(thread);
            return thread.Id;
        }

        static void Clear(ShopThread t)
        {
            for (int i = 0; i < StaticsCount; i++)
            {
                Marshal.WriteInt64(t.Statics, i * 8, 0L);
            }
        }

        static void Terminate(ShopThread t)
        {
            if (t == null)
            {
                return;
            }

            Clear(t);
            t.Keeper?.Delete();
            Threads.Remove(t);
        }

        // one frame of the game: the script streams in or out, and each of its threads runs its shop
        internal static void Step()
        {
            if (_loading && GameWorld.GameTime >= _loadAt)
            {
                _loading = false;
                Load();
            }

            if (_unneeded && Threads.Count == 0 && _program != IntPtr.Zero)
            {
                _unneeded = false;
                Unload();
            }

            foreach (ShopThread t in Threads.ToList())
            {
                Run(t);
            }
        }

        static void Run(ShopThread t)
        {
            int shop = Get(t, StShop);
            switch (Get(t, StStage))
            {
                case StageInitialise:
                    if (++t.Timer >= 20)
                    {
                        t.Timer = 0;
                        Set(t, StStage, StageWaitForEntry);
                    }

                    return;
                case StageWaitForEntry:
                    Vehicle veh = GameWorld.ThePlayer.Character.CurrentVehicle;
                    Set(t, StVehicle, veh == null ? 0 : veh.Handle);
                    bool open = shop == 44
                        ? (GameWorld.Globals.ContainsKey(FlagsSlot44) && (GameWorld.Globals[FlagsSlot44] & 1) != 0 && GameWorld.ContextPressed)
                        : veh != null && Admits(Get(t, StVariation), veh);
                    if (veh != null && open)
                    {
                        t.Timer = 0;
                        Set(t, StStage, StageEntryIntro);
                    }

                    return;
                case StageEntryIntro:
                    if (++t.Timer >= 10)
                    {
                        t.Timer = 0;
                        Set(t, StBrowse, BrowseInit);
                        Set(t, StStage, StageBrowseItems);
                    }

                    return;
                case StageBrowseItems:
                    Browse(t, shop);
                    return;
            }
        }

        static void Browse(ShopThread t, int shop)
        {
            switch (Get(t, StBrowse))
            {
                case BrowseInit:
                    if (++t.Timer >= 10)
                    {
                        t.Timer = 0;
                        Set(t, StIntro, 0);
                        Set(t, StBrowse, BrowseIntro);
                    }

                    return;
                case BrowseIntro:
                    if (shop == 44 && Get(t, StIntro) == 2)
                    {
                        Set(t, StIntroLatch, 1);
                        return;
                    }

                    if (++t.Timer >= 10)
                    {
                        t.Timer = 0;
                        if (Get(t, StIntro) == 2)
                        {
                            Set(t, StBrowse, BrowseBrowsing);
                        }
                        else
                        {
                            Set(t, StIntro, Get(t, StIntro) + 1);
                        }
                    }

                    return;
                case BrowseOutro:
                    if (++t.Timer >= 30)
                    {
                        Leave(t);
                    }

                    return;
                case BrowseBail:
                    Leave(t);
                    return;
            }
        }

        static void Leave(ShopThread t)
        {
            t.Timer = 0;
            Set(t, StIntro, 0);
            Set(t, StBrowse, BrowseInit);
            Set(t, StStage, StageWaitForEntry);
        }

        // the player backs out of the shop menu
        internal static void BackOut()
        {
            foreach (ShopThread t in Threads.Where(x => Get(x, StStage) == StageBrowseItems && Get(x, StBrowse) == BrowseBrowsing))
            {
                t.Timer = 0;
                Set(t, StBrowse, BrowseOutro);
            }
        }

        // a savegame load: the program comes back as a fresh, unpatched copy
        internal static void Reload()
        {
            if (_program != IntPtr.Zero)
            {
                Unload();
                Load();
            }
        }

        internal static void SetPresent(bool present)
        {
            _present = present;
            if (!present && Threads.Count == 0 && _program != IntPtr.Zero)
            {
                Unload();
            }
        }

        internal static void DropKeeper()
        {
            foreach (ShopThread t in Threads.Where(x => x.Keeper != null))
            {
                Vector3 p = t.Keeper.Position;
                t.Keeper.Position = new Vector3(p.X, p.Y, p.Z - 10f);
            }
        }

        internal static string Status()
        {
            string s = "script=" + (!_present ? "missing" : _program != IntPtr.Zero ? "loaded" : _loading ? "loading" : "unloaded") + " threads=" + Threads.Count;
            ShopThread t = Threads.FirstOrDefault();
            if (t != null)
            {
                s += " stage=" + Get(t, StStage) + " browse=" + Get(t, StBrowse) + " intro=" + Get(t, StIntro) + " shop=" + Get(t, StShop) + " var=" + Get(t, StVariation);
                if (t.Keeper != null)
                {
                    s += " keeper=" + t.Keeper.Position + (t.Keeper.Frozen ? " (frozen)" : "");
                }
            }

            return s + " pinned=" + Interiors.Pinned();
        }
    }

    internal static class Interiors
    {
        const ulong GET_INTERIOR_AT_COORDS = 12751933987834943939UL;
        const ulong GET_INTERIOR_AT_COORDS_WITH_TYPE = 411983278217074684UL;
        const ulong IS_VALID_INTERIOR = 2787982420646491347UL;
        const ulong PIN_INTERIOR_IN_MEMORY = 3216741939161133639UL;
        const ulong UNPIN_INTERIOR = 2746296917326628417UL;
        const ulong IS_INTERIOR_READY = 7432836922140208910UL;
        const ulong ACTIVATE_INTERIOR_ENTITY_SET = 6190315277334034081UL;
        const ulong IS_INTERIOR_ENTITY_SET_ACTIVE = 3888820095585132909UL;
        const ulong GET_INTERIOR_FROM_ENTITY = 2380075781929936571UL;
        const ulong GET_ROOM_KEY_FROM_ENTITY = 5170871713518273099UL;

        sealed class Interior
        {
            public int Id;
            public string Name;
            public Vector3 Position;
            public bool Pinned;
            public readonly HashSet<string> Sets = new HashSet<string>();
        }

        const float Radius = 30f;

        static readonly Interior[] All =
        {
            new Interior { Id = 196609, Name = "lr_supermod_int", Position = new Vector3(-211.888f, -1324.113f, 29.889f) },
            new Interior { Id = 260353, Name = "sm_smugdlc_int_01", Position = new Vector3(-1266.802f, -3014.837f, -49.0f) },
            new Interior { Id = 262145, Name = "ba_dlc_int_03_ba", Position = new Vector3(-1420.885f, -3014.891f, -80.642f) },
            new Interior { Id = 285697, Name = "tr_tuner_car_meet", Position = new Vector3(-2169.811f, 1155.823f, -25.0f) },
            new Interior { Id = 285953, Name = "tr_tuner_mod_garage", Position = new Vector3(-1351.707f, 155.83f, -100.194f) },
            new Interior { Id = 288257, Name = "sf_dlc_garage_sec", Position = new Vector3(-1065.526f, -74.694f, -91.2f) },
            new Interior { Id = 258561, Name = "gr_grdlc_int_02", Position = new Vector3(834.227f, -3234.795f, -98.487f) }
        };

        /// <summary>
        /// Interiors are a fixed list of seven points, and a position belongs to the first one
        /// within 30 m. The game uses each interior's real bounds.
        /// </summary>
        static Interior At(Vector3 p)
        {
            return All.FirstOrDefault(i => i.Position.DistanceTo(p) < Radius);
        }

        static Interior AtEntity(object handle)
        {
            Entity e = Entity.FromHandle(GameWorld.I(handle));
            return e == null ? null : At(e.Position);
        }

        static Interior ById(object id)
        {
            return All.FirstOrDefault(i => i.Id == GameWorld.I(id));
        }

        internal static object Native(ulong hash, object[] a)
        {
            switch (hash)
            {
                case GET_INTERIOR_AT_COORDS:
                    return At(new Vector3((float)a[0], (float)a[1], (float)a[2]))?.Id ?? 0;
                case GET_INTERIOR_AT_COORDS_WITH_TYPE:
                    Interior typed = At(new Vector3((float)a[0], (float)a[1], (float)a[2]));
                    return typed != null && typed.Name == (string)a[3] ? typed.Id : 0;
                case IS_VALID_INTERIOR:
                    return ById(a[0]) != null;
                case PIN_INTERIOR_IN_MEMORY:
                case UNPIN_INTERIOR:
                    Interior pin = ById(a[0]);
                    if (pin != null)
                    {
                        pin.Pinned = hash == PIN_INTERIOR_IN_MEMORY;
                    }

                    return null;
                case IS_INTERIOR_READY:
                    // An interior is ready exactly while pinned, with no load time, unlike the
                    // game.
                    return ById(a[0])?.Pinned ?? false;
                case ACTIVATE_INTERIOR_ENTITY_SET:
                    ById(a[0])?.Sets.Add((string)a[1]);
                    return null;
                case IS_INTERIOR_ENTITY_SET_ACTIVE:
                    return ById(a[0])?.Sets.Contains((string)a[1]) ?? false;
                case GET_INTERIOR_FROM_ENTITY:
                    return AtEntity(a[0])?.Id ?? 0;
                case GET_ROOM_KEY_FROM_ENTITY:
                    // Every entity inside any listed interior gets the same fixed room key, where
                    // the game gives the key of the room the entity is in.
                    return AtEntity(a[0]) != null ? Game.GenerateHash("GtaMloRoom001") : 0;
                default:
                    return null;
            }
        }

        internal static string Pinned()
        {
            string names = string.Join(",", All.Where(i => i.Pinned).Select(i => i.Name + (i.Sets.Count > 0 ? "(" + i.Sets.Count + " sets)" : "")));
            return names.Length > 0 ? names : "none";
        }
    }
}
