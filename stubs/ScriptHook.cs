// Stand-in for the game and its script hook (ScriptHookVDotNet v3), not the real one: only the members
// JailSystem.cs calls. What the script sets is held, queries answer from the host's state (Host.cs) and
// every call into the game is written as one line to Host.Log.
using System;
using System.Collections.Generic;
using System.Globalization;
using GTA.Math;
using GTA.Native;

namespace GTA.Math
{
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public float DistanceTo(Vector3 v) =>
            (float)System.Math.Sqrt((X - v.X) * (X - v.X) + (Y - v.Y) * (Y - v.Y) + (Z - v.Z) * (Z - v.Z));

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
    }
}

namespace GTA.Native
{
    // The numbers are the stand-in's own; a native the script calls by number is logged by it.
    public enum Hash : ulong
    {
        SET_POLICE_IGNORE_PLAYER = 1, IS_PLAYER_BEING_ARRESTED, IS_SCREEN_FADING_OUT, DO_SCREEN_FADE_OUT,
        DO_SCREEN_FADE_IN, IS_PLAYER_FREE_AIMING_AT_ENTITY, REMOVE_ALL_PED_WEAPONS, BEGIN_TEXT_COMMAND_DISPLAY_HELP,
        ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, END_TEXT_COMMAND_DISPLAY_HELP, REQUEST_COLLISION_AT_COORD,
        TASK_FOLLOW_NAV_MESH_TO_COORD, DISABLE_ALL_CONTROL_ACTIONS, ENABLE_CONTROL_ACTION, HAS_COLLISION_LOADED_AROUND_ENTITY
    }

    public class InputArgument
    {
        internal readonly object Value;

        private InputArgument(object value) => Value = value;

        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);
        public static implicit operator InputArgument(Ped value) => new InputArgument(value);
        public static implicit operator InputArgument(Player value) => new InputArgument(value);

        public override string ToString() => Host.Format(Value);
    }

    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments) => Call<object>(hash, arguments);

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            Host.Write(Enum.IsDefined(typeof(Hash), hash) ? hash.ToString() : "0x" + ((ulong)hash).ToString("X"), arguments);
            if (hash == Hash.DO_SCREEN_FADE_OUT)
            {
                Host.FadeOutEnd = Host.Time + (int)arguments[0].Value;
            }
            if (hash == Hash.REQUEST_COLLISION_AT_COORD)
            {
                Host.CollisionRequested = Host.Time;
            }
            object answer = hash switch
            {
                Hash.IS_PLAYER_BEING_ARRESTED => Host.Arrested,
                // Fading through the tick the duration ends on: the fade moves on only after the scripts have run.
                Hash.IS_SCREEN_FADING_OUT => Host.Time <= Host.FadeOutEnd,
                Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY => (int)arguments[1].Value == Host.AimedAt,
                // Requested collision loads on a later frame.
                Hash.HAS_COLLISION_LOADED_AROUND_ENTITY => Host.Time > Host.CollisionRequested,
                _ => null
            };
            // A native with no canned answer here gives default(T), such as false or 0, whereas
            // the game returns the native's own result.
            return answer is T value ? value : default;
        }
    }
}

namespace GTA
{
    public enum PedHash { Cop01SMY, Sheriff01SMY }
    public enum WeaponHash { Nightstick, CombatPistol }
    public enum TaskCombatFlags { None }
    public enum TaskThreatResponseFlags { CanFightArmedPedsWhenNotArmed }
    public enum Control { Context }

    public class Script
    {
        public event EventHandler Tick;

        internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);

        // The script pauses while the game runs on: game time moves on by ms, 1 at least, with no Tick raised.
        public static void Wait(int ms) => Host.Time += System.Math.Max(ms, 1);
    }

    public static class Game
    {
        public static Player Player => Host.Player;
        public static int GameTime => Host.Time;

        public static bool IsControlJustPressed(Control control) => Host.JustPressed == control;
    }

    public class Player
    {
        public Ped Character { get; } = new Ped(1, "Player");
        public Wanted Wanted { get; } = new Wanted();
        public int Money { get; set; }

        public override string ToString() => "Player";
    }

    public class Wanted
    {
        public int WantedLevel { get; set; }

        public void SetWantedLevel(int level, bool permanent)
        {
            Host.Write("Wanted.SetWantedLevel", level, permanent);
            WantedLevel = level;
        }

        public void ApplyWantedLevelChangeNow(bool respectCops) => Host.Write("Wanted.ApplyWantedLevelChangeNow", respectCops);
    }

    public struct Model
    {
        public readonly PedHash Hash;

        public Model(PedHash hash) => Hash = hash;

        /// <summary>
        /// Only logs here, while ScriptHookVDotNet's Model.Request(int) waits up to the timeout for
        /// the model to load and returns whether it did.
        /// </summary>
        public void Request(int timeout) => Host.Write(this + ".Request", timeout);
        public void MarkAsNoLongerNeeded() => Host.Write(this + ".MarkAsNoLongerNeeded");

        public override string ToString() => "Model " + Hash;
    }

    public static class World
    {
        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f)
        {
            var ped = new Ped(Host.Peds.Count + 2, model.Hash.ToString()) { Position = position, Heading = heading };
            Host.Peds.Add(ped);
            Host.Write("World.CreatePed", ped.Handle, model.Hash, position, heading);
            return ped;
        }
    }

    public class Ped
    {
        public readonly int Handle;
        public readonly string Model;
        public Vector3 Position { get; set; }
        public float Heading { get; set; }
        public int Health { get; set; } = 200;
        public bool IsDead { get; set; }
        public bool IsPersistent { get; set; }
        public bool BlockPermanentEvents { get; set; }
        public bool IsPositionFrozen { get; set; }
        public TaskInvoker Task { get; }
        public WeaponCollection Weapons { get; }
        public string LastTask;
        public bool Released;
        public Ped DamagedBy;

        public Ped(int handle, string model)
        {
            Handle = handle;
            Model = model;
            Task = new TaskInvoker(this);
            Weapons = new WeaponCollection(this);
        }

        public bool Exists() => true;
        public bool HasBeenDamagedBy(Ped ped) => DamagedBy == ped;
        public bool IsInCombatAgainst(Ped target) => LastTask == "Combat " + target;

        public void MarkAsNoLongerNeeded()
        {
            Host.Write(this + ".MarkAsNoLongerNeeded");
            Released = true;
        }

        public override string ToString() => "Ped " + Handle;
    }

    public class TaskInvoker
    {
        private readonly Ped _ped;

        internal TaskInvoker(Ped ped) => _ped = ped;

        public void ClearAll() => Give("ClearAll");
        public void ClearAllImmediately() => Give("ClearAllImmediately");
        public void Combat(Ped target, TaskCombatFlags flags, TaskThreatResponseFlags threatFlags) => Give("Combat", target);

        private void Give(string task, params object[] arguments)
        {
            Host.Write(_ped + ".Task." + task, arguments);
            _ped.LastTask = (task + " " + string.Join(", ", arguments)).Trim();
        }
    }

    public class WeaponCollection
    {
        public readonly List<WeaponHash> Given = new List<WeaponHash>();
        private readonly Ped _ped;

        internal WeaponCollection(Ped ped) => _ped = ped;

        public void Give(WeaponHash weapon, int ammo, bool equipNow, bool isAmmoLoaded)
        {
            Host.Write(_ped + ".Weapons.Give", weapon, ammo, equipNow, isAmmoLoaded);
            Given.Add(weapon);
        }
    }
}
