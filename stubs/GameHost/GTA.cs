// Stand-in for ScriptHookVDotNet v3's GTA namespace and the GTA V world behind it (the game can't run here):
// the members that src/scripts calls, over a small world of blips and peds that the host and the tests set up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;

        internal void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseKeyDown(KeyEventArgs e)
        {
            KeyDown?.Invoke(this, e);
        }
    }

    public static class Game
    {
        // Milliseconds since the game started
        public static int GameTime { get; internal set; }
        public static Player Player { get; internal set; } = new Player();
        public static bool IsWaypointActive { get; internal set; }
        // No audio here: the name of the last frontend sound played, for the window to show
        public static string LastSoundPlayed { get; internal set; }
    }

    public sealed class Player
    {
        public Ped Character { get; } = new Ped(new Model("player_zero"), Vector3.Zero);
    }

    public enum BlipSprite { }

    public enum BlipColor { }

    public sealed class Blip
    {
        private readonly Ped _ped;
        private readonly Vector3 _position;

        internal Blip(Vector3 position, Ped ped = null)
        {
            _position = position;
            _ped = ped;
        }

        // A ped's blip follows its ped
        public Vector3 Position => _ped?.Position ?? _position;
        public BlipSprite Sprite { get; set; }
        public BlipColor Color { get; set; }
        public float Scale { get; set; } = 1f;
        public string Name { get; set; } = "";
        public bool IsShortRange { get; set; }

        public bool Exists()
        {
            return World.Blips.Contains(this);
        }

        public void Delete()
        {
            World.Blips.Remove(this);
        }
    }

    public sealed class Model
    {
        public Model(string name)
        {
            Hash = GetHashKey(name);
        }

        public int Hash { get; }

        // GTA's one-at-a-time hash of the lower-cased name
        internal static int GetHashKey(string name)
        {
            uint hash = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return unchecked((int)hash);
        }
    }

    public sealed class Ped
    {
        internal Ped(Model model, Vector3 position)
        {
            Model = model;
            Position = position;
        }

        public Model Model { get; }
        public Vector3 Position { get; set; }
        public bool IsAlive { get; set; } = true;

        public bool Exists()
        {
            return World.Peds.Contains(this);
        }

        public void Delete()
        {
            World.Peds.Remove(this);
        }

        public Blip AddBlip()
        {
            var blip = new Blip(Position, this);
            World.Blips.Add(blip);
            return blip;
        }
    }

    public static class World
    {
        internal static readonly List<Blip> Blips = new List<Blip>();
        internal static readonly List<Ped> Peds = new List<Ped>();
        private static Vector3 _waypointPosition;

        // Setting it sets the waypoint
        public static Vector3 WaypointPosition
        {
            get => _waypointPosition;
            set
            {
                _waypointPosition = value;
                Game.IsWaypointActive = true;
            }
        }

        public static Blip[] GetAllBlips()
        {
            return Blips.ToArray();
        }

        public static Blip CreateBlip(Vector3 position)
        {
            var blip = new Blip(position);
            Blips.Add(blip);
            return blip;
        }

        public static Ped CreatePed(Model model, Vector3 position)
        {
            var ped = new Ped(model, position);
            Peds.Add(ped);
            return ped;
        }

        public static Ped[] GetNearbyPeds(Vector3 position, float radius)
        {
            return Peds.Where(p => p.Position.DistanceTo(position) <= radius).ToArray();
        }

        // A new game: no blips, no peds, no waypoint, the player at the origin
        internal static void Reset()
        {
            Blips.Clear();
            Peds.Clear();
            Game.GameTime = 0;
            Game.Player = new Player();
            Game.IsWaypointActive = false;
            Game.LastSoundPlayed = null;
        }
    }
}
