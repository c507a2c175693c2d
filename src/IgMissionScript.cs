/*
 * Base MonoBehaviour for mission scripts. Subclasses override the virtual hooks (init, start, turn
 * start, game events, end) and use the protected helpers as coroutines to drive combat, cutscenes,
 * dialogs, camera moves, unit movement, doors and enemy spawns. Coroutines started through Exec or
 * StartCutScene are RadicalRoutine objects tracked to this component, so OnPause can pause them
 * all together, and each new one takes the current pause flag. Cutscenes run one at a time; later
 * ones queue behind the running one, and StopCombat waits for that chain to end before the
 * mission-end path calls StopMission. Fields marked Serialize carry the task, UI disabler state,
 * prepared spawns and turn-wait state through a saved game, and OnDeserialized rebuilds the UI
 * from them.
 */
using System;
using System.Collections;
using System.Linq;
using RadicalUnityTools;
using UnityEngine;
using System.Collections.Generic;
using Random = UnityEngine.Random;
using Serialization;

[SaveGameCoroutineSerialize]
public abstract class IgMissionScript:MonoBehaviour
{
	/// <summary>
	/// When set, RandomSkipableDialog and RandomSkipableDialogWithArt end at once without showing
	/// anything; it is not saved, so a loaded game starts with false.
	/// </summary>
	[DoNotSerialize] 
	protected bool skipAllDialogs;

	/// <summary>
	/// Shorthand accessors for the scene singletons; ig and game return the same instance, as do
	/// combatUI and combatUi.
	/// </summary>
	protected static IgGrid grid { get { return IgSingletonMonoBehaviour<IgGrid>.i; } }
	protected static IgGame ig { get { return IgSingletonMonoBehaviour<IgGame>.i; } }
	protected static IgCombatUI combatUI { get { return IgSingletonMonoBehaviour<IgCombatUI>.i; } }
	protected static IgCombatUI combatUi { get { return IgSingletonMonoBehaviour<IgCombatUI>.i; } }
	protected static IgGame game { get { return IgSingletonMonoBehaviour<IgGame>.i; } }
	protected static IgCombat combat { get { return IgSingletonMonoBehaviour<IgCombat>.i; } }
	/// <summary>
	/// Declared new because it hides the inherited Component.camera member; inside subclasses,
	/// camera means the game camera singleton, not a Unity Camera.
	/// </summary>
	protected static new IgCamera camera { get { return IgSingletonMonoBehaviour<IgCamera>.i; } }
	
	/// <summary>
	/// Task tag now shown in the task panel; empty means no task. It is saved together with
	/// currentTaskTapAction so OnDeserialized can show the same task again.
	/// </summary>
	[Serialize]
	IgLocalizationTag currentTask = IgLocalizationTag.empty;

	/// <summary>
	/// Name of a coroutine method started when the player taps the task; null or empty means taps
	/// do nothing.
	/// </summary>
	[Serialize]
	string currentTaskTapAction;

	/// <summary>
	/// Filled by PrepareToSaveGame from the combat UI's disabler state for this script and handed
	/// back in OnDeserializedImpl.
	/// </summary>
	[Serialize]
	int stateCombatUI;
	
	/// <summary>
	/// Set by StartCombat; the CheckFinalSkirmish helpers do nothing until it is true.
	/// </summary>
	[Serialize]
	protected bool combatWasStarted;

	/// <summary>
	/// Prepared enemy spawns whose target cells are shown on the map; null when none are pending.
	/// </summary>
	[Serialize]
	protected IgAutoSpawn.PreparedSpawn[] psps;

	/// <summary>
	/// Cutscenes requested while another is already playing; PlayCutScene plays them in order.
	/// </summary>
	[DoNotSerialize]
	readonly Queue<IEnumerator> cutScenesQueue = new Queue<IEnumerator>();

	/// <summary>
	/// Non-null while a cutscene chain is playing; StartCutScene and StopCombat test it.
	/// </summary>
	[DoNotSerialize]
	RadicalRoutine runningCutScene;
	
	/// <summary>
	/// Dialog character ids; the five player ones are also mapped to display names in playerDlg.
	/// </summary>
	protected static readonly string roseDlg = "CHA_Scout_1";
	protected static readonly string sunnyDlg = "CHA_Machinegun_1";
	protected static readonly string bucketDlg = "CHA_Grenade_1";
	protected static readonly string cactusDlg = "CHA_Sniper_1";
	protected static readonly string teddyDlg = "CHA_Assault_1";

	protected static readonly string banditFatDlg = "ENM_BanditFat";
	protected static readonly string banditHoodDlg = "ENM_BanditHood";
	protected static readonly string radioDlg = "Radiocharacter";
	protected static readonly string loudhailerDlg = "Loudhailer";
	protected static readonly string desperadoDlg = "ENM_Desperado";
	protected static readonly string moroDlg = "ENM_Moro";

	/// <summary>
	/// Pairs a dialog character id with the name UnitDlgId returns for it.
	/// </summary>
	protected class PlayerDlgChar
	{
		public string id;
		public string name;
	}

	protected static readonly PlayerDlgChar[] playerDlg = new[]
	{
		new PlayerDlgChar { id = roseDlg, name = "Rose" },
		new PlayerDlgChar { id = sunnyDlg, name = "Sunny" },
		new PlayerDlgChar { id = bucketDlg, name = "Bucket" },
		new PlayerDlgChar { id = cactusDlg, name = "Cactus" },
		new PlayerDlgChar { id = teddyDlg, name = "Teddy" }
	};

	/// <summary>
	/// Pause flag set by OnPause; routines created by Exec and StartCutScene start with this value.
	/// </summary>
	[DoNotSerialize]
	public bool pause { get; private set; }
	/// <summary>
	/// Challenge info per task-panel slot, filled by ShowChallengesPanel; its indexes match the
	/// slot numbers passed to SetTaskChallengeComplete and SetTaskChallengeFailed.
	/// </summary>
	[DoNotSerialize]
	IgChallengeInfo[] challengesInfo;
	/// <summary>
	/// Result of the last StopCombat: true only when the game state reached the requested victory
	/// or defeat state.
	/// </summary>
	[DoNotSerialize]
	protected bool successStopCombat { get; private set; }
	[DoNotSerialize]
	public bool skipTutorialMode { get; protected set; }

	[DoNotSerialize]
	public IgCameraTask missionStartCameraTask;

	/// <summary>
	/// Hook run when the mission is set up; the base version does nothing and returns null.
	/// </summary>
	public virtual IEnumerator OnMissionInit()
	{
		return null;
	}

	/// <summary>
	/// The base start hook only starts combat; an override that never calls StartCombat leaves
	/// combatWasStarted false.
	/// </summary>
	public virtual IEnumerator OnMissionStart()
	{
		StartCombat();
		return null;
	}

	/// <summary>
	/// On victory moves on to the next mission; in any other state leaves to the missions list.
	/// </summary>
	public virtual IEnumerator OnMissionEnd()
	{
		if (IgSingletonMonoBehaviour<IgGame>.i.gameState == IgGameState.VICTORY)
		{
			NextMission();
		}
		else
		{
			IgSingletonMonoBehaviour<IgGame>.instance.ExitToMissionsList();
		}

		return null;
	}

	public virtual object GetMissionResults()
	{
		return null;
	}

	public virtual bool IsMissionPerfect() 
	{
		return false;	
	}

	public virtual IgStats.MissionMode GetMode()
	{
		return IgStats.MissionMode.Normal;
	}
	
	public virtual int GetSkirmishRounds()
	{
		return 0;
	}

	public virtual bool IsMaxReward()
	{
		return true;
	}

    public virtual bool HasSpecialConditions()
    {
        return false;
    }

	/// <summary>
	/// The base turn hook only starts the turn; an override that skips StartTurn leaves the turn
	/// unstarted by this script.
	/// </summary>
	public virtual IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		StartTurn();
		return null;
	}
	
	/// <summary>
	/// The death of the last Team1-origin unit goes through OnLastAllyDie.
	/// </summary>
	public virtual void OnGameEvent(IgGameEvent.Death e)
	{
		if (IsLastAllyDied(e.victim))
		{
			OnLastAllyDie();
		}
	}
	
	
	/// <summary>
	/// With the phoenix feature on and at least one ally able to resurrect, only
	/// ShowDefeatBoxIfNeed(false) is called and the mission continues; in every other case defeat
	/// starts at once.
	/// </summary>
	public void OnLastAllyDie()
	{
		if (IgSingletonClassic<IgDatabase>.i.IsPhoenixEnabled() && CanResurrectByPhoenixAnyAlly())
		{
			IgSingletonMonoBehaviour<IgGame>.i.ShowDefeatBoxIfNeed(false);
			return;
		}
		
		DefeatMissionEnd();
	}
	
	/// <summary>
	/// Covers the phoenix case that OnLastAllyDie holds back. Once a body is buried while all
	/// allies are down and none can be resurrected, the mission ends in defeat. With phoenix off,
	/// this handler never ends the mission.
	/// </summary>
	public virtual void OnGameEvent(IgGameEvent.Bury e)
	{
		if (AllAlliesIsDead() && IgSingletonClassic<IgDatabase>.i.IsPhoenixEnabled() && !CanResurrectByPhoenixAnyAlly())
		{
			DefeatMissionEnd();
		}
	}

	/// <summary>
	/// Starts a coroutine method by name on this object; returns null and runs nothing if the game
	/// object is inactive.
	/// </summary>
	public RadicalRoutine Exec(string method, params object[] parms)
	{
		if (gameObject.IsActiveSafe())
		{
			var r = RadicalRoutine.Create(this, method, parms);
			r.paused = pause;
			r.Run();
			return r;
		}
		return null;
	}

	/// <summary>
	/// Wraps an existing enumerator; trackedObject ties it to this script so OnPause can find it.
	/// </summary>
	public RadicalRoutine Exec(IEnumerator coroutine)
	{
		if (gameObject.IsActiveSafe())
		{
			var r = RadicalRoutine.Create(coroutine);
			r.trackedObject = this;
			r.paused = pause;
			r.Run();
			return r;
		}
		return null;
	}

	/// <summary>
	/// Cutscenes only start while the game is in the COMBAT state.
	/// </summary>
	public bool canPlayCutScenes
	{
		get
		{
			return IgSingletonMonoBehaviour<IgGame>.i.gameState == IgGameState.COMBAT;
		}
	}

	/// <summary>
	/// Requests made outside combat are dropped, not queued. While a cutscene plays, a new scene is
	/// queued, and the running PlayCutScene plays it afterwards, so scenes do not overlap.
	/// </summary>
	public void StartCutScene(IEnumerator scene)
	{
		if (!canPlayCutScenes)
		{
			return;
		}

		if (runningCutScene != null)
		{
			cutScenesQueue.Enqueue(scene);
			return;
		}

		runningCutScene = RadicalRoutine.Create(PlayCutScene(scene));
		runningCutScene.trackedObject = this;
		runningCutScene.paused = pause;
		runningCutScene.Run();
	}

	/// <summary>
	/// Drops only the queued scenes; the scene now playing runs to its end.
	/// </summary>
	public void StopCutScenes()
	{
		cutScenesQueue.Clear();
	}

	public enum CutsceneMode
	{
		Default,
		WithHUD,
	}

	/// <summary>
	/// Disposable scope that, for its lifetime, disables input, hides combat HUD parts, disables
	/// switches and turbo mode, pauses by mission and locks saving. It registers itself as the
	/// owner of each hold, and Dispose releases the same holds with the same owner.
	/// </summary>
	public class Cutscene : IDisposable
	{
		/// <summary>
		/// True for instances made by the parameterless constructor. Those take no holds, so their
		/// Dispose releases none.
		/// </summary>
		bool deserialized;

		public Cutscene() 
		{ 
			deserialized = true;
		}

		/// <summary>
		/// The bool is not read; both true and false open a Default-mode cutscene.
		/// </summary>
		public Cutscene(bool dummy)
		{
			CutsceneImpl(CutsceneMode.Default);
		}

		public Cutscene(CutsceneMode mode)
		{
			CutsceneImpl(mode);
		}

		void CutsceneImpl(CutsceneMode mode)
		{
			deserialized = false;

			IgSingletonMonoBehaviour<IgInput>.instance.Disable(this);
			IgSingletonMonoBehaviour<IgCombatUI>.instance.HideMainPanel(this);

			// WithHUD keeps the unit HUDs visible during the scene.
			if (mode != CutsceneMode.WithHUD)
			{
				IgSingletonMonoBehaviour<IgCombatUI>.instance.HideUnitHUD(this);
			}

			IgSingletonMonoBehaviour<IgCombatUI>.i.HideItemsPanel(this, true);
			IgSingletonMonoBehaviour<IgCombatUI>.instance.Notification.Disable(this);
			IgSingletonMonoBehaviour<IgCombatUI>.i.ShowDebugOptions(false, this);

			// The += and -= on these members add and remove this instance as a holder; the
			// matching lines in Dispose undo each one.
			IgSingletonMonoBehaviour<IgCombatUI>.instance.TaskPanel.autoPullInDisabled += this;
			IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.autoPullInDisabled += this;
			IgSwitch.disableSwitches += this;
			IgSingletonMonoBehaviour<IgCombat>.instance.disableTurboMode += this;
			IgSingletonMonoBehaviour<IgGame>.i.pauseByMission += this;
			IgSingletonMonoBehaviour<IgGame>.i.lockSaveMission += this;
		}

		public void Dispose()
		{
			// Releases each hold taken in CutsceneImpl, using this instance as the same key.
			if (!deserialized)
			{
				IgSingletonMonoBehaviour<IgInput>.instance.Enable(this);
				IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowMainPanel(this);
				IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowUnitHUD(this);
				IgSingletonMonoBehaviour<IgCombatUI>.instance.Notification.Enable(this);
				IgSingletonMonoBehaviour<IgCombatUI>.i.ShowItemsPanel(this);
				IgSingletonMonoBehaviour<IgCombatUI>.i.ShowDebugOptions(true, this);

				IgSingletonMonoBehaviour<IgCombatUI>.instance.TaskPanel.autoPullInDisabled -= this;
				IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.autoPullInDisabled -= this;
				IgSwitch.disableSwitches -= this;
				IgSingletonMonoBehaviour<IgCombat>.instance.disableTurboMode -= this;
				IgSingletonMonoBehaviour<IgGame>.i.pauseByMission -= this;
				IgSingletonMonoBehaviour<IgGame>.i.lockSaveMission -= this;
			}
		}
	}

	/// <summary>
	/// Plays the first scene, then every scene queued meanwhile, all inside one Cutscene scope.
	/// runningCutScene is cleared before the scope closes, which lets StopCombat's wait loop finish
	/// and lets StartCutScene begin a fresh chain.
	/// </summary>
	IEnumerator PlayCutScene(IEnumerator scene)
	{
		using (new Cutscene(true))
		{
			yield return scene;

			while (cutScenesQueue.Count > 0)
			{
				yield return cutScenesQueue.Dequeue();
			}

			runningCutScene = null;
		}
	}

	/// <summary>
	/// Pauses or resumes every coroutine tracked to this object, cutscenes and Exec routines
	/// included.
	/// </summary>
	public virtual void OnPause(bool p)
	{
		pause = p;
		RadicalRoutineHelper.Current.PauseObjectCoroutines(this, pause);
	}

	/// <summary>
	/// A wait measured in game time from the moment it is constructed; it is over once finished
	/// reports true.
	/// </summary>
	[SaveGameSerialize]
	public class WaitForSeconds : CoroutineReturn
	{
		float _time;
		float _seconds;

		public WaitForSeconds(float seconds)
		{
			_time = Time.time;
			_seconds = seconds;
		}

		public override bool finished
		{
			get
			{
				// Example: created at Time.time 10 with 3 seconds, it finishes once Time.time
				// reaches 13.
				return Time.time >= _time + _seconds;
			}
		}

		public float remaining
		{
			get
			{
				// Time left, clamped to 0..10000000; at Time.time 12 in the example above it is 1.
				// Setting it restarts the countdown from now with the new length.
				return Mathf.Clamp(_time + _seconds - Time.time, 0, 10000000);
			}
			set
			{
				_time = Time.time;
				_seconds = value;
			}
		}
	}

	/// <summary>
	/// Saves only the remaining seconds, so after a load the wait restarts from load time with what
	/// was left; 1 second left at save gives a 1-second wait after load.
	/// </summary>
	[Serializer(typeof(WaitForSeconds))]
	protected class SerializeWaitForSeconds : SerializerExtensionBase<WaitForSeconds>
	{
		public override IEnumerable<object> Save(WaitForSeconds target)
		{
			return new object[] { target.remaining };
		}

		public override object Load(object[] data, object instance)
		{
			return new WaitForSeconds((float)data[0]); 
		}
	}

	/// <summary>
	/// A new array of the player-team units with alive set, built on every read.
	/// </summary>
	public IgUnit[] alivePlayerUnits
	{
		get
		{
			return IgSingletonMonoBehaviour<IgCombat>.i.playerTeam.Where(x => x.alive).ToArray();
		}
	}

	/// <summary>
	/// Gives the display name when the unit's statId is in playerDlg, and the statId itself
	/// otherwise.
	/// </summary>
	protected string UnitDlgId(IgUnit u)
	{
		var p = System.Array.Find(playerDlg, x => x.id == u.statId);
		return (p != null) ? p.name : u.statId;
	}

	protected PlayerDlgChar RandomPlayerDlg()
	{
		return playerDlg[Random.Range(0, playerDlg.Length)];
	}

	/// <summary>
	/// Returns null when no player unit is alive.
	/// </summary>
	protected IgUnit RandomAlivePlayerUnit()
	{
		IgUnit[] _units = alivePlayerUnits;

		if (_units.Length == 0)
		{
			return null;
		}

		return _units[Random.Range(0, _units.Length)];
	}

	protected void StartCombat()
	{
		combatWasStarted = true;
		IgSingletonMonoBehaviour<IgGame>.instance.StartCombat();
	}

	/// <summary>
	/// Asks IgGame to stop combat; if IgGame refuses, the coroutine ends with successStopCombat
	/// false. Otherwise it drops queued cutscenes, waits for the playing one and for the
	/// post-combat delay, then sets successStopCombat only if the state is still the requested one.
	/// Callers yield this coroutine and then read successStopCombat.
	/// </summary>
	protected IEnumerator StopCombat(IgGameState victoryOrDefeat)
	{
		successStopCombat = false;

		// Runs before the stop check, so cell info is blocked even when StopCombat returns false.
		IgTutorialHacks.BlockAllCellsInfo(true);

		if (!IgSingletonMonoBehaviour<IgGame>.i.StopCombat(victoryOrDefeat))
		{
			yield break;
		}

		StopCutScenes();

		while (runningCutScene != null)
		{
			yield return null;
		}

		while (IgSingletonMonoBehaviour<IgGame>.i.postCombatDelay)
		{
			yield return null;
		}

		successStopCombat = (IgSingletonMonoBehaviour<IgGame>.instance.gameState == victoryOrDefeat);
	}

	protected void StopMission()
	{
		Exec(_StopMission());
	}

	IEnumerator _StopMission()
	{
		// The mission only stops after pending notifications are done.
		yield return WaitNotifications();

		IgSingletonMonoBehaviour<IgGame>.instance.StopMission();
	}

	/// <summary>
	/// Waits at least one second, and until no notification is pending or showing, then disables
	/// notifications for this owner.
	/// </summary>
	protected IEnumerator WaitNotifications()
	{
		var notificationWaitDelay = Time.time + 1.0f;

		// && binds tighter than ||, so the loop goes on while (enabled and not empty), or while
		// one is showing, or before the one-second mark.
		while (IgSingletonMonoBehaviour<IgCombatUI>.i.Notification.isEnabled && !IgSingletonMonoBehaviour<IgCombatUI>.i.Notification.isEmpty ||
			IgSingletonMonoBehaviour<IgCombatUI>.i.Notification.isShows || Time.time < notificationWaitDelay)
		{
			yield return null;
		}

		IgSingletonMonoBehaviour<IgCombatUI>.instance.Notification.Disable(this);
	}

	protected static void NextMission()
	{
		IgSingletonMonoBehaviour<IgGame>.instance.NextMission();
	}

	protected static void StartTurn()
	{
		IgSingletonMonoBehaviour<IgGame>.instance.StartTurn();
	}

	public virtual void DefeatMissionEnd()
	{
		DefaultMissionEnd(IgGameState.DEFEAT);
	}

	public virtual void VictoryMissionEnd()
	{
		DefaultMissionEnd(IgGameState.VICTORY);
	}

	/// <summary>
	/// Stops combat with the given state, then stops the mission only if that stop succeeded.
	/// </summary>
	public void DefaultMissionEnd(IgGameState state)
	{
		Exec(_DefaultMissionEnd(state));
	}

	IEnumerator _DefaultMissionEnd(IgGameState state)
	{
		yield return StopCombat(state);

		if (!successStopCombat)
		{
			yield break;
		}

		StopMission();
	}

	/// <summary>
	/// Victory sequence inside one Cutscene: stop combat, mark the task done, bury bodies, wait a
	/// second, stop aiming and play an optional random dialog with art. If combat cannot be stopped
	/// it ends without StopMission. StopMission runs after the using block, so the cutscene holds
	/// are released first.
	/// </summary>
	protected IEnumerator SimpleVictoryFinal(string dialog, string art = null)
	{
		using (new Cutscene(true))
		{
			yield return StopCombat(IgGameState.VICTORY);

			if (!successStopCombat)
			{
				yield break;
			}

			TaskComplete();
			yield return WaitForIdle();
			IgSingletonMonoBehaviour<IgGame>.i.BuryAllDeadBodies(true);
			yield return WaitForIdle();
			yield return Wait(1f);
			
			foreach (var u in alivePlayerUnits)
			{
				u.StopAiming();
			}

			if (dialog != null)
			{
				yield return RandomSkipableDialogWithArt(dialog, art);
			}
		}

		StopMission();
	}

	/// <summary>
	/// Camera adds a script thread; CameraEx adds an exclusive thread through AddExclusiveThread.
	/// </summary>
	public static IgCameraThread Camera(params IgCameraTask[] tasks)
	{
		return IgCamera.Script(tasks);
	}
	
	public static IgCameraThread CameraEx(params IgCameraTask[] tasks)
	{
		return IgSingletonMonoBehaviour<IgCamera>.i.AddExclusiveThread(tasks);
	}

	/// <summary>
	/// One dialog line: a character id and a localized message tag.
	/// </summary>
	public struct Phrase
	{
		public string character;
		public IgLocalizationTag msgId;

		public Phrase(string character, [LocalizationTag("DialogPhrase")] IgLocalizationTag msgId)
		{
			this.character = character;
			this.msgId = msgId;
		}
	}

	protected static IEnumerator SkipableDialog(params Phrase[] phrases)
	{
		return SkipableDialogWithArt(null, phrases);
	}

	/// <summary>
	/// Shows each available phrase in turn and skips unavailable tags. Null or empty input ends at
	/// once, without touching the art or the dialog panel.
	/// </summary>
	protected static IEnumerator SkipableDialogWithArt(string art, params Phrase[] phrases)
	{
		if (phrases == null || phrases.Length == 0)
		{
			yield break;
		}

		IgSingletonClassic<IgNovell>.instance.UpdateTalkersForGame();

		if (art != null)
		{
			IgSingletonMonoBehaviour<IgArtScreen>.i.Show(art);
		}

		// The skip-all button is visible only while the phrases play.
		IgSingletonMonoBehaviour<IgCombatUI>.i.Dialog.showSkipAllButton = true;

		foreach (var i in phrases)
		{
			if (IgSingletonClassic<IgNovell>.i.IsPhraseAvailable(i.msgId))
			{
				yield return Dialog(i.character, i.msgId);
			}
		}

		IgSingletonMonoBehaviour<IgCombatUI>.i.Dialog.showSkipAllButton = false;

		// After the lines, the art waits to be closed by a click, unless skip-all was used; in
		// that case it is hidden at once.
		if (art != null)
		{
			if (!IgSingletonMonoBehaviour<IgCombatUI>.i.Dialog.isSkipAll)
			{
				IgSingletonMonoBehaviour<IgArtScreen>.i.SetHideByClick();
			}
			else
			{
				IgSingletonMonoBehaviour<IgArtScreen>.i.Hide();
			}
		}

		// Waits for the art to close; pressing skip-all meanwhile hides it and ends the wait.
		if (art != null && IgSingletonMonoBehaviour<IgArtScreen>.i.isShown)
		{
			while (IgSingletonMonoBehaviour<IgArtScreen>.i.isShown)
			{
				if (IgSingletonMonoBehaviour<IgCombatUI>.i.Dialog.isSkipAll)
				{
					IgSingletonMonoBehaviour<IgArtScreen>.i.Hide();
					break;
				}

				yield return null;
			}
		}

		// The dialog panel is cleared on every path past the empty-phrase check.
		IgSingletonMonoBehaviour<IgCombatUI>.i.Dialog.Clear();
	}

	public IEnumerator RandomSkipableDialog(string dialogId)
	{
		if (skipAllDialogs)
		{
			yield break;
		}

		yield return SkipableDialog(RandomDialogPhrases(dialogId));
	}
	
	public IEnumerator RandomSkipableDialogWithArt(string dialogId, string art)
	{
		if (skipAllDialogs)
		{
			yield break;
		}

		yield return SkipableDialogWithArt(art, RandomDialogPhrases(dialogId));
	}

	/// <summary>
	/// Builds phrases from a random variant of the named dialog. An unknown id gives an empty
	/// array, which makes the dialog coroutines end without showing anything.
	/// </summary>
	protected Phrase[] RandomDialogPhrases(string dialogId)
	{
		var d = IgSingletonClassic<IgNovell>.instance.FindDialog(dialogId);

		if (d == null)
		{
			return new Phrase[0];
		}

		IgSingletonClassic<IgNovell>.instance.UpdateTalkersForGame();
		var srcRes = d.MakeRandomDialog();
		var res = new Phrase[srcRes.Length];
		for (int i = 0; i < res.Length; i++)
		{
			res[i] = new Phrase(srcRes[i].talker, new IgLocalizationTag(srcRes[i].tag));
		}
		return res;
	}

	/// <summary>
	/// True when the current language, lower-cased, is listed in the mission's novellLangs. A
	/// missing game, mission, list or language gives false. The comparison is exact, so a list
	/// entry only matches if it is lower-case.
	/// </summary>
	protected bool CheckRandomDialogRegim()
	{
		if (!IgSingletonMonoBehaviour<IgGame>.isInstantiated || IgSingletonMonoBehaviour<IgGame>.instance.missionParams == null || IgSingletonMonoBehaviour<IgGame>.instance.missionParams.mission == null)
		{
			return false;
		}

		var langs = IgSingletonMonoBehaviour<IgGame>.instance.missionParams.mission.novellLangs;

		if (langs == null || langs.Length == 0)
		{
			return false;
		}

		var lang = IgSingletonClassic<IgLocalization>.instance.currentLanguage;

		if (string.IsNullOrEmpty(lang))
		{
			return false;
		}

		lang = lang.ToLower();

		return Array.FindIndex(langs, obj => obj == lang) != -1;
	}

	/// <summary>
	/// Logs the phrase to the mission log and queues it in the dialog panel; SkipableDialogWithArt
	/// yields the returned WaitPhrase.
	/// </summary>
	protected static IgDialogUI.WaitPhrase Dialog(string character, [LocalizationTag("DialogPhrase")] IgLocalizationTag msgId)
	{
		var _text = new IgLocString(msgId);
		IgSingletonMonoBehaviour<IgGame>.instance.AddToMissionLog(character, _text);
		return IgSingletonMonoBehaviour<IgCombatUI>.instance.Dialog.AddPhrase(character, _text.text, true);
	}
	
	/// <summary>
	/// Same as Dialog, except the last AddPhrase argument is false.
	/// </summary>
	protected static IgDialogUI.WaitPhrase DialogWithContinue(string character, [LocalizationTag("DialogPhrase")] IgLocalizationTag msgId)
	{
		var _text = new IgLocString(msgId);
		IgSingletonMonoBehaviour<IgGame>.instance.AddToMissionLog(character, _text);
		return IgSingletonMonoBehaviour<IgCombatUI>.instance.Dialog.AddPhrase(character, _text.text, false);
	}

	/// <summary>
	/// Replaces the task, clears its tap action and registers TaskTapActionLauncher as the tap
	/// handler.
	/// </summary>
	protected void ShowTask([LocalizationTag("TaskName")] IgLocalizationTag strid)
	{
		currentTask = strid;
		currentTaskTapAction = null;

		IgSingletonMonoBehaviour<IgCombatUI>.instance.SetNewTask(strid, TaskTapActionLauncher);
	}

	/// <summary>
	/// Does nothing when the same tag is already current, so the panel is not reset.
	/// </summary>
	protected void ShowTaskIfNeed([LocalizationTag("TaskName")] IgLocalizationTag strid)
	{
		if (currentTask == strid)
		{
			return;
		}

		currentTask = strid;
		currentTaskTapAction = null;

		IgSingletonMonoBehaviour<IgCombatUI>.instance.SetNewTask(strid, TaskTapActionLauncher);
	}

	protected void ShowTask([LocalizationTag("TaskName")] IgLocalizationTag strid, string onTap)
	{
		currentTask = strid;
		currentTaskTapAction = onTap;

		IgSingletonMonoBehaviour<IgCombatUI>.instance.SetNewTask(strid, TaskTapActionLauncher);
	}

	/// <summary>
	/// Clears the stored task, so a loaded game does not show it again.
	/// </summary>
	protected void TaskComplete()
	{
		currentTask = IgLocalizationTag.empty;
		currentTaskTapAction = null;

		IgSingletonMonoBehaviour<IgCombatUI>.instance.SetTaskComplete();
	}

	protected IgLocalizationTag CurrentTask()
	{
		return currentTask;
	}

	/// <summary>
	/// Starts the stored tap action only in combat, without a mission pause hold, on a side the
	/// player controls, and while the game is idle; taps at any other time are ignored.
	/// </summary>
	void TaskTapActionLauncher()
	{
		if (string.IsNullOrEmpty(currentTaskTapAction))
		{
			return;
		}

		if (IgSingletonMonoBehaviour<IgGame>.i.gameState != IgGameState.COMBAT || IgSingletonMonoBehaviour<IgGame>.i.pauseByMission || !IgSingletonMonoBehaviour<IgCombat>.i.IsControledByPlayer(IgSingletonMonoBehaviour<IgCombat>.i.side) ||
			!IgSingletonMonoBehaviour<IgGame>.i.IsIdle(false, true))
		{
			return;
		}

		this.StartExtendedCoroutine(TaskTapActionWrapper());
	}

	/// <summary>
	/// Runs the named coroutine inside a Default cutscene, so input and HUD stay disabled until it
	/// ends.
	/// </summary>
	IEnumerator TaskTapActionWrapper()
	{
		using (new Cutscene(false))
		{
			yield return this.StartExtendedCoroutine(currentTaskTapAction);
		}
	}

	/// <summary>
	/// Shows or hides the blackout and waits until its shown flag matches.
	/// </summary>
	protected static IEnumerator Blackout(bool on)
	{
		if (on)
		{
			IgSingletonMonoBehaviour<IgBlackout>.i.Show();
			
			while (!IgSingletonMonoBehaviour<IgBlackout>.i.shown)
			{
				yield return null;
			}
		}
		else
		{
			IgSingletonMonoBehaviour<IgBlackout>.i.Hide();
			
			while (IgSingletonMonoBehaviour<IgBlackout>.i.shown)
			{
				yield return null;
			}
		}
	}

	/// <summary>
	/// Cross-fades to the clip over 0.3 s and returns a wait for the clip's full length. Throws
	/// ArgumentException if the object's Animation has no clip of that name.
	/// </summary>
	protected static WaitForSeconds PlayAnimation(GameObject go, string name)
	{
		var state = go.animation[name];
		
		if (state == null)
		{
			throw new ArgumentException("animation '" + name + "' not found in '" + go.name + "'");
		}
		
		go.animation.CrossFade(name, 0.3f);
		return Wait(state.length);
	}
	
	public static WaitForSeconds Wait(float seconds)
	{
		return new WaitForSeconds(seconds);
	}

	/// <summary>
	/// Ends when the time runs out or the screen is tapped, whichever comes first; the exclusive
	/// tap thread is stopped only on timeout.
	/// </summary>
	protected static IEnumerator WaitOrTap(float seconds)
	{
		bool tap = false;
		IgCameraThread thr = CameraEx(new IgCameraWaitTapScreen(delegate
		{
			tap = true;
		}));
		WaitForSeconds thr2 = Wait(seconds);

		while (!thr2.finished && !tap)
		{
			yield return null;
		}

		if (!tap)
		{
			thr.Stop();
		}
	}

	/// <summary>
	/// Schedules IgGame's IsIdleWatchdog to run after 5 seconds and cancels it once the game is
	/// idle, so the watchdog only fires if the wait lasts longer than 5 seconds.
	/// </summary>
	public static IEnumerator WaitForIdle()
	{
		IgSingletonMonoBehaviour<IgGame>.i.Invoke("IsIdleWatchdog", 5);

		while (!IgSingletonMonoBehaviour<IgGame>.i.IsIdle(false, false))
		{
			yield return null;
		}

		IgSingletonMonoBehaviour<IgGame>.i.CancelInvoke("IsIdleWatchdog");
	}

	/// <summary>
	/// Same watchdog pattern as WaitForIdle, waiting on one unit's isIdle.
	/// </summary>
	protected static IEnumerator WaitUnitIdle(IgUnit unit)
	{
		IgSingletonMonoBehaviour<IgGame>.i.Invoke("IsIdleWatchdog", 5);

		while (!unit.isIdle)
		{
			yield return null;
		}

		IgSingletonMonoBehaviour<IgGame>.i.CancelInvoke("IsIdleWatchdog");
	}

	/// <summary>
	/// Waits while the unit is busy, under the same 5-second watchdog.
	/// </summary>
	public static IEnumerator WaitUnitBusy(IgUnit unit)
	{
		IgSingletonMonoBehaviour<IgGame>.i.Invoke("IsIdleWatchdog", 5);

		while (unit.IsBusy())
		{
			yield return null;
		}

		IgSingletonMonoBehaviour<IgGame>.i.CancelInvoke("IsIdleWatchdog");
	}

	public static IEnumerator WaitDoorIsOpen(IgDoor door)
	{
		while (!door.isOpen)
		{
			yield return null;
		}
	}
	
	/// <summary>
	/// Waits until every door is open; an empty array ends at once.
	/// </summary>
	protected static IEnumerator WaitDoorsIsOpen(IgDoor[] doors)
	{
		while (!doors.All(door => door.isOpen))
		{
			yield return null;
		}
	}

	/// <summary>
	/// Tests originalSide, so a unit that started on Team2 counts as an enemy even if its side has
	/// changed. Dead here means not visualAlive.
	/// </summary>
	public static bool IsLastEnemyDied(IgUnit _u)
	{
		return _u.originalSide == IgUnit.Side.Team2 && AllEnemiesIsDead();
	}

	public static bool AllEnemiesIsDead()
	{
		return !IgUnit.units.Any(u => 
			u.originalSide == IgUnit.Side.Team2 && u.visualAlive
		);
	}
	
	public static bool IsLastAllyDied(IgUnit _u)
	{
		return _u.originalSide == IgUnit.Side.Team1 && AllAlliesIsDead();
	}
	
	/// <summary>
	/// True if any Team1-origin unit in the player team can be resurrected.
	/// </summary>
	public virtual bool CanResurrectByPhoenixAnyAlly()
	{
		return IgSingletonMonoBehaviour<IgCombat>.instance.playerTeam.Any(u => 
			u.originalSide == IgUnit.Side.Team1 && u.canResurrectByPhoenix
		);
	}
	
	/// <summary>
	/// A null player team returns false, so no defeat follows from it.
	/// </summary>
	public static bool AllAlliesIsDead()
	{
		var team = IgSingletonMonoBehaviour<IgCombat>.instance.playerTeam;
		
		if (team == null)
		{
			return false;
		}
		
		return !team.Any(u => 
			u.originalSide == IgUnit.Side.Team1 && u.visualAlive
		);
	}

	protected static IgCameraThread LookAtTarget(object target)
	{
		return LookAtTarget(target, true);
	}

	protected static IgCameraThread LookAtTarget(object target, bool retrn)
	{
		return LookAtTarget(target, retrn, (Action) null);
	}

	protected static IgCameraThread LookAtTarget(object target, bool retrn, Action onTap)
	{
		return LookAtTarget(target, retrn, onTap, true);
	}

	/// <summary>
	/// Captures the camera state first; when retrn is true, an IgCameraChangeState back to that
	/// state goes in as the thread's second argument. With needTap, a tap task that calls onTap is
	/// combined with the look, zoom and 5-second wait chain.
	/// </summary>
	protected static IgCameraThread LookAtTarget(object target, bool retrn, Action onTap, bool needTap)
	{
		var state = IgSingletonMonoBehaviour<IgCamera>.i.state;
		var t = new IgCameraLookAt(target, zoomTime) & new IgCameraZoom(0, zoomTime) & new IgCameraWait(5);

		if (needTap)
		{
			t = t | new IgCameraWaitTapScreen(onTap);
		}

		return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(t, retrn ? new IgCameraChangeState(state) : null);
	}

	/// <summary>
	/// Shows all living Team2 positions; with no enemies the camera does not move.
	/// </summary>
	protected IEnumerator ShowEnemies()
	{
		var points = IgUnit.FindAliveUnits(IgUnit.Side.Team2).Select(x => x.position).ToArray();

		if (points.Length == 0)
		{
			yield break;
		}

		yield return IgCameraUtils.ShowGroupPoints(points, 7, 3);
	}

	/// <summary>
	/// Seconds for the look and zoom moves in LookAtTarget and SpawnWithDoors.
	/// </summary>
	const float zoomTime = 2;

	/// <summary>
	/// Moves the first living unit found outside the zone to the first zone cell holding no living
	/// unit, then returns, so one call moves at most one unit. A null or full zone moves nobody.
	/// </summary>
	public void PlaceTeamAtZone(IgZone zone)
	{
		if (zone == null)
		{
			return;
		}

		foreach (var u in IgSingletonMonoBehaviour<IgCombat>.i.playerTeam.Where(x => x.alive && !zone.Check(x.coord)))
		{
			foreach (var c in zone.cells)
			{
				var t = IgUnit.FindAliveByCoord(c);

				if (t == null)
				{
					u.SetupPositionCoord(c);
					return;
				}
			}
		}
	}

	protected static void UnitWalk(IgUnit unit, Vector3 dst)
	{
		UnitWalk(unit, IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(dst));
	}

	/// <summary>
	/// Swaps the lock delegate for one that reports no locks, so the path may cross locked nodes,
	/// and keeps the real one in nld. With stopAtLocked, the path is cut before the first node past
	/// the start that the real delegate calls locked. Example: 6 nodes with node 3 locked resize to
	/// 3 nodes, giving stepsAvailable 2. The delegate is put back before returning.
	/// </summary>
	protected static bool UnitWalk(IgUnit unit, IgCoord dst, bool stopAtLocked, bool spendAp)
	{
		var dest = IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexById(dst.id);
		var path = new IgCombat.PathDetails();
		var nld = IgSingletonMonoBehaviour<IgGame>.i.graph.GetNodeLockDelegate();
		IgSingletonMonoBehaviour<IgGame>.i.graph.SetNodeLockDelegate(x => false);
		var res = false;

		if (IgSingletonMonoBehaviour<IgCombat>.i.BuildPath(unit, dest, path))
		{
			if (stopAtLocked)
			{
				for (int i = 1; i < path.path.Length; ++i)
				{
					if (nld(path.path[i]))
					{
						Array.Resize(ref path.path, i);
						break;
					}
				}
			}

			// The path includes the start node, so the step count is its length minus one; zero
			// steps means no move and a false result.
			path.stepsAvailable = path.path.Length - 1;

			if (path.stepsAvailable > 0)
			{
				if (spendAp)
				{
					// When spendAp is false, true is passed as the third FollowPath argument, as
					// MoveUnitRoute does with dontSpendAP.
					IgCombat.FollowPath(unit, path);
				}
				else
				{
					IgCombat.FollowPath(unit, path, true);
				}
				
				res = true;
			}
		}

		IgSingletonMonoBehaviour<IgGame>.i.graph.SetNodeLockDelegate(nld);

		return res;
	}

	/// <summary>
	/// Builds two paths to dst, one with normal locks and one with all locks ignored. If the normal
	/// path does not end at dst's node, the lock-ignoring one is used. Otherwise the normal path is
	/// used unless it is at least checkLen steps longer. Example: 4 steps ignoring locks and
	/// checkLen 9; a normal path of 12 steps is used (4+9 &gt; 12), but one of 13 is not.
	/// </summary>
	protected static bool UnitWalkSeriously(IgUnit unit, IgCoord dst, int checkLen = 9)
	{
		int dest = IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexById(dst.id);

		IgCombat.PathDetails pathSometime = new IgCombat.PathDetails();
		IgSingletonMonoBehaviour<IgCombat>.i.BuildPath(unit, dest, pathSometime);

		IgCombat.PathDetails pathSeriously = new IgCombat.PathDetails();
		IgGraph.NodeLockDelegate nld = IgSingletonMonoBehaviour<IgGame>.i.graph.GetNodeLockDelegate();
		IgSingletonMonoBehaviour<IgGame>.i.graph.SetNodeLockDelegate(delegate(int x)
		{
			return false;
		});

		IgSingletonMonoBehaviour<IgCombat>.i.BuildPath(unit, dest, pathSeriously);

		IgSingletonMonoBehaviour<IgGame>.i.graph.SetNodeLockDelegate(nld);

		IgCombat.PathDetails path = null;

		if (pathSometime == null || IgSingletonMonoBehaviour<IgGame>.instance.graph.FindNodeIndexAt(dst) != pathSometime.goalNode)
		{
			path = pathSeriously;
			pathSeriously.stepsAvailable = pathSeriously.path.Length - 1;
		}
		else
		{
			int seriouslySteps = pathSeriously.stepsAvailable = pathSeriously.path.Length - 1;
			int sometimeSteps = pathSometime.stepsAvailable = pathSometime.path.Length - 1;
			
			if (seriouslySteps + checkLen > sometimeSteps)
			{
				path = pathSometime;
			}
			else
			{
				path = pathSeriously;
			}
		}

		if (path == null)
		{
			return false;
		}

		// When the path reaches a drop object before its end, the drop step is recomputed with
		// CheckPathDropObjects.
		if (path.stepsToDropObject >= 0 && path.stepsToDropObject < path.stepsAvailable)
		{
			path.stepsToDropObject = IgSingletonMonoBehaviour<IgCombat>.i.CheckPathDropObjects(unit, path.path, true);
		}

		bool res = false;

		// Locks are ignored again while the unit follows a lock-ignoring path, and restored
		// afterwards.
		if (path == pathSeriously)
		{
			IgSingletonMonoBehaviour<IgGame>.i.graph.SetNodeLockDelegate(delegate(int x)
			{
				return false;
			});
		}

		if (path.stepsAvailable > 0)
		{
			IgCombat.FollowPath(unit, path, true, true);
			res = true;
		}

		if (path == pathSeriously)
		{
			IgSingletonMonoBehaviour<IgGame>.i.graph.SetNodeLockDelegate(nld);
		}

		return res;
	}

	protected static bool UnitWalk(IgUnit unit, IgCoord dst)
	{
		return UnitWalk(unit, dst, false, false);
	}

	protected static void UnitWalk(IgUnit unit, Vector3 dst, bool skip)
	{
		if (!skip)
		{
			UnitWalk(unit, IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(dst));
		}
		else
		{
			unit.SetupPositionCoord(IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(dst));
		}
	}

	/// <summary>
	/// Registers the event and challenge handlers; OnDestroy removes each one.
	/// </summary>
	void Awake()
	{
		IgGameEvent.AddHandler(DispatchGameEvent);
		IgGameEvent.AddHandler(OnBlockSpawnCell);

		IgSingletonClassic<IgChallengesManager>.i.onChallengeComplete += OnChallengeComplete;
		IgSingletonClassic<IgChallengesManager>.i.onChallengeFailed += OnChallengeFailed;
	}

	protected virtual void OnDestroy()
	{
		if (IgSingletonMonoBehaviour<IgGame>.isInstantiated)
		{
			// Also unsubscribes the turn-start handler while AutoNextTurn is still waiting.
			if (waitingForTurnStart)
			{
				IgSingletonMonoBehaviour<IgGame>.instance.TurnStartEvent -= OnWaitStartTurn;
			}
		}

		IgGameEvent.RmHandler(DispatchGameEvent);
		IgGameEvent.RmHandler(OnBlockSpawnCell);

		IgSingletonClassic<IgChallengesManager>.i.onChallengeComplete -= OnChallengeComplete;
		IgSingletonClassic<IgChallengesManager>.i.onChallengeFailed -= OnChallengeFailed;
	}

	void DispatchGameEvent(IgGameEvent e)
	{
		// The cast to UnityEngine.Object uses Unity's equality, which treats a destroyed component
		// as null, so events are not dispatched to a destroyed script.
		if ((UnityEngine.Object) this != (UnityEngine.Object) null)
		{
			IgGameEvent.Dispatch(this, e);
		}
	}

	public virtual void PrepareToSaveGame()
	{
		stateCombatUI = IgSingletonMonoBehaviour<IgCombatUI>.i.GetDisablerState(this);
	}

	protected virtual void OnDeserialized()
	{
		OnDeserializedImpl(true);
	}

	/// <summary>
	/// Shows the saved task again when asked, hides the counter panel, restores the combat UI
	/// disabler state, refreshes the scene mesh and reapplies the pause flag to all tracked
	/// coroutines.
	/// </summary>
	void OnDeserializedImpl(bool needShowTask)
	{
		if (!currentTask.IsEmpty() && needShowTask)
		{
			ShowTask(currentTask, currentTaskTapAction);
		}

		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.SetDisablerState(stateCombatUI, this);
		IgSingletonMonoBehaviour<IgSceneUI>.i.UpdateMesh();

		OnPause(pause);
	}

	/// <summary>
	/// Places the unit on the cell, then parents it under the first child of a new instance of the
	/// animation prefab, so the clip moves it. After the clip, the unit is unparented and placed
	/// again, any corpse in the cell is buried and the prefab is destroyed.
	/// </summary>
	public static IEnumerator DefaultSpawnAnimation1(GameObject prefabAnimation, IgUnit unit, IgCoord endPoind)
	{
		Vector3 pos = IgSingletonMonoBehaviour<IgGame>.instance.grid.CalcCellCenter(endPoind);
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideUnitStates(unit);

		unit.SetupPositionCoord(endPoind);
		unit.drawContour = false;
		unit.checkPositionChanged = false;

		CameraEx(new IgCameraLookAt(pos, 1) & new IgCameraZoom(0, 1));

		GameObject go = Instantiate(prefabAnimation) as GameObject;
		go.transform.position = new Vector3(pos.x, 0, pos.z);
		unit.gameObject.transform.parent = go.transform.GetChild(0);
		go.animation.Play();

		while (go.animation.isPlaying)
		{
			yield return null;
		}

		unit.gameObject.transform.parent = null;
		unit.drawContour = false;
		unit.checkPositionChanged = false;
		unit.SetupPositionCoord(endPoind);
		IgSingletonMonoBehaviour<IgGame>.i.BuryDeadBodyInCell(endPoind, null);
		DestroyImmediate(go);

		IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowUnitStates(unit);
		IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads();
	}

	/// <summary>
	/// Moves the camera to the cell if asked, walks the unit in with UnitWalkSeriously, waits for
	/// it, buries any body left in the cell and shows the unit's states again.
	/// </summary>
	public static IEnumerator DefaultSpawnAnimation2(IgUnit unit, IgCoord endPoind, bool withCamera = true)
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideUnitStates(unit);
		unit.drawContour = false;

		if (withCamera)
		{
			Vector3 pos = IgSingletonMonoBehaviour<IgGame>.instance.grid.CalcCellCenter(endPoind);
			yield return CameraEx(new IgCameraLookAt(pos, 1) & new IgCameraZoom(0, 1));
		}
		else
		{
			yield return null;
		}

		UnitWalkSeriously(unit, endPoind, 9);
		yield return WaitUnitBusy(unit);

		IgSingletonMonoBehaviour<IgGame>.i.BuryDeadBodyInCell(endPoind, null);
		IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowUnitStates(unit);
		unit.drawContour = true;

		if (withCamera)
		{
			IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads();
		}
	}

	/// <summary>
	/// Puts the unit straight onto the cell and clears any corpse there.
	/// </summary>
	public static IEnumerator DefaultSpawnAnimation(IgUnit unit, IgCoord endPoind)
	{
		unit.SetupPositionCoord(endPoind);
		IgSingletonMonoBehaviour<IgGame>.i.BuryDeadBodyInCell(endPoind, null);
		yield return null;
	}

	/// <summary>
	/// Uses the mission difficulty as an index into difficultySkills and applies that skill to the
	/// unit. Example: difficulty 2 with a two-entry array is past the end, so nothing happens. A
	/// null array and null or empty entries are skipped the same way.
	/// </summary>
	public static void UpgradeBoss(IgUnit unit, string[] difficultySkills)
	{
		if (difficultySkills == null)
		{
			return;
		}

		if ((int) IgSingletonMonoBehaviour<IgGame>.i.missionParams.difficulty >= difficultySkills.Length)
		{
			return;
		}

		string skillName = difficultySkills[(int) IgSingletonMonoBehaviour<IgGame>.i.missionParams.difficulty];

		if (string.IsNullOrEmpty(skillName))
		{
			return;
		}

		IgSkill skill = IgSkill.CreateSkill(IgSingletonClassic<IgDatabase>.i.FindSkill(skillName), IgSkill.Type.Other, null, unit);

		if (skill != null)
		{
			IgUnitParams.UpdateSkill(skill);
			IgSingletonMonoBehaviour<IgCombat>.i.UseSkill(skill, unit, false);
		}
	}

	public static IgCoord FindSpawnPoint(IgCoord best)
	{
		return FindSpawnPoint(best, c => IgSingletonMonoBehaviour<IgGame>.i.FindUnitInCell(c) != null);
	}

	/// <summary>
	/// Returns best when it is free and its node is unlocked. Otherwise it searches in rings: the
	/// first ring is the grid's border nodes (those missing a neighbour), and each next ring is the
	/// unvisited neighbours of nodes already seen. From the first ring holding a free, unlocked
	/// cell, it returns the cell nearest best by Manhattan distance. If every reachable node is
	/// visited without a hit, it returns IgCoord.invalid.
	/// </summary>
	public static IgCoord FindSpawnPoint(IgCoord best, Func<IgCoord, bool> isBlocked)
	{
		var graph = IgSingletonMonoBehaviour<IgGame>.i.graph;
		if (!isBlocked(best) && !graph.IsNodeLocked(IgSingletonMonoBehaviour<IgGame>.instance.graph.FindNodeIndexAt(best)))
		{
			return best;
		}
		List<int> ring = new List<int>();
		for (int i = 0; i < graph.nodeCount; ++i)
		{
			IgGraph.Node n = graph[i];
			if (n.north == -1 || n.south == -1 || n.west == -1 || n.east == -1)
			{
				ring.Add(i);
			}
		}
		HashSet<int> visited = new HashSet<int>();
		for (;;)
		{
			var res = IgCoord.invalid;
			var resMd = int.MaxValue;
			foreach (int i in ring)
			{
				// Nodes go into visited even when rejected, so the next ring holds only unvisited
				// neighbours of what has been looked at, and the loop ends once ring is empty.
				visited.Add(i);
				var c = graph[i].coord;
				if (graph.IsNodeLocked(i))
				{
					continue;
				}
				if (isBlocked(c))
				{
					continue;
				}
				var md = best.ManhattanDistance(c);
				// md > resMd lets ties through, so of equally near cells the last one in ring wins.
				if (md > resMd)
				{
					continue;
				}
				resMd = md;
				res = c;
			}
			if (res.isValid)
			{
				return res;
			}
			ring.Clear();
			for (int i = 0; i < graph.nodeCount; ++i)
			{
				if (visited.Contains(i))
				{
					continue;
				}
				var n = graph[i];
				if (n.north != -1 && visited.Contains(n.north) ||
				    n.south != -1 && visited.Contains(n.south) ||
				    n.west != -1 && visited.Contains(n.west) ||
				    n.east != -1 && visited.Contains(n.east))
				{
					ring.Add(i);
				}
			}
			if (ring.Count == 0)
			{
				break;
			}
		}
		return IgCoord.invalid;
	}

	/// <summary>
	/// Spawns each valid spawn at the free cell nearest its position, moving the spawn object there
	/// first. Returns null when nothing spawned. With noAP, the new units get zero action points.
	/// </summary>
	protected static IgUnit[] SpawnEnemiesGroup(IgSpawn[] spawnEnemies, bool noAP)
	{
		IgUnit[] res = null;

		for (int i = 0; i < spawnEnemies.Length; ++i)
		{
			IgSpawn spawn = spawnEnemies[i];

			if (spawn == null)
			{
				continue;
			}

			if (!IgCombat.CheckSpawnUnit(spawn))
			{
				continue;
			}

			IgCoord end = FindSpawnPoint(new IgCoord(IgSingletonMonoBehaviour<IgGrid>.i.RemapToCellId(spawn.position)));

			if (!end.isValid)
			{
				continue;
			}

			spawn.transform.position = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(end);
			IgUnit enemy = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn);

			if (enemy == null)
			{
				continue;
			}

			if (noAP)
			{
				enemy.SetupActionPoints(0);
			}

			IgUtils.ArrayAppend(ref res, enemy);
		}
		return res;
	}

	protected IEnumerator MoveUnitRoute(IgUnit unit, bool skip)
	{
		return MoveUnitRoute(unit, skip, false);
	}

	/// <summary>
	/// Walks the unit along its personal route, one point at a time, waiting for each leg. With
	/// dontSpendAP, the static pathBuildIgnoreStepCost flag is on only around BuildPath and
	/// FollowPath. With skip, the unit jumps straight to the last point. A null route or point list
	/// does nothing.
	/// </summary>
	protected IEnumerator MoveUnitRoute(IgUnit unit, bool skip, bool dontSpendAP)
	{
		if (unit.personalRoute == null)
		{
			yield break;
		}
		if (unit.personalRoute.Points == null)
		{
			yield break;
		}

		if (!skip)
		{
			foreach (var p in unit.personalRoute.Points)
			{
				int destination = IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexAt(p);
				IgCombat.PathDetails path = new IgCombat.PathDetails();

				if(dontSpendAP)
					IgCombat.pathBuildIgnoreStepCost = true;

				IgSingletonMonoBehaviour<IgCombat>.i.BuildPath(unit, destination, path);
				IgCombat.FollowPath(unit, path, dontSpendAP);
				IgCombat.pathBuildIgnoreStepCost = false;

				yield return WaitUnitBusy(unit);
			}
		}
		else if (unit.personalRoute.Points.Length > 0)
		{
			int destination = IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexAt(unit.personalRoute.Points[unit.personalRoute.Points.Length - 1]);
			unit.SetupPositionCoord(IgSingletonMonoBehaviour<IgGrid>.i[destination].coord);
		}
	}

	protected static IEnumerator OpenDoorCutscene(IgDoor door)
	{
		using (new Cutscene(true))
		{
			yield return OpenDoor(door);
		}
	}

	/// <summary>
	/// Unlocks the door to open it and locks it again once open, so it stays open and locked.
	/// </summary>
	protected static IEnumerator OpenDoor(IgDoor door)
	{
		door.Unlock();
		door.Open();

		yield return WaitDoorIsOpen(door);

		door.Lock();
	}

	/// <summary>
	/// Unlocks, closes, waits out the animation and locks again.
	/// </summary>
	protected static IEnumerator CloseDoor(IgDoor door)
	{
		door.Unlock();
		door.Close();

		while (door.IsAnimationing)
		{
			yield return null;
		}

		door.Lock();
	}

	/// <summary>
	/// Same test as IsLastEnemyDied, limited to one squad.
	/// </summary>
	public static bool IsLastSquadEnemyDied(IgUnit u, string squad)
	{
		return u.originalSide == IgUnit.Side.Team2 && u.squad == squad && AllSquadEnemiesIsDead(squad);
	}

	public static bool AllSquadEnemiesIsDead(string squad)
	{
		return !IgUnit.units.Any(u => u.originalSide == IgUnit.Side.Team2 && u.visualAlive && u.squad == squad);
	}

	/// <summary>
	/// True if any Team1-origin unit is completelyDead; null entries are skipped.
	/// </summary>
	public static bool IsCompletelyDead()
	{
		foreach (IgUnit u in IgUnit.units)
		{
			if (u == null)
			{
				continue;
			}

			if (u.originalSide != IgUnit.Side.Team1)
			{
				continue;
			}

			if (u.completelyDead)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// False as soon as one Team1-origin unit is not alive; true when there are none.
	/// </summary>
	public static bool IsTeamAlive()
	{
		foreach (IgUnit u in IgUnit.units)
		{
			if (u == null)
			{
				continue;
			}

			if (u.originalSide != IgUnit.Side.Team1)
			{
				continue;
			}

			if (!u.alive)
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Every Team1-origin unit must be alive and pass the waypoint check; one dead unit gives
	/// false.
	/// </summary>
	public static bool IsFullTeamAtWaypoint(IgWaypoint wp)
	{
		foreach (IgUnit u in IgUnit.units)
		{
			if (u == null)
			{
				continue;
			}

			if (u.originalSide != IgUnit.Side.Team1)
			{
				continue;
			}

			if (!u.alive)
			{
				return false;
			}

			if (!wp.CheckUnit(u))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Saved turn-wait state for AutoNextTurn; OnDestroy reads waitingForTurnStart to decide
	/// whether to unsubscribe.
	/// </summary>
	[Serialize]
	bool waitingForTurnStart;
	[Serialize]
	IgUnit.Side waitingForTurnStartSide;

	/// <summary>
	/// Records the current side, subscribes once to TurnStartEvent, asks for the next turn and
	/// waits until a turn starts on a different side. The flag prevents a second subscription when
	/// this is called again while still waiting.
	/// </summary>
	protected IEnumerator AutoNextTurn()
	{
		waitingForTurnStartSide = IgSingletonMonoBehaviour<IgCombat>.i.side;

		if (!waitingForTurnStart)
		{
			waitingForTurnStart = true;
			IgSingletonMonoBehaviour<IgGame>.instance.TurnStartEvent += OnWaitStartTurn;
		}

		IgSingletonMonoBehaviour<IgGame>.i.OnNextTurn();

		while (waitingForTurnStart)
		{
			yield return null;
		}
	}

	/// <summary>
	/// Ignores turn starts that keep the recorded side; the first start on another side ends the
	/// wait and unsubscribes.
	/// </summary>
	void OnWaitStartTurn(IgUnit.Side s)
	{
		if (waitingForTurnStartSide == IgSingletonMonoBehaviour<IgCombat>.i.side)
		{
			return;
		}

		waitingForTurnStart = false;
		IgSingletonMonoBehaviour<IgGame>.instance.TurnStartEvent -= OnWaitStartTurn;
	}

	/// <summary>
	/// Applies the mission's saved character state for the unit's statId when there is one; without
	/// mission params or a state, the unit is returned as spawned.
	/// </summary>
	protected static IgUnit SpawnTeamUnit(IgSpawn spawn)
	{
		var u = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn);
		
		if (u == null)
		{
			return null;
		}
		
		if (IgSingletonMonoBehaviour<IgGame>.i.missionParams == null || IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission == null)
		{
			return u;
		}
		
		var cs = IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission.GetTeamCharacterState(u.statId);
		
		if (cs == null)
		{
			return u;
		}
		
		u.SetMissionCharacterState(cs);
		return u;
	}

	/// <summary>
	/// Only stores the task for ShowChallengesPanel; unlike ShowTask, it does not update the UI.
	/// </summary>
	protected void SetChallengesPanelTask([LocalizationTag("TaskName")] IgLocalizationTag taskTag)
	{
		currentTask = taskTag;
		currentTaskTapAction = null;
	}

	protected void SetChallengesPanelTask([LocalizationTag("TaskName")] IgLocalizationTag taskTag, string onTap)
	{
		currentTask = taskTag;
		currentTaskTapAction = onTap;
	}

	/// <summary>
	/// Fills up to three panel slots: the current task first, if there is one, then current
	/// challenges the manager marks currentManaged. Only the task slot gets a tap action.
	/// challengesInfo holds each challenge at its slot and leaves the task slot null. With no
	/// entries the panel is dismissed; otherwise challenges already complete or failed are marked
	/// at once. Example: a task plus two managed challenges fill slots 0, 1 and 2.
	/// </summary>
	protected void ShowChallengesPanel()
	{
		var tasks = new IgLocalizationTag[IgPlayerProfile.CURRENT_CHALLENGES_NUM];

		challengesInfo = new IgChallengeInfo[IgPlayerProfile.CURRENT_CHALLENGES_NUM];

		for (int i = 0; i < IgPlayerProfile.CURRENT_CHALLENGES_NUM; ++i)
		{
			challengesInfo[i] = null;
		}

		int n = 0;

		Action t = null;

		if (!currentTask.IsEmpty())
		{
			tasks[n] = currentTask;
			t = TaskTapActionLauncher;
			++n;
		}

		// Stops at three slots even when CURRENT_CHALLENGES_NUM is larger.
		for (int i = 0; i < IgPlayerProfile.CURRENT_CHALLENGES_NUM && n < 3; ++i)
		{
			var c = IgSingletonClassic<IgPlayerProfile>.i.GetCurrentChallenge(i);

			if (c == null)
			{
				continue;
			}

			var inf = IgSingletonClassic<IgChallengesManager>.instance.GetChallengeInfo(c.id);

			if(inf == null)
				continue;

			if(!inf.currentManaged)
				continue;

            tasks[n] = inf.name;
			challengesInfo[n] = inf;
			++n;
		}

		if (n == 0)
		{
			IgSingletonMonoBehaviour<IgCombatUI>.i.TaskPanel.Dismiss();
			return;
		}

		IgSingletonMonoBehaviour<IgCombatUI>.i.SetTaskChallenges(tasks, t);

		for (int i = 0; i < IgPlayerProfile.CURRENT_CHALLENGES_NUM; ++i)
		{
			if (challengesInfo[i] == null)
			{
				continue;
			}

			if (challengesInfo[i].complete)
			{
				IgSingletonMonoBehaviour<IgCombatUI>.i.SetTaskChallengeComplete(i, true);
			}
			else if (challengesInfo[i].failed)
			{
				IgSingletonMonoBehaviour<IgCombatUI>.i.SetTaskChallengeFailed(i);
			}
		}
	}

	/// <summary>
	/// Slot 0 holds the current task when one is set, so that is the slot marked complete.
	/// </summary>
	protected void ChallengeTaskComplete()
	{
		if(!IgSingletonMonoBehaviour<IgCombatUI>.isInstantiated)
			return;

		if(currentTask.IsEmpty())
			return;

		IgSingletonMonoBehaviour<IgCombatUI>.i.SetTaskChallengeComplete(0, false);
	}

	/// <summary>
	/// Marks the slot holding this challenge; ignores challenges not on the panel and does nothing
	/// if the UI is missing.
	/// </summary>
	void OnChallengeComplete(IgChallengeInfo info)
	{
		if (info == null)
		{
			return;
		}

		if (challengesInfo == null)
		{
			return;
		}

		int i = Array.FindIndex(challengesInfo, x => x != null && x.id == info.id);

		if (i < 0)
		{
			return;
		}

		if(!IgSingletonMonoBehaviour<IgCombatUI>.isInstantiated)
			return;

		IgSingletonMonoBehaviour<IgCombatUI>.i.SetTaskChallengeComplete(i, false);
	}

	void OnChallengeFailed(IgChallengeInfo info)
	{
		if (info == null)
		{
			return;
		}

		if (challengesInfo == null)
		{
			return;
		}

		int i = Array.FindIndex(challengesInfo, x => x != null && x.id == info.id);

		if (i < 0)
		{
			return;
		}

		if(!IgSingletonMonoBehaviour<IgCombatUI>.isInstantiated)
			return;

		IgSingletonMonoBehaviour<IgCombatUI>.i.SetTaskChallengeFailed(i);
	}

	protected static IgUnit FindTeamUnit(string statId)
	{
		foreach (var i in IgSingletonMonoBehaviour<IgCombat>.instance.playerTeam)
		{
			if (i.statId == statId)
			{
				return i;
			}
		}

		return null;
	}

	/// <summary>
	/// On Team1's turn, a UnitInCell event passes the unit's new cell to UpdateSpawnParameters, and
	/// the map indications are refreshed when that reports a change.
	/// </summary>
	protected virtual void OnBlockSpawnCell(IgGameEvent evt)
	{
		if (psps == null || psps.Length == 0)
		{
			return;
		}
		
		if (IgSingletonMonoBehaviour<IgCombat>.instance.side != IgUnit.Side.Team1)
		{
			return;
		}

		IgGameEvent.UnitInCell e = evt as IgGameEvent.UnitInCell;

		if (e == null)
		{
			return;
		}

		var res = IgAutoSpawn.UpdateSpawnParameters(ref psps, new[] { e.newCell });

		if (!res)
		{
			return;
		}

		IgSingletonMonoBehaviour<IgGame>.i.UpdateSpawnIndications(psps);
	}

	protected void ClearSpawns()
	{
		psps = null;
		IgSingletonMonoBehaviour<IgGame>.i.UpdateSpawnIndications(psps);
	}

	/// <summary>
	/// Moves the spawn object to its prepared end cell and spawns there. Returns null for a null
	/// preparation, an invalid end cell or a failed spawn. clearAP leaves the new unit with zero
	/// action points.
	/// </summary>
	protected static IgUnit SafePreparedSpawn(IgAutoSpawn.PreparedSpawn pars, bool clearAP = false)
	{
		if (pars == null)
		{
			return null;
		}

		IgSpawn spawn = pars.spars.parentSpawn;
		IgCoord end = pars.endPoint;

		if (!end.isValid)
		{
			return null;
		}

		spawn.transform.position = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(end);
		IgUnit enemy = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn);

		if (enemy == null)
		{
			return null;
		}

		if (clearAP)
		{
			enemy.SetupActionPoints(0);
		}

		return enemy;
	}

	/// <summary>
	/// Spawns every prepared entry, then clears the list and its indications.
	/// </summary>
	protected void SafePreparedSpawns(bool clearAP)
	{
		if (psps != null)
		{
			foreach (var psp in psps)
			{
				SafePreparedSpawn(psp, clearAP);
			}
		}

		ClearSpawns();
	}

	/// <summary>
	/// True if any non-null spawn has a difficulty that does not exceed the mission's.
	/// </summary>
	protected bool HasSpawnsToCreate(IgSpawn[] spawns)
	{
		if (spawns == null)
		{
			return false;
		}

		for (int i = 0; i < spawns.Length; ++i)
		{
			var spawn = spawns[i];

			if (spawn == null)
			{
				continue;
			}
			
			if (spawn.difficulty > IgSingletonMonoBehaviour<IgGame>.i.missionParams.difficulty)
			{
				continue;
			}

			return true;
		}

		return false;
	}

	/// <summary>
	/// Keeps one slot per input spawn; null spawns and those above the mission difficulty stay
	/// null. Each end point is the cell nearest the spawn that holds no unit and is not an end
	/// point already chosen by an earlier entry. The indications are then shown on the map and in
	/// the guide dialog.
	/// </summary>
	protected void PrepareSpawns(IgSpawn[] spawns)
	{
		if (spawns == null)
		{
			ClearSpawns();
			return;
		}

		psps = new IgAutoSpawn.PreparedSpawn[spawns.Length];

		for (int i = 0; i < spawns.Length; ++i)
		{
			var spawn = spawns[i];

			if (spawn == null)
			{
				continue;
			}

			if (spawn.difficulty > IgSingletonMonoBehaviour<IgGame>.i.missionParams.difficulty)
			{
				continue;
			}

			psps[i] = new IgAutoSpawn.PreparedSpawn();
			psps[i].spars = spawn.GetSpawnParameters();
			psps[i].spars.parentSpawn = spawn;
			psps[i].endPoint = FindSpawnPoint(new IgCoord(IgSingletonMonoBehaviour<IgGrid>.i.RemapToCellId(spawn.position)), c =>
				IgSingletonMonoBehaviour<IgGame>.i.FindUnitInCell(c) != null || psps.Any(p => p != null && c == p.endPoint));
		}

		IgSingletonMonoBehaviour<IgGame>.i.UpdateSpawnIndications(psps);
		IgGuideDialog.ShowSpawnIndications(psps);
	}

	/// <summary>
	/// Groups prepared spawns by door reference and handles the groups in order: an optional camera
	/// move to the spawner, the door opened and its animation awaited, the group spawned, then the
	/// door closed and locked. With no groups it falls back to SpawnSimple without a door.
	/// </summary>
	protected IEnumerator SpawnWithDoors(IgAutoSpawn.PreparedSpawn[] psp, bool lookat)
	{
		//dublicated spawns
		if (psp == null || psp.Length == 0)
		{
			yield break;
		}

		IgAutoSpawn.UpdateSpawnParametersDublicate(ref psp);

		//classed spawns
		var classer = IgUtils.ArrayClasserResult(psp, arg => arg.spars.parentAutoSpawn.spawnDoorReference);

		if (classer == null || classer.Count == 0)
		{
			yield return SpawnSimple(psp, null);
			yield break;
		}

		//waterfall
		for (int i = 0; i < classer.Count; ++i)
		{
			// classer[i] lists indexes into psp; the door of the first one stands for the whole
			// group.
			IgDoor door = psp[classer[i][0]].spars.parentAutoSpawn.spawnDoorReference;

			//look at door
			if (lookat && door != null && door.animation != null)
			{
				IgCameraCombine t = new IgCameraLookAt(psp[classer[i][0]].spars.parentAutoSpawn, zoomTime) & new IgCameraZoom(0, zoomTime);

				IgCameraThread tr = IgSingletonMonoBehaviour<IgCamera>.i.AddThread(t);
				yield return tr;
			}

			//open door
			if (door != null)
			{
				door.Unlock();
				door.Open();

				yield return null;

				while (door.IsAnimationing)
				{
					yield return null;
				}
			}
			else
			{
				yield return null;
			}

			//spawn animation
			yield return IgAutoSpawn.SpawnCoroutine(psp, SpawnSimpleAnimation, false, classer[i]);

			//close door
			if (door != null)
			{
				door.Close();

				yield return null;

				while (door.IsAnimationing)
				{
					yield return null;
				}

				door.Lock();
			}

			yield return null;
		}
	}

	protected IEnumerator SpawnSimple(IgAutoSpawn.PreparedSpawn[] psp, IgDoor door)
	{
		//dublicated spawns
		if (psp == null || psp.Length == 0)
		{
			yield break;
		}

		IgAutoSpawn.UpdateSpawnParametersDublicate(ref psp);

		//open door
		if (door != null)
		{
			door.Unlock();
			door.Open();

			yield return null;

			while (door.IsAnimationing)
			{
				yield return null;
			}
		}
		else
		{
			yield return null;
		}

		//spawn animation
		yield return IgAutoSpawn.SpawnCoroutine(psp, SpawnSimpleAnimation);

		//close door
		if (door != null)
		{
			door.Close();

			yield return null;

			while (door.IsAnimationing)
			{
				yield return null;
			}

			door.Lock();
		}

		yield return null;
	}

	/// <summary>
	/// After walking in, the unit is queued to face the spawner's local Y rotation.
	/// </summary>
	protected virtual IEnumerator SpawnSimpleAnimation(IgAutoSpawn asp, IgUnit u, IgCoord ep)
	{
		yield return DefaultSpawnAnimation2(u, ep, true);
		u.taskQueue.AddTask(new IgAiTaskFaceTo(u, asp.gameObject.transform.localRotation.eulerAngles.y, false));
	}

	/// <summary>
	/// Repeats the primary skill on the target while it lives and TryUseSkill succeeds, waiting for
	/// the unit between uses.
	/// </summary>
	protected IEnumerator FullAttack(IgUnit unit, IgUnit target)
	{
		while (target.alive && IgSingletonMonoBehaviour<IgCombat>.i.TryUseSkill(unit.parms.primary, target))
		{
			yield return WaitUnitBusy(unit);
		}
	}

	public virtual string GetMissionVariant()
	{
		return null;
	}

	/// <summary>
	/// Creates one world skill instance per cell and places it as a drop object, activating each
	/// one if asked; null or empty cells give null.
	/// </summary>
	protected IgCombat.DropObject[] CreateDropObjects(IgCoord[] cells, string skillName, bool activate)
	{
		if (cells == null || cells.Length == 0)
		{
			return null;
		}

		var skill = IgSingletonClassic<IgDatabase>.i.FindSkill(skillName);
		var drops = new IgCombat.DropObject[cells.Length];

		for (int i = 0; i < cells.Length; ++i)
		{
			var s = IgSkill.CreateSkill(skill, IgSkill.Type.World);
			s.CalculateParametersFull();
			drops[i] = IgSingletonMonoBehaviour<IgCombat>.i.AddDropObject(s, cells[i]);

			if (activate)
			{
				drops[i].Activate(true);
			}
		}

		return drops;
	}

	/// <summary>
	/// Lets the AI act for this one unit. The caller's pauseByMission hold is lifted while the unit
	/// acts and put back once the callback reports it finished.
	/// </summary>
	public static IEnumerator SpawnAIAction(IgUnit u, object locker)
	{
		bool finished = false;

		IgSingletonMonoBehaviour<IgAi>.i.SetFixedExecuteUnit(u, delegate()
		{
			finished = true;
		});

		IgSingletonMonoBehaviour<IgGame>.i.pauseByMission -= locker;

		while (!finished)
		{
			yield return null;
		}

		IgSingletonMonoBehaviour<IgGame>.i.pauseByMission += locker;
		IgSingletonMonoBehaviour<IgAi>.i.SetFixedExecuteUnit(null, null);
	}

	public virtual int NumberEnabledChallenges()
	{
		return IgPlayerProfile.CURRENT_CHALLENGES_NUM;
	}

	/// <summary>
	/// Offers the special reward for gem n if the profile can still earn it for this mission; the
	/// gem is granted in the callback.
	/// </summary>
	public static void SpecialMissionAward(int n)
	{
		if (IgSingletonMonoBehaviour<IgGame>.i.missionParams == null)
			return;

		if (IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission == null)
			return;

		if (!IgSingletonClassic<IgPlayerProfile>.i.CanGetMissionGem(IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission.ident, n))
			return;

		var prc = IgCurrencyConverter.GetSpecialRewardSkirmishPrice();

		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowSpecialReward(IgSpecialReward.GetCurrencyTag(prc.curr), prc.price, delegate()
		{
			IgSingletonClassic<IgPlayerProfile>.i.GetMissionGem(IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission.ident, n);
		}, true);
	}

	/// <summary>
	/// Does nothing once the spawn list reports the mission finished. Otherwise loss is tested
	/// before win, so if both hold the result is defeat; on a win, onWin runs before
	/// VictoryMissionEnd.
	/// </summary>
	void CheckFinalSkirmish(IgSpawnList spawnList, Func<bool> isLost, Func<bool> isWin, Action onWin)
	{
		if (spawnList.IsMissionFinished())
		{
			return;
		}

		if (isLost())
		{
			spawnList.FinishMission();
			DefeatMissionEnd();
		}
		else if (isWin())
		{
			spawnList.FinishMission();

			if (onWin != null)
			{
				onWin();
			}

			VictoryMissionEnd();
		}
	}

	/// <summary>
	/// Won when the final wave is reached and cleared; the win also offers special gem 2.
	/// </summary>
	protected void CheckFinalSkirmishRounds(IgSpawnList spawnList)
	{
		if (!combatWasStarted)
		{
			return;
		}

		CheckFinalSkirmish(spawnList, AllAlliesIsDead, () =>
		{
			return spawnList.IsFinalWave() && spawnList.CheckEndWave();
		}
		, () =>
		{
			SpecialMissionAward(2);
		}
		);
	}

	protected void CheckFinalSkirmishAssault(IgSpawnList spawnList)
	{
		if (!combatWasStarted)
		{
			return;
		}

		CheckFinalSkirmish(spawnList, AllAlliesIsDead, AllEnemiesIsDead, () =>
		{
			ChallengeTaskComplete();
		}
		);
	}

	/// <summary>
	/// Also lost when any ally is completely dead; won when every ally stands alive in the
	/// destination zone.
	/// </summary>
	protected void CheckFinalSkirmishBreakThrough(IgSpawnList spawnList, IgWaypoint destination)
	{
		if (!combatWasStarted)
		{
			return;
		}

		CheckFinalSkirmish(spawnList, () => AllAlliesIsDead() || IsCompletelyDead(), () =>
		{
			return AllAlliesInZone(destination.zone);
		}, () =>
		{
			ChallengeTaskComplete();
			destination.Deactivate();
		}
		);
	}

	protected void CheckFinalSkirmishHeadHunter(IgSpawnList spawnList, IgUnit[] targets)
	{
		if (!combatWasStarted)
		{
			return;
		}

		CheckFinalSkirmish(spawnList, AllAlliesIsDead, () =>
		{
			return targets.All(u => u.dead);
		}
		, () =>
		{
			ChallengeTaskComplete();
		}
		);
	}

	protected void CheckFinalSkirmishSabotage(IgSpawnList spawnList, IgSwitch[] terminals)
	{
		if (!combatWasStarted)
		{
			return;
		}

		CheckFinalSkirmish(spawnList, AllAlliesIsDead, () =>
		{
			return terminals.All(u => u.state);
		}
		, () =>
		{
			ChallengeTaskComplete();
		}
		);
	}

	/// <summary>
	/// Every player-team unit must be of Team1 origin, alive and inside the zone.
	/// </summary>
	static bool AllAlliesInZone(IgZone zone)
	{
		return IgSingletonMonoBehaviour<IgCombat>.instance.playerTeam.All(u => u.originalSide == IgUnit.Side.Team1 && u.alive && zone.Check(u.coord));
	}

	/// <summary>
	/// Activates the marker object, waits half a second, shows it with LookAtTarget, then hides it
	/// again.
	/// </summary>
	protected static IEnumerator ShowStartEnemies(GameObject enemiesPoint)
	{
		enemiesPoint.SetActiveRecursivelySafe(true);
		yield return Wait(0.5f);
		yield return LookAtTarget(enemiesPoint);
		enemiesPoint.SetActiveRecursivelySafe(false);
	}

	/// <summary>
	/// Restores the base UI state without showing the task again, since ShowChallengesPanel puts it
	/// in slot 0, and shows the wave counter capped at the number of waves.
	/// </summary>
	protected void OnDeserializeSkirmish(IgSpawnList spawnList)
	{
		OnDeserializedImpl(false);
		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowCounterPanelSkirmish(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.SetCounterPanelSkirmish(Mathf.Min(spawnList.GetCurrentWave(), spawnList.WavesNumber()));
		ShowChallengesPanel();
	}

	/// <summary>
	/// Returns null for a null prefab. When animate is set, each Animation in the children plays
	/// its activate clip if it has one, and its default clip otherwise.
	/// </summary>
	protected static GameObject CreatePrefabArrowObject(GameObject parent, Vector3 pos, bool animate, GameObject prefab)
	{
		if (prefab == null)
		{
			return null;
		}
		
		GameObject go = parent.AddChild(prefab.transform);
		go.transform.position = pos;

		if (animate)
		{
			foreach (var i in go.GetComponentsInChildren<Animation>(true))
			{
				if (i["activate"] != null)
				{
					i.Play("activate");
				}
				else
				{
					i.Play();
				}
			}
		}

		return go;
	}

	/// <summary>
	/// Places one marker per point under this object, runs the camera over the points, then
	/// destroys the markers; with no points nothing happens.
	/// </summary>
	protected IEnumerator ShowTargetPoints(Vector3[] points, GameObject prefab, float maxRadius, float waitTime, float zoom)
	{
		if (points.Length == 0)
		{
			yield break;
		}

		List<GameObject> prefabs = new List<GameObject>();

		foreach (var point in points)
		{
			prefabs.Add(CreatePrefabArrowObject(gameObject, point, true, prefab));
		}

		yield return IgCameraUtils.ShowGroupPoints(points, maxRadius, waitTime, zoom);

		foreach (var i in prefabs)
		{
			if (i != null)
			{
				Destroy(i);
			}
		}
	}

	/// <summary>
	/// Only living units are shown, at their Actions anchor.
	/// </summary>
	protected IEnumerator ShowTargetUnits(IgUnit[] units, GameObject prefab, float maxRadius = 3f, float waitTime = 1f, float zoom = 0f)
	{
		List<Vector3> points = new List<Vector3>();

		foreach (var i in units)
		{
			if (i.alive)
			{
				points.Add(i.GetAnchorPosition(IgUnitResources.Anchor.Actions));
			}
		}

		return ShowTargetPoints(points.ToArray(), prefab, maxRadius, waitTime, zoom);
	}

	/// <summary>
	/// Only inactive terminals are shown, at their grid-aligned locator, and each is revealed for
	/// the duration; every terminal is reset afterwards.
	/// </summary>
	protected IEnumerator ShowTargetTerminals(IgSwitch[] terminals, GameObject prefab, float maxRadius = 3f, float waitTime = 1f, float zoom = 0f)
	{
		List<Vector3> points = new List<Vector3>();

		foreach (var i in terminals)
		{
			if (!i.state)
			{
				Vector3 p = i.locator.transform.position;
				IgSingletonMonoBehaviour<IgGrid>.i.AlignPoint(ref p);
				points.Add(p);
				i.TemporaryShow(true);
			}
		}

		yield return ShowTargetPoints(points.ToArray(), prefab, maxRadius, waitTime, zoom);

		foreach (var i in terminals)
		{
			i.TemporaryShow(false);
		}
	}

	/// <summary>
	/// Breadth-first walk over axis neighbours, starting at the leader's cell and passing through
	/// cells that hold living Team2 units. onReach is called once for each unit joined to the
	/// leader by such a chain, nearest first. When several units share a cell, only the first one
	/// found is kept.
	/// </summary>
	protected static void CheckReachLeader(IgUnit leader, Action<IgUnit> onReach)
	{
		Dictionary<IgCoord, IgUnit> check = new Dictionary<IgCoord, IgUnit>();

		foreach (var i in IgUnit.units)
		{
			if (!i.alive)
			{
				continue;
			}

			if (i.side != IgUnit.Side.Team2)
			{
				continue;
			}

			if (i == leader)
			{
				continue;
			}

			if (!check.ContainsKey(i.coord))
			{
				check.Add(i.coord, i);
			}
		}

		List<IgCoord> done = new List<IgCoord>();
		done.Add(leader.coord);

		for (int i = 0; i < done.Count; ++i)
		{
			IgCoord c = done[i];

			for (int s = 0; s < IgUtils.axisSides.Length; ++s)
			{
				IgCoord n = c.NeighbourCoord(IgUtils.axisSides[s]);
				if (check.ContainsKey(n))
				{
					onReach(check[n]);
					check.Remove(n);
					done.Add(n);
				}
			}
		}
	}
}
