using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;

namespace OnlineWorkshops
{
    public enum GameEdition
    {
        Enhanced,
        Legacy
    }
    public class CarmodShops : Script
    {

        public static readonly List<CarmodShopBase> Shops = new List<CarmodShopBase>
    {
        new HangarShop(),
        new TerrorbyteShop(),
        new AgencyShop(),
        new BennysShop(),
        new AutoShopShop()
    };

        // true while the player is somewhere inside any showroom
        public static bool IsInsideAnyShop
        {
            get
            {
                for (int i = 0; i < Shops.Count; i++)
                    if (Shops[i].IsInside) return true;
                return false;
            }
        }

        // periodic recovery while in the open world (GTA.Game.GameTime is ms)
        private const int WatchdogPeriodMs = 500;
        private int _lastWatchdog = 0;

        public CarmodShops()
        {
            Tick += OnTick;
            Aborted += OnAborted;

            for (int i = 0; i < Shops.Count; i++)
                Shops[i].CreateBlip();
        }

        private void OnTick(object sender, EventArgs e)
        {
            try
            {
                // One try wraps all steps, so an exception here skips AirportPeace and every shop
                // update for this tick.
                MaintainGarageWatchdog();
                AirportPeace.Update();  // airport: no wanted level

                for (int i = 0; i < Shops.Count; i++)
                    Shops[i].Update();
            }
            catch (Exception) { /* never leak out of the loop */ }
        }

        // Safety net independent of any shop's Update(): parks a purchase that
        // is still waiting in the garage while the player is out in the open world.
        private void MaintainGarageWatchdog()
        {
            // The watchdog stands aside entirely while CarmodGarage reports it is ticking.
            if (CarmodGarage.IsTicking) return;

            // leave it alone while the player is inside a showroom
            if (IsInsideAnyShop) return;

            int now = Game.GameTime; // ms
            // Subtraction keeps the 500 ms gate correct as GameTime grows; with _lastWatchdog
            // starting at 0 the first check waits until GameTime reaches 500, and at now 1200
            // after a run at 900 it skips (300 < 500).
            if (now - _lastWatchdog < WatchdogPeriodMs) return;
            _lastWatchdog = now;

            CarmodGarage.ParkShopIfWaiting();
        }

        private void OnAborted(object sender, EventArgs e)
        {
            for (int i = 0; i < Shops.Count; i++)
            {
                Shops[i].DeleteBlip();

                // remove the Terrorbyte showroom trucks so they don't persist
                // past script abort
                if (Shops[i] is TerrorbyteShop terrorbyte)
                    terrorbyte.RemoveTrucks();
            }
            // Without this the police keep ignoring the player after the script stops.
            AirportPeace.Release();
        }
    }

    /// <summary>
    /// Airport region (Los Santos International / LSIA): while the player is
    /// inside, the police ignore the player, the maximum wanted level is set to
    /// zero and any current wanted level is cleared. The prior maximum wanted
    /// level is captured on entering and restored on leaving.
    /// This allows the player to purchase aircraft without police trouble.
    /// </summary>
    internal static class AirportPeace
    {
        // bounds of the airport site
        private const float MinX = -1800f;
        private const float MaxX = -900f;
        private const float MinY = -3400f;
        private const float MaxY = -2400f;
        /// <summary>
        /// There is no lower Z bound; any height up to 120 counts as inside.
        /// </summary>
        private const float MaxZ = 120f;     // stay out of the sky above the airport

        private static bool _applied = false;
        private static int _savedMaxWanted = 5;

        internal static void Update()
        {
            try
            {
                Ped player = Game.Player.Character;
                if (player == null || !player.Exists())
                {
                    Release();
                    return;
                }

                Vector3 pos = player.Position;
                bool inside = pos.X >= MinX && pos.X <= MaxX
                           && pos.Y >= MinY && pos.Y <= MaxY
                           && pos.Z <= MaxZ;

                if (!inside)
                {
                    Release();
                    return;
                }

                if (!_applied)
                {
                    // The maximum is captured only on the first tick inside, so Release restores
                    // the pre-entry value rather than the 0 set below.
                    _savedMaxWanted = Function.Call<int>(Hash.GET_MAX_WANTED_LEVEL);
                    Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player, true);
                    Function.Call(Hash.SET_MAX_WANTED_LEVEL, 0);
                    if (Game.Player.WantedLevel > 0)
                        Game.Player.WantedLevel = 0;

                    _applied = true;
                }
            }
            catch (Exception) { }
        }

        internal static void Release()
        {
            // Release runs every tick outside the airport, so it must do nothing unless
            // suppression is active.
            if (!_applied) return;
            // The flag is cleared before the native calls, so a throwing call is not retried on
            // every later tick.
            _applied = false;

            try
            {
                Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player, false);
                Function.Call(Hash.SET_MAX_WANTED_LEVEL, _savedMaxWanted);
            }
            catch (Exception) { }
        }
    }
}
