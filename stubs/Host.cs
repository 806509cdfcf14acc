// Stand-in for the game and its script hook, not the real one: the host's side, shared by example/ and tests/.
// It creates the scripts as the hook does, advances game time raising Tick, and holds the answers the game gives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace GTA
{
    public static class Host
    {
        public static readonly List<string> Log = new List<string>();
        public static readonly List<Ped> Peds = new List<Ped>();
        private static readonly List<Script> _scripts = new List<Script>();
        public static Player Player = new Player();
        public static int Time;
        // Handle of the ped the player aims at, 0 for none.
        public static int AimedAt;
        // These two answer for one tick only, as a report or a key press does.
        public static bool Arrested;
        public static Control? JustPressed;
        internal static int FadeOutEnd;
        internal static int CollisionRequested;

        public static void Start(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
            {
                _scripts.Add((Script)Activator.CreateInstance(type));
            }
        }

        public static void Tick(int ms)
        {
            Time += ms;
            foreach (var script in _scripts)
            {
                script.RaiseTick();
            }
            Arrested = false;
            JustPressed = null;
        }

        public static void Wait(int ms)
        {
            for (; ms > 0; ms -= 100)
            {
                Tick(System.Math.Min(ms, 100));
            }
        }

        public static Ped FindPed(int handle) => Peds.Find(p => p.Handle == handle);

        public static void Reset()
        {
            Log.Clear();
            Peds.Clear();
            _scripts.Clear();
            Player = new Player();
            Time = AimedAt = FadeOutEnd = CollisionRequested = 0;
            Arrested = false;
            JustPressed = null;
        }

        internal static void Write(string call, params object[] arguments) =>
            Log.Add(call + "(" + string.Join(", ", arguments.Select(Format)) + ")");

        internal static string Format(object value) => value switch
        {
            string s => "\"" + s.Replace("\n", "\\n") + "\"",
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }
}
