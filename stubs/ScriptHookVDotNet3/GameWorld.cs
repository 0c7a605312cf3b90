// Stand-in for the GTA V game world behind ScriptHookVDotNet: the player, vehicles and peds, the clock, the globals,
// blips and help text, and the natives Online Workshops calls, answered by their hash. An unknown native does nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GTA.Math;
using GTA.Native;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("GTA5")]

namespace GTA
{
    internal static class GameWorld
    {
        internal static readonly bool Enhanced = Process.GetCurrentProcess().MainModule.ModuleName.IndexOf("enhanced", StringComparison.OrdinalIgnoreCase) >= 0;

        const ulong IS_SCREEN_FADED_IN = 6522783478398879352UL;
        const ulong IS_NEW_LOAD_SCENE_LOADED = 123889098213268177UL;
        const ulong SET_CONTROL_VALUE_NEXT_FRAME = 16763057966653091934UL;
        const ulong FREEZE_ENTITY_POSITION = 4795391166277829702UL;

        internal static int GameTime;
        internal static int NextHandle = 1;
        internal static readonly List<Entity> Entities = new List<Entity>();
        internal static readonly List<Blip> Blips = new List<Blip>();
        internal static readonly Dictionary<int, long> Globals = new Dictionary<int, long>();
        internal static readonly Player ThePlayer = new Player();
        internal static int WantedLevel;
        internal static int MaxWantedLevel = 5;
        internal static bool PoliceIgnorePlayer;
        internal static bool ContextPressed;
        internal static string HelpText;
        internal static Action<string> Output = Console.WriteLine;

        static bool _contextNext;
        static string _helpShown;
        static List<Blip> _blipsShown = new List<Blip>();
        static List<Vehicle> _vehiclesShown = new List<Vehicle>();

        static GameWorld()
        {
            ThePlayer._character = new Ped(new Model("player_zero"), new Vector3(195.2f, -933.8f, 30.7f), 0f);
        }

        internal static void Print(string line)
        {
            Output(line);
        }

        internal static int I(object v)
        {
            return Convert.ToInt32(v);
        }

        internal static object Native(ulong hash, object[] a)
        {
            switch (hash)
            {
                case (ulong)Hash.GET_MAX_WANTED_LEVEL:
                    return MaxWantedLevel;
                case (ulong)Hash.SET_MAX_WANTED_LEVEL:
                    MaxWantedLevel = I(a[0]);
                    WantedLevel = System.Math.Min(WantedLevel, MaxWantedLevel);
                    return null;
                case (ulong)Hash.SET_POLICE_IGNORE_PLAYER:
                    PoliceIgnorePlayer = (bool)a[1];
                    return null;
                case IS_SCREEN_FADED_IN:
                case IS_NEW_LOAD_SCENE_LOADED:
                    // These always report done here; in the game they turn true only once the fade
                    // or scene load has finished.
                    return true;
                case SET_CONTROL_VALUE_NEXT_FRAME:
                    // Only the context control is recorded and the value argument is ignored. Any
                    // call naming Control.Context makes ContextPressed true for the next frame
                    // alone, while the game sets the value of whichever control is given.
                    _contextNext |= I(a[1]) == (int)Control.Context;
                    return null;
                case FREEZE_ENTITY_POSITION:
                    Entity e = Entity.FromHandle(I(a[0]));
                    if (e != null)
                    {
                        e.Frozen = (bool)a[1];
                    }

                    return null;
                default:
                    return CarmodShop.Native(hash, a);
            }
        }

        // the game's own part of a frame, before the scripts tick
        internal static void BeginFrame()
        {
            CarmodShop.Step();
        }

        // after the scripts ticked: what the player sees changing, and the control state of the next frame
        internal static void EndFrame()
        {
            ContextPressed = _contextNext;
            _contextNext = false;

            if (HelpText != _helpShown && HelpText != null)
            {
                Print("[help] " + HelpText);
            }

            _helpShown = HelpText;
            HelpText = null;

            foreach (Blip b in Blips.Except(_blipsShown))
            {
                Print("[blip] added: " + b.Name + " (sprite " + (int)b.Sprite + ") at " + b.Position);
            }

            foreach (Blip b in _blipsShown.Except(Blips))
            {
                Print("[blip] removed: " + b.Name);
            }

            _blipsShown = Blips.ToList();

            List<Vehicle> vehicles = Entities.OfType<Vehicle>().ToList();
            foreach (Vehicle v in vehicles.Except(_vehiclesShown))
            {
                Print("[vehicle] added: " + v.DisplayName + " #" + v.Handle + " at " + v.Position);
            }

            foreach (Vehicle v in _vehiclesShown.Except(vehicles))
            {
                Print("[vehicle] removed: " + v.DisplayName + " #" + v.Handle);
            }

            _vehiclesShown = vehicles;
        }

        internal static string Status()
        {
            Ped player = ThePlayer.Character;
            Vehicle veh = player.CurrentVehicle;
            return "status: pos=" + player.Position + " vehicle=" + (veh != null && veh.Exists() ? veh.DisplayName : "none")
                   + " wanted=" + WantedLevel + "/" + MaxWantedLevel + " police-ignore=" + (PoliceIgnorePlayer ? "yes" : "no")
                   + " blips=" + Blips.Count + " " + CarmodShop.Status();
        }
    }
}
