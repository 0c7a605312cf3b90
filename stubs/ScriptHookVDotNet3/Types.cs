// Stand-in for ScriptHookVDotNet v3's GTA, GTA.Math, GTA.Native and GTA.UI types: only the members Online Workshops calls,
// each a thin front over the stand-in game world in GameWorld.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;
using GTA.Native;

namespace GTA.Math
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);

        public float DistanceToSquared(Vector3 other)
        {
            float dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public float DistanceTo(Vector3 other)
        {
            return (float)System.Math.Sqrt(DistanceToSquared(other));
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "X:{0:0.###} Y:{1:0.###} Z:{2:0.###}", X, Y, Z);
        }
    }
}

namespace GTA.Native
{
    public enum Hash : ulong
    {
        GET_MAX_WANTED_LEVEL = 0x462E0DB9B137DC5F,
        SET_MAX_WANTED_LEVEL = 0xAA5F02DB48D704B9,
        SET_POLICE_IGNORE_PLAYER = 0x32C62AA929C2DA6A
    }

    public sealed class InputArgument
    {
        internal readonly object Value;

        InputArgument(object value)
        {
            Value = value;
        }

        public static implicit operator InputArgument(int v) => new InputArgument(v);
        public static implicit operator InputArgument(float v) => new InputArgument(v);
        public static implicit operator InputArgument(bool v) => new InputArgument(v);
        public static implicit operator InputArgument(string v) => new InputArgument(v);
        public static implicit operator InputArgument(ulong v) => new InputArgument(v);
        public static implicit operator InputArgument(Player v) => new InputArgument(0);
        public static implicit operator InputArgument(Entity v) => new InputArgument(v == null ? 0 : v.Handle);
    }

    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] args)
        {
            GameWorld.Native((ulong)hash, args.Select(a => a.Value).ToArray());
        }

        public static T Call<T>(Hash hash, params InputArgument[] args)
        {
            object r = GameWorld.Native((ulong)hash, args.Select(a => a.Value).ToArray());
            return r == null ? default(T) : (T)Convert.ChangeType(r, typeof(T));
        }
    }

    public struct GlobalVariable
    {
        readonly int _index;

        GlobalVariable(int index)
        {
            _index = index;
        }

        public static GlobalVariable Get(int index)
        {
            return new GlobalVariable(index);
        }

        /// <summary>
        /// In this stub, an index that was never written reads as 0, where ScriptHookVDotNet reads
        /// the game's global memory.
        /// </summary>
        public T Read<T>()
        {
            long v;
            GameWorld.Globals.TryGetValue(_index, out v);
            return (T)Convert.ChangeType(v, typeof(T));
        }

        public void Write<T>(T value)
        {
            GameWorld.Globals[_index] = Convert.ToInt64(value);
        }
    }
}

namespace GTA
{
    public enum Control
    {
        Context = 51
    }

    /// <summary>
    /// This enum has no members in this stub, unlike ScriptHookVDotNet, which names every blip
    /// sprite.
    /// </summary>
    public enum BlipSprite
    {
    }

    public enum VehicleClass
    {
        Sports = 6,
        Commercial = 20,
        Helicopters = 15,
        Planes = 16
    }

    public struct Model
    {
        public Model(int hash)
        {
            Hash = hash;
            Name = null;
        }

        public Model(string name) : this(Game.GenerateHash(name))
        {
            Name = name;
        }

        internal string Name { get; }
        public int Hash { get; }

        public static bool operator ==(Model a, Model b) => a.Hash == b.Hash;
        public static bool operator !=(Model a, Model b) => a.Hash != b.Hash;
        public override bool Equals(object obj) => obj is Model m && m.Hash == Hash;
        public override int GetHashCode() => Hash;
    }

    public abstract class Entity
    {
        internal Entity(Model model, Vector3 position, float heading)
        {
            Handle = GameWorld.NextHandle++;
            Model = model;
            _position = position;
            Heading = heading;
            GameWorld.Entities.Add(this);
        }

        internal Vector3 _position;
        internal bool Frozen;

        public int Handle { get; }
        public Model Model { get; }
        public float Heading { get; set; }
        /// <summary>
        /// IsDead is always false in this stub, since nothing sets it, while ScriptHookVDotNet asks
        /// the game whether the entity is dead.
        /// </summary>
        public bool IsDead { get; }

        public virtual Vector3 Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public bool Exists()
        {
            return GameWorld.Entities.Contains(this);
        }

        public void Delete()
        {
            GameWorld.Entities.Remove(this);
        }

        public static Entity FromHandle(int handle)
        {
            return GameWorld.Entities.FirstOrDefault(e => e.Handle == handle);
        }
    }

    public sealed class Ped : Entity
    {
        internal Ped(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
        }

        public Vehicle CurrentVehicle { get; internal set; }

        public override Vector3 Position
        {
            get { return CurrentVehicle != null && CurrentVehicle.Exists() ? CurrentVehicle.Position : _position; }
            set
            {
                if (CurrentVehicle != null && CurrentVehicle.Exists())
                {
                    CurrentVehicle.Position = value;
                }

                _position = value;
            }
        }
    }

    public sealed class Vehicle : Entity
    {
        internal Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
            DisplayName = (model.Name ?? "car").ToUpperInvariant();
        }

        public string DisplayName { get; }

        /// <summary>
        /// In this stub, the class comes only from the display name, and any unlisted model counts
        /// as Sports, where ScriptHookVDotNet asks the game for the vehicle's class.
        /// </summary>
        public VehicleClass ClassType
        {
            get
            {
                switch (DisplayName)
                {
                    case "LUXOR": return VehicleClass.Planes;
                    case "BUZZARD": return VehicleClass.Helicopters;
                    case "TERBYTE": return VehicleClass.Commercial;
                    default: return VehicleClass.Sports;
                }
            }
        }
    }

    public sealed class Player
    {
        internal Ped _character;

        public Ped Character => _character;

        public int WantedLevel
        {
            get { return GameWorld.WantedLevel; }
            set { GameWorld.WantedLevel = System.Math.Min(value, GameWorld.MaxWantedLevel); }
        }
    }

    public sealed class Blip
    {
        internal Vector3 Position;

        public BlipSprite Sprite { get; set; }
        public string Name { get; set; }

        public bool Exists()
        {
            return GameWorld.Blips.Contains(this);
        }

        public void Delete()
        {
            GameWorld.Blips.Remove(this);
        }
    }

    public static class Game
    {
        public static int GameTime => GameWorld.GameTime;
        public static Player Player => GameWorld.ThePlayer;

        public static int GenerateHash(string input)
        {
            uint h = 0;
            foreach (char c in input.ToLowerInvariant())
            {
                h += c;
                h += h << 10;
                h ^= h >> 6;
            }

            h += h << 3;
            h ^= h >> 11;
            h += h << 15;
            return unchecked((int)h);
        }

        /// <summary>
        /// In this stub, only Control.Context can ever report a press, unlike ScriptHookVDotNet,
        /// which checks any control.
        /// </summary>
        public static bool IsControlJustPressed(Control control)
        {
            return control == Control.Context && GameWorld.ContextPressed;
        }
    }

    public static class World
    {
        public static Ped[] GetAllPeds(params Model[] models)
        {
            return GameWorld.Entities.OfType<Ped>().Where(p => models.Length == 0 || models.Contains(p.Model)).ToArray();
        }

        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading)
        {
            return new Vehicle(model, position, heading);
        }

        public static Blip CreateBlip(Vector3 position)
        {
            var blip = new Blip { Position = position };
            GameWorld.Blips.Add(blip);
            return blip;
        }
    }

    public static class GameplayCamera
    {
        /// <summary>
        /// In this stub, the camera position is the player character's position, while
        /// ScriptHookVDotNet returns where the gameplay camera actually is.
        /// </summary>
        public static Vector3 Position => GameWorld.ThePlayer.Character.Position;
    }
}

namespace GTA.UI
{
    public static class Notification
    {
        static int _next;

        public static int Show(string message)
        {
            GameWorld.Print("[notification] " + message.Replace("\n", " | "));
            return ++_next;
        }

        /// <summary>
        /// Hide does nothing in this stub, unlike ScriptHookVDotNet, which removes the notification
        /// from the feed.
        /// </summary>
        public static void Hide(int handle)
        {
        }
    }

    public static class Screen
    {
        public static void ShowHelpTextThisFrame(string helpText)
        {
            GameWorld.HelpText = helpText;
        }
    }
}
