/*
 * Runs one workshop entrance per subclass and is driven by calling Update once per frame. While
 * outside, it watches for the player in a vehicle near the entrance; on the context key it asks
 * CarmodGarage for the variation's browse pose and starts the subclass's tuning session. While
 * inside, it follows the garage until the garage's interior is released. The base keeps IsInside
 * and the entered vehicle across frames, so each instance follows one session at a time.
 * Subclasses add only their constructor data and the CarmodGarage start call to make, and the
 * Terrorbyte shop also keeps its truck spawned before the base logic runs.
 */
using GTA;
using GTA.Math;
using System.Collections.Generic;

namespace OnlineWorkshops
{
    /// <summary>
    /// One workshop at one place in the world, with its map blip. Driving up to the entrance
    /// offers entry on the context key (E): the vehicle is put at the shop's browse pose in its
    /// interior and the shop's tuning session starts. Once the garage has released the interior,
    /// the vehicle is put back outside at the entrance, facing out.
    /// </summary>
    public abstract class CarmodShopBase
    {
        /// <summary>
        /// The distance is taken from the player ped, not the vehicle. The prompt and entry happen
        /// only within this many metres of _entrance.
        /// </summary>
        private const float EntryRadius = 6f;

        private readonly string _name;
        /// <summary>
        /// Cast straight to BlipSprite in CreateBlip, with no range check.
        /// </summary>
        private readonly int _sprite;
        /// <summary>
        /// Passed to CarmodGarage.GetBrowsePose to pick where inside the vehicle is placed.
        /// </summary>
        private readonly int _variation;
        /// <summary>
        /// Heading given to the vehicle by PutOutside, whether the session ended or failed to
        /// start.
        /// </summary>
        private readonly float _exitHeading;
        private Blip _blip;
        /// <summary>
        /// The vehicle taken in, held only while IsInside. UpdateInside compares its handle with
        /// the player's current vehicle and keeps it retained in the interior.
        /// </summary>
        private Vehicle _vehicle;

        private readonly Vector3 _entrance;

        protected CarmodShopBase(string name, int sprite, int variation, Vector3 entrance, float exitHeading)
        {
            _name = name;
            _sprite = sprite;
            _variation = variation;
            _entrance = entrance;
            _exitHeading = exitHeading;
        }

        // true from the start of this shop's session until the vehicle is back outside
        public bool IsInside { get; private set; }

        protected abstract bool StartTuning();

        public void CreateBlip()
        {
            // A live blip is kept, so repeated calls add no second blip; one that no longer exists
            // is replaced.
            if (_blip != null && _blip.Exists()) return;

            _blip = World.CreateBlip(_entrance);
            _blip.Sprite = (BlipSprite)_sprite;
            _blip.Name = _name;
        }

        public void DeleteBlip()
        {
            if (_blip != null && _blip.Exists())
                _blip.Delete();
            // Nulled even when the blip was already gone, so the next CreateBlip always makes a
            // fresh one.
            _blip = null;
        }

        public virtual void Update()
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists()) return;

            // While inside, none of the entry checks below run; only UpdateInside decides when the
            // session ends.
            if (IsInside)
            {
                UpdateInside(player);
                return;
            }

            Vehicle veh = player.CurrentVehicle;
            // Entry needs a live player already seated in an existing vehicle, so on foot no
            // prompt appears.
            if (veh == null || !veh.Exists() || player.IsDead) return;
            if (player.Position.DistanceTo(_entrance) > EntryRadius) return;

            GTA.UI.Screen.ShowHelpTextThisFrame("Press ~INPUT_CONTEXT~ to enter the " + _name);
            // ShowHelpTextThisFrame lasts a single frame, so the prompt is re-shown on every frame
            // in range. The key is only read on those frames.
            if (!Game.IsControlJustPressed(Control.Context)) return;

            if (!CarmodGarage.IsReady)
            {
                GTA.UI.Notification.Show("~o~Workshops are still initialising\n~s~try again in a moment");
                return;
            }

            Vector3 pos;
            float heading;
            // Without a pose for this variation, entry does nothing and the vehicle is not moved.
            if (!CarmodGarage.GetBrowsePose(_variation, out pos, out heading)) return;

            // The vehicle is moved in before StartTuning, so the session begins with it inside. If
            // the start fails, PutOutside places it at the entrance facing _exitHeading, not back
            // where it stood.
            veh.Position = pos;
            veh.Heading = heading;
            if (!StartTuning())
            {
                PutOutside(veh);
                return;
            }

            // Retention and IsInside are set only after a successful start, so a failed start
            // leaves the shop in its outside state.
            CarmodGarage.RetainInInterior(veh.Handle);
            _vehicle = veh;
            IsInside = true;
        }

        private void UpdateInside(Ped player)
        {
            Vehicle current = player.CurrentVehicle;
            // Compared by handle, so a null _vehicle or a player on foot counts as not in the shop
            // vehicle.
            bool inShopVehicle = _vehicle != null && current != null && current.Handle == _vehicle.Handle;

            // the session is over once the garage has released its interior
            if (CarmodGarage.PinnedInterior == 0 && !CarmodGarage.IsTuningActive)
            {
                // PutOutside does nothing if the vehicle is gone. The player is moved to the
                // entrance only when not seated in it, since a seated player goes along with the
                // vehicle.
                PutOutside(_vehicle);
                if (!inShopVehicle)
                    player.Position = _entrance;
                _vehicle = null;
                IsInside = false;
                return;
            }

            // Death, leaving the vehicle or losing it only asks the garage to stop. IsInside stays
            // true until a later frame sees the interior released and takes the branch above.
            if (player.IsDead || !inShopVehicle || !_vehicle.Exists())
            {
                CarmodGarage.StopTuning();
                return;
            }

            // Checked each frame, so a vehicle found outside the pinned interior is retained
            // again.
            if (!CarmodGarage.IsInPinnedInterior(_vehicle.Handle))
                CarmodGarage.RetainInInterior(_vehicle.Handle);
        }

        private void PutOutside(Vehicle veh)
        {
            if (veh == null || !veh.Exists()) return;

            veh.Position = _entrance;
            veh.Heading = _exitHeading;
        }
    }

    /// <summary>LSIA hangar: aircraft may come in too.</summary>
    public sealed class HangarShop : CarmodShopBase
    {
        public HangarShop() : base("Hangar Workshop", 569, CarmodGarage.VariationHangar, new Vector3(-1266.0f, -3044.0f, 13.9f), 180f) { }

        protected override bool StartTuning() => CarmodGarage.StartTuningHangar();
    }

    /// <summary>The workshop inside a Terrorbyte parked outside the Mission Row nightclub.</summary>
    public sealed class TerrorbyteShop : CarmodShopBase
    {
        private const float SpawnDistance = 200f;
        private static readonly Vector3 TruckPosition = new Vector3(337.0f, -990.0f, 29.3f);
        private const float TruckHeading = 180f;

        /// <summary>
        /// Holds at most one truck, because a new one is spawned only when the list is empty.
        /// </summary>
        private readonly List<Vehicle> _trucks = new List<Vehicle>();

        public TerrorbyteShop() : base("Terrorbyte Workshop", 632, CarmodGarage.VariationHackerTruck, new Vector3(337.0f, -982.0f, 29.3f), 0f) { }

        protected override bool StartTuning() => CarmodGarage.StartTuningHackerTruck();

        public override void Update()
        {
            // Dead or deleted trucks are dropped first, so a truck removed by the game is
            // respawned the next time the player is in range.
            _trucks.RemoveAll(t => t == null || !t.Exists());

            Ped player = Game.Player.Character;
            // The truck spawns once the player comes within 200 m of TruckPosition. Leaving range
            // does not remove it; only RemoveTrucks deletes it.
            if (_trucks.Count == 0 && player != null && player.Exists() && player.Position.DistanceTo(TruckPosition) < SpawnDistance)
                _trucks.Add(World.CreateVehicle(new Model("terbyte"), TruckPosition, TruckHeading));

            base.Update();
        }

        public void RemoveTrucks()
        {
            foreach (Vehicle truck in _trucks)
                if (truck != null && truck.Exists())
                    truck.Delete();
            // Emptied so the next Update can spawn a fresh truck when the player is in range.
            _trucks.Clear();
        }
    }

    /// <summary>The agency (Fixer HQ) in Rockford Hills.</summary>
    public sealed class AgencyShop : CarmodShopBase
    {
        public AgencyShop() : base("Agency Workshop", 826, CarmodGarage.VariationFixerHq, new Vector3(-1033.0f, -428.0f, 38.6f), 30f) { }

        protected override bool StartTuning() => CarmodGarage.StartTuningFixerHq();
    }

    /// <summary>Benny's Original Motor Works in Strawberry.</summary>
    public sealed class BennysShop : CarmodShopBase
    {
        public BennysShop() : base("Benny's Original Motor Works", 446, CarmodGarage.VariationBennys, new Vector3(-205.6f, -1312.8f, 30.9f), 0f) { }

        protected override bool StartTuning() => CarmodGarage.StartTuningBennys();
    }

    /// <summary>The La Mesa auto shop (tr_tuner_shop_mesa).</summary>
    public sealed class AutoShopShop : CarmodShopBase
    {
        public AutoShopShop() : base("Auto Shop", 779, CarmodGarage.VariationAutoShop, new Vector3(834.9f, -1071.1f, 28.2f), 90f) { }

        protected override bool StartTuning() => CarmodGarage.StartTuningAutoShop();
    }
}
