using System.Linq;
using GTA;
using GTA.Math;
using Xunit;

// The stand-in's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JailSystemTests
{
    private static readonly Vector3 Lot = new Vector3(267.55f, -749.3f, 30.81f);
    private static Ped Player => Host.Player.Character;
    /// <summary>
    /// Last throws when no help text was written, so a test reading it fails outright if the script
    /// never showed one.
    /// </summary>
    private static string HelpText => Host.Log.Last(l => l.StartsWith("ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME"));

    /// <summary>
    /// xUnit makes a new instance for each test, so every test begins with a reset host and newly
    /// created scripts.
    /// </summary>
    public JailSystemTests() => Start();

    private static void Start()
    {
        Host.Reset();
        Host.Start(typeof(JailSystem).Assembly);
    }

    /// <summary>
    /// Y chooses the station, as StationIsPickedByY shows; the flag is read on the next tick only.
    /// </summary>
    private static void Arrest(float y = 3000f)
    {
        Player.Position = new Vector3(0f, y, 30f);
        Host.Arrested = true;
    }

    // Arrested at this Y; returns on the tick the 300 s sentence starts.
    private static void Jail(float y = 3000f)
    {
        Arrest(y);
        // 35400 ms is the sequence traced below: cell and cops at 8200, beating until 28200,
        // walk-out at 28300, controls back at 35400.
        Host.Wait(35400);
        // Clearing the log leaves only the sentence's own calls for later assertions.
        Host.Log.Clear();
    }

    // The counter is static: a death flips it when the encounter's parity is not the one asked for.
    private static void Counter(bool even)
    {
        Player.Position = Lot;
        Host.Wait(100);
        // Host.Reset leaves the script's statics alone, so the counter survives Start. If this
        // visit gives peds exactly when even is asked for, the counter is already right; otherwise
        // one death flips it. E.g. even with no peds: the player dies for a tick, and the next
        // visit spawns the encounter.
        if (Host.Peds.Any() != even)
        {
            Player.IsDead = true;
            Host.Wait(100);
        }
        Start();
    }

    [Fact]
    public void ArrestTakesThePlayerToTheStationCellWithTwoOfItsCops()
    {
        Arrest();
        // At 8100 ms nothing is spawned yet; the next tick puts the player in the cell.
        Host.Wait(8100);
        Assert.Empty(Host.Peds);
        Host.Wait(100);
        Assert.Contains("REMOVE_ALL_PED_WEAPONS(Ped 1, true)", Host.Log);
        Assert.Contains("HAS_COLLISION_LOADED_AROUND_ENTITY(Ped 1)", Host.Log);
        Assert.Equal("(1853.5, 3687.5, 34.8)", Player.Position.ToString());
        Assert.Equal(180f, Player.Heading);
        Assert.Equal(2, Host.Peds.Count);
        Assert.All(Host.Peds, p =>
        {
            Assert.Equal("Sheriff01SMY", p.Model);
            Assert.True(p.IsPersistent);
            Assert.Equal(new[] { WeaponHash.Nightstick }, p.Weapons.Given);
            Assert.True(p.Position.DistanceTo(Player.Position) < 2f);
        });
        Assert.Equal("DO_SCREEN_FADE_IN(2000)", Host.Log.Last());
    }

    [Theory]
    [InlineData(4501f, -446.5f)]
    [InlineData(4500f, 1853.5f)]
    [InlineData(1600f, 460f)]
    public void StationIsPickedByY(float y, float cellX)
    {
        // The data put a boundary between Y 4500 and 4501: 4500 still goes to the station with
        // cell X 1853.5, and 1600 goes to a third.
        Jail(y);
        Assert.Equal(cellX, Player.Position.X);
    }

    [Fact]
    public void FadeOutIsIssuedOnceFromAboutFiveSeconds()
    {
        Arrest();
        Host.Wait(5100);
        Assert.DoesNotContain("DO_SCREEN_FADE_OUT(3000)", Host.Log);
        Host.Wait(3100);
        Assert.Single(Host.Log, "DO_SCREEN_FADE_OUT(3000)");
    }

    [Fact]
    public void ArrestDuringASentenceIsNotPickedUp()
    {
        Jail();
        Host.Arrested = true;
        // Ten seconds into the sentence the countdown reads 04:50 and no second pair of cops
        // appears, so the report was ignored.
        Host.Wait(10000);
        Assert.Equal(2, Host.Peds.Count);
        Assert.Contains("~y~04:50~s~", HelpText);
    }

    [Fact]
    public void CopsBeatThePlayerFor20SecondsThenWalkOutAndLeaveHimOnTheGround()
    {
        Arrest();
        Host.Wait(28200);
        Assert.All(Host.Peds, p => Assert.Equal("Combat Ped 1", p.LastTask));
        // Both cops still fight at 28200 ms, yet the combat task was given only once, not on every
        // tick.
        Assert.Single(Host.Log, "Ped 2.Task.Combat(Ped 1)");
        Assert.Contains("DISABLE_ALL_CONTROL_ACTIONS(0)", Host.Log);
        Assert.DoesNotContain(Host.Peds, p => p.Released);
        Host.Wait(100);
        Assert.Contains("TASK_FOLLOW_NAV_MESH_TO_COORD(3, 1859.5, 3686, 34.3, 1, -1, 1, true, 0)", Host.Log);
        Assert.All(Host.Peds, p => Assert.True(p.Released));
        Host.Log.Clear();
        Host.Wait(7000);
        Assert.Contains("DISABLE_ALL_CONTROL_ACTIONS(0)", Host.Log);
        Assert.DoesNotContain("Ped 1.Task.ClearAll()", Host.Log);
        Host.Wait(100);
        Assert.Equal("Ped 1.Task.ClearAll()", Host.Log.Last());
    }

    [Fact]
    public void HealthIsHeldAt150DuringTheBeating()
    {
        Arrest();
        Host.Wait(9000);
        // 9000 ms falls inside the beating; one tick later health is back at 150.
        Player.Health = 100;
        Host.Wait(100);
        Assert.Equal(150, Player.Health);
    }

    [Fact]
    public void SentenceShowsTimeLeftAndKeepsThePoliceOff()
    {
        Jail();
        Host.Player.Wanted.WantedLevel = 3;
        Host.Wait(100);
        // 299.9 s left shows as 04:59, so the seconds are rounded down.
        Assert.Equal("ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME(\"Facility: ~b~Sandy Shores Sheriff Dept~s~\\n" +
            "Sentence: ~y~04:59~s~ | ~INPUT_CONTEXT~ to Bail ($500)\")", HelpText);
        Assert.Equal(0, Host.Player.Wanted.WantedLevel);
        Assert.Contains("SET_POLICE_IGNORE_PLAYER(Player, true)", Host.Log);
        Assert.Contains("DISABLE_ALL_CONTROL_ACTIONS(0)", Host.Log);
    }

    [Fact]
    public void CountdownShowsMinutesAndSecondsAndNeverBelowZero()
    {
        Jail();
        // 175 s in leaves 125 s, shown as 02:05.
        Host.Wait(175000);
        Assert.Contains("~y~02:05~s~", HelpText);
        Host.Wait(124900);
        // 299.9 s plus one 2000 ms tick runs past the end, and the label stays at 00:00 instead of
        // going negative.
        Host.Tick(2000);
        Assert.Contains("~y~00:00~s~", HelpText);
    }

    [Theory]
    [InlineData(1000, 500, 1856.94f)]
    [InlineData(499, 499, 1853.5f)]
    public void ContextBailsOutForFiveHundredDollars(int money, int left, float x)
    {
        Jail();
        Host.Player.Money = money;
        Host.JustPressed = Control.Context;
        Host.Wait(4200);
        Assert.Equal(left, Host.Player.Money);
        Assert.Equal(x, Player.Position.X);
    }

    [Fact]
    public void ServedSentenceReleasesThePlayerOutsideAndFreesTheCops()
    {
        Jail();
        Host.Wait(300100);
        Assert.Contains("DO_SCREEN_FADE_OUT(3000)", Host.Log);
        Host.Wait(4000);
        // 4000 ms into the release fade the player is still in the cell; the next tick moves him
        // outside.
        Assert.Equal(1853.5f, Player.Position.X);
        Host.Wait(100);
        Assert.Equal("(1856.94, 3678.8, 34.26)", Player.Position.ToString());
        Assert.Equal(215f, Player.Heading);
        Assert.All(Host.Peds, p =>
        {
            Assert.Contains(WeaponHash.CombatPistol, p.Weapons.Given);
            Assert.False(p.IsPersistent || p.BlockPermanentEvents);
        });
        Assert.Contains("SET_POLICE_IGNORE_PLAYER(Player, false)", Host.Log);
        Assert.Equal("DO_SCREEN_FADE_IN(7000)", Host.Log.Last());
        Host.Arrested = true;
        Host.Wait(8200);
        Assert.Equal(4, Host.Peds.Count);
    }

    [Fact]
    public void ParkingLotEncounterRunsSixtySecondsAndCanComeBack()
    {
        Counter(even: true);
        // 40 units along X spawns the encounter without triggering detection, which the near case
        // below sets off at 11 units.
        Player.Position = Lot + new Vector3(40f, 0f, 0f);
        Host.Wait(100);
        // The first ped, handle 2, has a model value with no PedHash name, so it prints as a
        // number; the three cops fight it.
        Assert.Equal(new[] { "1328415626", "Cop01SMY", "Cop01SMY", "Cop01SMY" }, Host.Peds.Select(p => p.Model));
        Assert.All(Host.Peds.Skip(1), p =>
        {
            Assert.Equal(new[] { WeaponHash.Nightstick }, p.Weapons.Given);
            Assert.Equal("Combat Ped 2", p.LastTask);
        });
        // Moving to the origin keeps detection from firing while the 60 s run out.
        Player.Position = default;
        Host.Wait(59900);
        Assert.Single(Host.Log, "Ped 3.Task.Combat(Ped 2)");
        Assert.DoesNotContain(Host.Peds, p => p.Released);
        Host.Wait(100);
        Assert.All(Host.Peds, p => Assert.True(p.Released && !p.IsPersistent && p.LastTask == "ClearAll"));
        Player.Position = Lot + new Vector3(40f, 0f, 0f);
        Host.Wait(100);
        // Back at the spot the encounter comes again: four new peds join the four released ones.
        Assert.Equal(8, Host.Peds.Count);
    }

    [Theory]
    [InlineData("near")]
    [InlineData("hit")]
    [InlineData("aim")]
    public void DetectionSetsWantedAndTurnsTheCopsOnThePlayerOnce(string how)
    {
        Counter(even: true);
        Player.Position = Lot + new Vector3(40f, 0f, 0f);
        Host.Wait(100);
        Assert.Equal(0, Host.Player.Wanted.WantedLevel);
        if (how == "near") Player.Position = Lot + new Vector3(11f, 0f, 0f);
        // Ped 3 is the first cop. The aim case below targets ped 2, the first ped created.
        if (how == "hit") Host.FindPed(3).DamagedBy = Player;
        if (how == "aim") Host.AimedAt = 2;
        Host.Wait(100);
        Assert.Equal(2, Host.Player.Wanted.WantedLevel);
        Assert.All(Host.Peds.Skip(1), p =>
        {
            Assert.Contains(WeaponHash.CombatPistol, p.Weapons.Given);
            Assert.Equal("Combat Ped 1", p.LastTask);
        });
        Host.Player.Wanted.WantedLevel = 0;
        // A further second leaves the level at 0, so detection sets it only once.
        Host.Wait(1000);
        Assert.Equal(0, Host.Player.Wanted.WantedLevel);
    }

    [Fact]
    public void EachDeathOnceAndEachReleaseSwitchTheSharedCounter()
    {
        Counter(even: true);
        Player.IsDead = true;
        // Two ticks dead flip the counter only once, so the next visit spawns nothing.
        Host.Wait(200);
        Start();
        Player.Position = Lot;
        Host.Wait(100);
        Assert.Empty(Host.Peds);
        Jail(0f);
        Host.Player.Money = 500;
        Host.JustPressed = Control.Context;
        Host.Wait(4200);
        Player.Position = Lot;
        Host.Wait(100);
        // Bailing out of the sentence flips the counter back: the visit adds four encounter peds
        // to the two cell cops.
        Assert.Equal(6, Host.Peds.Count);
    }
}
