// Plays the script hook's part: creates the scripts as the hook does, then takes the player's actions from
// standard input and prints what the script did during each, from the stand-in's log.
using System;
using System.Globalization;
using System.Linq;
using GTA;
using GTA.Math;

// Printed whenever a line has an unknown command or too few readable numbers.
const string Usage = "usage: at X Y Z | arrest | press | wait MS | money N | die | respawn | hit H | aim H | status";
Host.Start(typeof(JailSystem).Assembly);
var player = Host.Player.Character;
string line;
// Runs until standard input ends. Each line is one player action, followed by a report of the game
// calls it caused.
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    // Parsing uses the invariant culture, so "1.5" works in any locale. A word that is not a
    // number becomes NaN instead of throwing, e.g. "wait abc" gives [NaN].
    var numbers = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : float.NaN).ToArray();
    int needed = words[0] switch
    {
        "at" => 3,
        "wait" or "money" or "hit" or "aim" => 1,
        "arrest" or "press" or "die" or "respawn" or "status" => 0,
        _ => -1
    };
    // Only the first needed numbers are checked and extra words are ignored: "money 5 x" sets 5,
    // while "at 1 2" prints the usage.
    if (needed < 0 || numbers.Length < needed || numbers.Take(needed).Any(float.IsNaN))
    {
        Console.WriteLine(Usage);
        continue;
    }
    switch (words[0])
    {
        case "at": player.Position = new Vector3(numbers[0], numbers[1], numbers[2]); break;
        // The flag stays set across other commands until the next wait, whose first tick hands it
        // to the scripts and then clears it.
        case "arrest": Host.Arrested = true; break;
        case "press": Host.JustPressed = Control.Context; break;
        // Truncated to whole milliseconds and run as ticks of at most 100 ms, so "wait 250" raises
        // Tick three times (100, 100, 50); zero or a negative value raises none.
        case "wait": Host.Wait((int)numbers[0]); break;
        case "money": Host.Player.Money = (int)numbers[0]; break;
        case "die": player.IsDead = true; break;
        case "respawn": player.IsDead = false; player.Health = 200; break;
        // Nothing happens when no ped has that handle.
        case "hit": if (Host.FindPed((int)numbers[0]) is Ped hit) hit.DamagedBy = player; break;
        case "aim": Host.AimedAt = (int)numbers[0]; break;
        case "status":
            Console.WriteLine($"time {Host.Time} ms; player at {player.Position} heading {player.Heading} health {player.Health}, " +
                $"${Host.Player.Money}, wanted {Host.Player.Wanted.WantedLevel}, {(player.IsDead ? "dead" : "alive")}");
            foreach (var ped in Host.Peds)
            {
                Console.WriteLine($"ped {ped.Handle} {ped.Model} at {ped.Position} weapons [{string.Join(", ", ped.Weapons.Given)}] " +
                    $"task {ped.LastTask}{(ped.Released ? ", released" : "")}");
            }
            break;
    }
    // Identical calls are merged with a count, in order of first appearance: a call made on every
    // tick of "wait 1000" prints once with x10.
    foreach (var call in Host.Log.GroupBy(l => l))
    {
        Console.WriteLine(call.Count() > 1 ? $"{call.Key} x{call.Count()}" : call.Key);
    }
    // Clearing the log means the next command reports only its own calls.
    Host.Log.Clear();
}
