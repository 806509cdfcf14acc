/*
 * Runs two features off one per-frame tick: a staged arrest that ends in a jail cell, and a police
 * encounter near a parking lot. OnTick first counts deaths, then runs the parking-lot encounter.
 * It then checks for an arrest and advances a state machine: Surrendering, BeingBeaten, Grounded,
 * InCell, TransitioningOut and back to None. Each stage ends at a Game.GameTime deadline held in
 * _timer or _releaseTimer. The static _respawnCounter is raised by each death and each jail
 * release, and its parity decides whether the parking-lot encounter can start.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

public class JailSystem : Script
{
    /// <summary>
    /// Stage of the arrest sequence; None means idle and is the only state in which a new arrest is
    /// picked up.
    /// </summary>
    private JailState _currentState = JailState.None;
    /// <summary>
    /// Game.GameTime deadline in milliseconds for the current stage; each stage overwrites it when
    /// it starts.
    /// </summary>
    private int _timer;
    /// <summary>
    /// Sentence deadline, kept apart from _timer so the cell countdown survives while other timing
    /// uses _timer.
    /// </summary>
    private int _releaseTimer;
    private Ped _cop1, _cop2;
    private JailLocation _activeJail;
    /// <summary>
    /// Static, so it is shared by every instance of the script rather than held per instance.
    /// </summary>
    private static int _respawnCounter = 0;
    /// <summary>
    /// Latch so a death is counted once, although IsDead stays true over many ticks.
    /// </summary>
    private bool _hasDiedThisLife = false;

    // Control parking lot event triggering
    private bool _scenarioTriggered = false;
    /// <summary>
    /// Set once per encounter when the player is noticed, so the cops are switched to fighting the
    /// player only one time.
    /// </summary>
    private bool _playerDetected = false;
    /// <summary>
    /// Game.GameTime at which the current encounter ends and is cleaned up.
    /// </summary>
    private int _scenarioEndTime = 0;

    private Ped _scenCop1, _scenCop2, _scenCop3, _scenCiv;
    private bool _beatingActive = false;
    /// <summary>
    /// Spawn point of the encounter and the point every distance check in it is measured from.
    /// </summary>
    private readonly Vector3 _parkingLotLoc = new Vector3(267.55f, -749.3f, 30.81f);

    /// <summary>
    /// CellPos is where the player is placed, OutsidePos and OutsideHeading are used on release,
    /// and CopExitPos is where the cops walk after the beating.
    /// </summary>
    private readonly JailLocation _lspd = new JailLocation
    {
        Name = "Mission Row LSPD",
        CellPos = new Vector3(460.0f, -994.0f, 25.0f),
        OutsidePos = new Vector3(428.0f, -980.0f, 30.7f),
        OutsideHeading = 90.0f,
        CopExitPos = new Vector3(441.0f, -982.0f, 30.0f),
        CopModel = PedHash.Cop01SMY
    };

    private readonly JailLocation _sheriff = new JailLocation
    {
        Name = "Sandy Shores Sheriff Dept",
        CellPos = new Vector3(1853.5f, 3687.5f, 34.3f),
        OutsidePos = new Vector3(1856.94f, 3678.8f, 33.76f),
        OutsideHeading = 215.0f,
        CopExitPos = new Vector3(1859.5f, 3686.0f, 34.3f),
        CopModel = PedHash.Sheriff01SMY
    };

    private readonly JailLocation _paleto = new JailLocation
    {
        Name = "Paleto Bay Sheriff Station",
        CellPos = new Vector3(-446.5f, 6013.0f, 31.7f),
        OutsidePos = new Vector3(-443.0f, 6025.0f, 31.3f),
        OutsideHeading = 45.0f,
        CopExitPos = new Vector3(-455.0f, 6014.0f, 31.7f),
        CopModel = PedHash.Sheriff01SMY
    };

    public JailSystem()
    {
        // OnTick runs once per game frame, so every handler below must do only a frame's worth of
        // work.
        this.Tick += OnTick;
    }

    private void OnTick(object sender, EventArgs e)
    {
        var player = Game.Player.Character;
        if (player == null) return;

        // Update death counter
        if (player.IsDead && !_hasDiedThisLife)
        {
            // Counts the moment the player goes from alive to dead; the else branch re-arms the
            // latch after respawn.
            _hasDiedThisLife = true;
            _respawnCounter++;
        }
        else if (!player.IsDead && _hasDiedThisLife)
        {
            _hasDiedThisLife = false;
        }

        // Handle the random encounter at the parking lot
        HandleParkingLotScenario(player);

        // Keep the police off the player while jailed
        if (_currentState != JailState.None && _currentState != JailState.Surrendering)
        {
            // Reapplied on every tick because the game can raise the wanted level again.
            // Surrendering is excluded so the arrest itself can play out.
            Game.Player.Wanted.SetWantedLevel(0, false);
            Game.Player.Wanted.ApplyWantedLevelChangeNow(false);
            Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player, true);
        }

        // Only an idle script reacts to an arrest, so an arrest during a sequence does not restart
        // it.
        if (_currentState == JailState.None && Function.Call<bool>(Hash.IS_PLAYER_BEING_ARRESTED, Game.Player, true))
        {
            // The jail is chosen by north-south position: Y 6000 gives Paleto Bay, Y 3000 gives
            // Sandy Shores, and Y -1000 gives Mission Row.
            float posY = player.Position.Y;
            if (posY > 4500f) _activeJail = _paleto;
            else if (posY > 1600f) _activeJail = _sheriff;
            else _activeJail = _lspd;

            _currentState = JailState.Surrendering;
            // Eight-second surrender window before the scene moves to the cell.
            _timer = Game.GameTime + 8000;
        }

        switch (_currentState)
        {
            case JailState.Surrendering:
                // The 3 s fade starts 5 s into the window, so it finishes about when the window
                // closes. The IS_SCREEN_FADING_OUT guard stops it restarting each frame.
                if (Game.GameTime > _timer - 3000 && !Function.Call<bool>(Hash.IS_SCREEN_FADING_OUT))
                {
                    Function.Call(Hash.DO_SCREEN_FADE_OUT, 3000);
                }

                if (Game.GameTime > _timer)
                {
                    // The cell scene is built while the screen is black, and the fade-in comes
                    // after it.
                    SetupJailScene();
                    _currentState = JailState.BeingBeaten;
                    // The beating lasts 20 s and is followed by 7 s on the ground.
                    _timer = Game.GameTime + 20000;
                    Function.Call(Hash.DO_SCREEN_FADE_IN, 2000);
                }
                break;

            case JailState.BeingBeaten:
                HandleBeatdownLogic();
                if (Game.GameTime > _timer)
                {
                    StopBeatdownAndWalkAway();
                    _currentState = JailState.Grounded;
                    _timer = Game.GameTime + 7000;
                }
                break;

            case JailState.Grounded:
                DisableCharacterMovementOnly();
                if (Game.GameTime > _timer)
                {
                    player.Task.ClearAll();
                    _currentState = JailState.InCell;
                    // 300000 ms gives a five-minute sentence.
                    _releaseTimer = Game.GameTime + 300000;
                }
                break;

            case JailState.InCell:
                HandleJailCell();
                break;

            case JailState.TransitioningOut:
                // Waits 4 s after StartRelease began a 3 s fade-out, so the teleport in FullReset
                // happens on a black screen.
                if (Game.GameTime > _timer)
                {
                    FullReset();
                }
                break;
        }
    }

    private void HandleParkingLotScenario(Ped player)
    {
        // The scenario runs only while the counter is even. Each death and each jail release adds
        // one, so every such event switches the encounter on or off; one already running plays out.
        if (_respawnCounter % 2 != 0 && !_beatingActive) return;

        // Measured every tick; both the trigger radius and the reset radius use this value.
        float distToEvent = player.Position.DistanceTo(_parkingLotLoc);

        // Spawns once on coming within 50 m; _scenarioTriggered blocks a respawn until it is
        // cleared below.
        if (!_scenarioTriggered && distToEvent < 50.0f)
        {
            SpawnScenarioPeds();
            _scenarioTriggered = true;
            _beatingActive = true;
            _playerDetected = false;
            // The encounter lasts 60 s. Once it is over, going 50 m away clears _scenarioTriggered,
            // so it can spawn again on a later approach.
            _scenarioEndTime = Game.GameTime + 60000;
        }
        else if (Game.GameTime >= _scenarioEndTime && distToEvent >= 50.0f)
        {
            _scenarioTriggered = false;
        }

        if (_beatingActive)
        {
            bool playerInterfered = false;
            // The civilian is included, so hurting or aiming at any of the four counts as
            // interfering.
            Ped[] involved = new Ped[] { _scenCop1, _scenCop2, _scenCop3, _scenCiv };

            foreach (var ped in involved)
            {
                // Absent peds are skipped; the first match is enough, so the loop stops there.
                if (ped != null && ped.Exists() && (ped.HasBeenDamagedBy(player) || Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player, ped.Handle)))
                {
                    playerInterfered = true;
                    break;
                }
            }

            Ped[] cops = new Ped[] { _scenCop1, _scenCop2, _scenCop3 };

            // The player is noticed by coming within 12 m or by interfering, and this happens only
            // once per encounter.
            if (!_playerDetected && (distToEvent < 12.0f || playerInterfered))
            {
                _playerDetected = true;
                // Wanted level 2 is applied at once, so the police respond immediately.
                Game.Player.Wanted.SetWantedLevel(2, true);
                Game.Player.Wanted.ApplyWantedLevelChangeNow(true);

                foreach (var cop in cops)
                {
                    if (cop != null && cop.Exists())
                    {
                        // Clears the current task, lets the cop react to events again, and arms it
                        // with a pistol before targeting the player.
                        cop.Task.ClearAllImmediately();
                        cop.BlockPermanentEvents = false;
                        cop.Weapons.Give(WeaponHash.CombatPistol, 500, true, true);
                        cop.Task.Combat(player, TaskCombatFlags.None, TaskThreatResponseFlags.CanFightArmedPedsWhenNotArmed);
                    }
                }
            }

            if (Game.GameTime < _scenarioEndTime)
            {
                // Until the player is noticed, the cops keep attacking the civilian. The
                // IsInCombatAgainst check avoids restarting their combat task every frame.
                if (!_playerDetected)
                {
                    foreach (var cop in cops)
                    {
                        if (cop != null && cop.Exists() && !cop.IsInCombatAgainst(_scenCiv))
                        {
                            cop.Task.Combat(_scenCiv, TaskCombatFlags.None, TaskThreatResponseFlags.CanFightArmedPedsWhenNotArmed);
                        }
                    }
                }
            }
            else
            {
                // After 60 s the encounter is cleaned up whether or not the player was noticed.
                CleanupScenario();
            }
        }
    }

    private void SpawnScenarioPeds()
    {
        Model pedModel = new Model(PedHash.Cop01SMY);
        Model civModel = new Model((PedHash)1328415626);

        // Each request waits up to 1000 ms for the model to load.
        pedModel.Request(1000);
        civModel.Request(1000);

        _scenCiv = World.CreatePed(civModel, _parkingLotLoc, 0f);
        _scenCiv.Heading = 180f;

        // Three cops are placed 1 to 1.5 m around the civilian.
        _scenCop1 = World.CreatePed(pedModel, _parkingLotLoc + new Vector3(1f, 1f, 0f), 0f);
        _scenCop2 = World.CreatePed(pedModel, _parkingLotLoc + new Vector3(-1f, 1f, 0f), 0f);
        _scenCop3 = World.CreatePed(pedModel, _parkingLotLoc + new Vector3(0f, 1.5f, 0f), 0f);

        Ped[] cops = new Ped[] { _scenCop1, _scenCop2, _scenCop3 };
        foreach (var cop in cops)
        {
            if (cop != null)
            {
                // Blocking events keeps each cop on its scripted task instead of reacting to the
                // world.
                cop.BlockPermanentEvents = true;
                cop.Weapons.Give(WeaponHash.Nightstick, 1, true, true);
            }
        }

        // The models are released once the peds exist; the peds themselves are not affected.
        pedModel.MarkAsNoLongerNeeded();
        civModel.MarkAsNoLongerNeeded();
    }

    private void CleanupScenario()
    {
        // Clearing both flags ends the per-frame logic. _scenarioTriggered stays set until the
        // player is 50 m away after the end time.
        _beatingActive = false;
        _playerDetected = false;

        Ped[] allPeds = new Ped[] { _scenCop1, _scenCop2, _scenCop3, _scenCiv };
        foreach (var p in allPeds)
        {
            if (p != null && p.Exists())
            {
                p.Task.ClearAll();
                p.IsPersistent = false;
                p.MarkAsNoLongerNeeded();
            }
        }
    }

    private void SetupJailScene()
    {
        var player = Game.Player.Character;
        // Weapons are removed before the teleport and before the cops spawn.
        Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, player, true);

        Model pedModel = new Model(_activeJail.CopModel);
        pedModel.Request(1000);

        // SafeTeleport blocks until collision loads, so the cops spawn on a loaded floor.
        SafeTeleport(player, _activeJail.CellPos, 180f);

        // Two cops are placed 1.1 m to each side and 0.9 m in front of the cell position.
        _cop1 = World.CreatePed(pedModel, _activeJail.CellPos + new Vector3(1.1f, 0.9f, 0f));
        _cop2 = World.CreatePed(pedModel, _activeJail.CellPos + new Vector3(-1.1f, 0.9f, 0f));

        foreach (Ped p in new[] { _cop1, _cop2 })
        {
            // Persistent, so the game does not remove them during the beating.
            p.IsPersistent = true;
            p.BlockPermanentEvents = true;
            p.Weapons.Give(WeaponHash.Nightstick, 1, true, true);
        }
        pedModel.MarkAsNoLongerNeeded();
    }

    private void HandleJailCell()
    {
        // The remaining time is clamped at zero. For example, 125400 ms gives 125 s, shown as
        // 02:05.
        int remainingMs = Math.Max(0, _releaseTimer - Game.GameTime);
        int minutes = remainingMs / 1000 / 60;
        int seconds = (remainingMs / 1000) % 60;
        string timeStr = $"{minutes:D2}:{seconds:D2}";

        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, "STRING");
        // The ~b~, ~y~, ~s~ and ~INPUT_CONTEXT~ tokens are expanded by the game's text renderer.
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, $"Facility: ~b~{_activeJail.Name}~s~\nSentence: ~y~{timeStr}~s~ | ~INPUT_CONTEXT~ to Bail ($500)");
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, false, -1);

        DisableCharacterMovementOnly();

        // Bail is checked first. With under $500 the key press does nothing and the sentence keeps
        // running.
        if (Game.IsControlJustPressed(Control.Context) && Game.Player.Money >= 500)
        {
            Game.Player.Money -= 500;
            StartRelease();
        }
        else if (Game.GameTime > _releaseTimer)
        {
            StartRelease();
        }
    }

    private void StartRelease()
    {
        // Only starts the fade and timer; the actual move happens in FullReset once _timer passes.
        _currentState = JailState.TransitioningOut;
        _timer = Game.GameTime + 4000;
        Function.Call(Hash.DO_SCREEN_FADE_OUT, 3000);
    }

    private void FullReset()
    {
        // A release counts like a death, so it flips whether the parking-lot encounter is enabled.
        _respawnCounter++;
        foreach (Ped p in new[] { _cop1, _cop2 })
        {
            if (p != null && p.Exists())
            {
                p.Task.ClearAllImmediately();
                p.BlockPermanentEvents = false;
                p.IsPersistent = false;
                // Runs this native on each cop's handle before the cop is rearmed.
                Function.Call((Hash)0xBB03C38DD3FB7FFD, p.Handle, true);
                p.Weapons.Give(WeaponHash.CombatPistol, 500, false, true);
            }
        }

        // Police are allowed to see the player again only after the player is outside.
        SafeTeleport(Game.Player.Character, _activeJail.OutsidePos, _activeJail.OutsideHeading);
        Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player, false);
        Function.Call(Hash.DO_SCREEN_FADE_IN, 7000);
        // Returning to None lets the next arrest be detected.
        _currentState = JailState.None;
    }

    /// <summary>
    /// Blocks the script with Script.Wait(0) until collision is loaded; no other code in this
    /// script runs meanwhile.
    /// </summary>
    private void SafeTeleport(Ped ped, Vector3 pos, float heading)
    {
        ped.IsPositionFrozen = true;
        // The ped is lifted 0.5 m and stays frozen until the floor's collision has loaded, so it
        // does not drop through it.
        ped.Position = pos + new Vector3(0, 0, 0.5f);
        ped.Heading = heading;
        Function.Call(Hash.REQUEST_COLLISION_AT_COORD, pos.X, pos.Y, pos.Z);
        while (!Function.Call<bool>(Hash.HAS_COLLISION_LOADED_AROUND_ENTITY, ped))
        {
            Script.Wait(0);
        }
        ped.IsPositionFrozen = false;
        ped.Task.ClearAllImmediately();
    }

    private void StopBeatdownAndWalkAway()
    {
        foreach (Ped p in new[] { _cop1, _cop2 })
        {
            if (p != null && p.Exists())
            {
                // The beating task is cleared before the cop is sent walking to the exit.
                p.Task.ClearAllImmediately();
                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                    p.Handle,
                    _activeJail.CopExitPos.X,
                    _activeJail.CopExitPos.Y,
                    _activeJail.CopExitPos.Z,
                    1.0f, -1, 1.0f, true, 0.0f);
                // Hands the cop back to the game, which may remove it once it is out of use.
                p.MarkAsNoLongerNeeded();
            }
        }
    }

    private void HandleBeatdownLogic()
    {
        // Called every frame during the beating, like the combat checks that follow.
        DisableCharacterMovementOnly();
        // Combat goes only to a cop not already fighting the player, so the attack is not restarted.
        if (_cop1 != null && _cop1.Exists() && !_cop1.IsInCombatAgainst(Game.Player.Character))
        {
            _cop1.Task.Combat(Game.Player.Character, TaskCombatFlags.None, TaskThreatResponseFlags.CanFightArmedPedsWhenNotArmed);
        }
        if (_cop2 != null && _cop2.Exists() && !_cop2.IsInCombatAgainst(Game.Player.Character))
        {
            _cop2.Task.Combat(Game.Player.Character, TaskCombatFlags.None, TaskThreatResponseFlags.CanFightArmedPedsWhenNotArmed);
        }
        if (Game.Player.Character.Health < 150)
        {
            // Health is kept at 150 or higher each frame, so the beating cannot kill the player; a
            // drop to 120 is set back to 150.
            Game.Player.Character.Health = 150;
        }
    }

    private void DisableCharacterMovementOnly()
    {
        // The game applies these disable and enable calls for one frame only, so callers repeat
        // them every tick.
        Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, 0);
        Function.Call(Hash.ENABLE_CONTROL_ACTION, 0, 1, true);
        Function.Call(Hash.ENABLE_CONTROL_ACTION, 0, 2, true);
    }

    /// <summary>
    /// The order matches the sequence OnTick steps through.
    /// </summary>
    private enum JailState { None, Surrendering, BeingBeaten, Grounded, InCell, TransitioningOut }
    private class JailLocation { public Vector3 CellPos, OutsidePos, CopExitPos; public float OutsideHeading; public PedHash CopModel; public string Name; }
}
