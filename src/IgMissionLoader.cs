/*
 * Switches scenes between missions and the main menu. Mission parameters live in a static field
 * that survives scene loads. LoadMission checks and stores them, saves profile, stats and
 * achievements, then shows the loading UI with tips. A handler registered on onBroughtIn starts
 * LockAndLoad once the loading UI is shown. LockAndLoad waits for EZAnimator animations, destroys
 * root scene objects other than persistent managers and cameras, refreshes data files when heading
 * to the main menu, and starts the async load. FetchMissionParameters gives a game the stored
 * parameters, or builds debug ones from the loaded scene.
 */
using System;
using System.Collections;
using System.Linq;

using UnityEngine;

public class IgMissionLoader
{
    private const string MainMenuScene = "MainMenu_end_version";

    public static void LoadMission(IgMissionParameters p)
    {
		IgDebug.Timer ("mission").Reset ("LoadMission");

        // ошибки в функции - фатальные ошибки игры, абстрагируемся от них и выбрасываем исключения
        if (p == null)
            throw new ArgumentNullException("p");

        if (p.mission == null)
            throw new ArgumentNullException("p.mission");

        if (p.team == null)
            throw new ArgumentNullException("p.team");

        // Stored before the scene changes so FetchMissionParameters finds them in the next scene.
        parameters = p; 

        // The team is written to the profile only when the mission does not fix it. Empty slots
        // become empty strings so slot positions are kept.
        IgSingletonClassic<IgPlayerProfile>.i.lastMission = p.mission.ident;
        
        // save team to player profile
        if (!p.mission.FixedTeamMode())
            IgSingletonClassic<IgPlayerProfile>.i.team = p.team.Select(x => x != null ? x.statId : string.Empty).ToArray();

        // save game data
        IgSingletonClassic<IgPlayerProfile>.i.Save();
        IgSingletonClassic<IgStats>.i.Save();
        IgSingletonClassic<IgAchievementsManager>.i.Save();

        IgTutorialHacks.ResetAll();

        // Querying tips before loading scene
        IgSingletonMonoBehaviour<IgLoadingUI>.instance.onBroughtIn += () => IgSingletonMonoBehaviour<IgLoadingUI>.instance.StartCoroutine(LockAndLoad(p.mission.scene, p.mission.geometry, p.mission.sound_type, 0));
        // The scene load starts only once the loading UI reports it is shown, so the tips are
        // already visible.
        IgSingletonMonoBehaviour<IgLoadingUI>.instance.BringIn(IgGameTips.GetTipsForStartMission(p));
    }

    public static void LoadMainMenu(IgMissionParameters prms, IgGameState result)
    {
        LoadMainMenu(IgMissionLoader.MainMenuScene, prms, result);
    }
    /// <summary>
    /// Unlike LoadMission, tutorial state is reset only inside the handler, just before loading.
    /// The stored parameters may be null here.
    /// </summary>
    private static void LoadMainMenu(string scene, IgMissionParameters prms, IgGameState result)
    {
		IgDebug.Timer ("menu").Reset ("LoadMainMenu");
        
        IgSingletonClassic<IgPlayerProfile>.i.Save();
        IgSingletonClassic<IgStats>.i.Save();
        IgSingletonClassic<IgAchievementsManager>.i.Save();

        Parameters = prms;

        // Querying tips before loading scene
        IgSingletonMonoBehaviour<IgLoadingUI>.instance.onBroughtIn += () =>
            {
                IgTutorialHacks.ResetAll();

                IgSingletonMonoBehaviour<IgLoadingUI>.instance.StartCoroutine(LockAndLoad(scene, null, IgAudioManager.TypeSound.Menu, 0));
            };

        IgSingletonMonoBehaviour<IgLoadingUI>.instance.BringIn(IgGameTips.GetTipsForMainMenu(prms, result));
    }

    /// <summary>
    /// Skips tips and the onBroughtIn wait; the coroutine starts at once from the given loading
    /// progress.
    /// </summary>
    public static void LoadMainMenuImmediately(float initialLoadingProgress = 0f)
    {
        IgDebug.Timer("menu").Reset("LoadMainMenuImmediately");
        IgGame.SuccessTryContinueGame();
        IgTutorialHacks.ResetAll();
        IgSingletonMonoBehaviour<IgLoadingUI>.instance.StartCoroutine(LockAndLoad(MainMenuScene, null, IgAudioManager.TypeSound.Menu, initialLoadingProgress));
    }


    /// <summary> заполняет уже существующие, либо создает дефолтные параметры для установки миссии в состояние игры</summary>
    /// <param name="game"></param>
    /// <param name="variant">выбранная конфигурация логики</param>
    /// <returns>были ли переданы игре настоящие параметры миссии в реальном случае, или она вынуждена была создать себе тестовую миссию из активного сцены</returns>
    public static bool FetchMissionParameters(IgGame game, string variant)
    {
       
        // дополняем данные состояния игры, которые изначально неизвестны
        bool wasInited = true;
        // Nothing is stored when a scene is started directly. In that case parameters are built
        // from the loaded scene name and variant, using HARD, debugStart and the profile team, or
        // the default team if that is empty. The method then returns false. The built parameters
        // stay stored for later calls.
        if (parameters == null)
        {
            parameters = new IgMissionParameters();
            parameters.mission = IgSingletonClassic<IgDatabase>.i.GetMissionBySceneName(IgSingletonMonoBehaviourAuto<IgApp>.i.loadedLevelName, variant);
            parameters.SetupTeam();
            parameters.difficulty = IgMissionDifficulty.HARD; // указываем сразу сложную, для что не будет показываться выбор и диалоги
            parameters.debugStart = true;

            if (parameters.IsTeamEmpty())
            {
                parameters.SetupDefaultTeam();
            }

            wasInited = false;
        }

        game.SetMissionParameters(parameters);
        return wasInited;
    }
    
    private static IgMissionParameters parameters = null;
    public static IgMissionParameters Parameters
    {
        get { return parameters; }
        set { parameters = value; }
    }
    public static bool ParametersExists { get { return parameters != null; } }
    /// <summary>
    /// Reloads with whatever is stored; LoadMission throws ArgumentNullException if nothing is.
    /// </summary>
    public static void LoadMissionWithDefaultParameters()
    {
        IgMissionLoader.LoadMission(parameters);
    }

    #region implementation

    /// <summary>
    /// Only root objects are considered. Objects are kept if they have the dontDestroyOnLoad tag,
    /// UIManager, RalreVoManager, SaveGameManager or AudioListener, or a Camera anywhere below
    /// them. The rest are gathered first and destroyed after the scan.
    /// </summary>
    private static void DestroyLevelObjects()
    {
        var allTransforms = GameObject.FindSceneObjectsOfType(typeof(Transform));
        if (allTransforms == null) return;

        var legacy = new GameObject[0];

        foreach (var x in allTransforms)
        {
            if (!(x is Transform)) continue;
            var tr = x as Transform;
            var go = tr.gameObject;
            if (tr.parent != null)
            {
                continue;
            }
            if (go == null)
            {
                continue;
            }
            if (go.tag == Util.dontDestroyOnLoadTag)
            {
                continue;
            }
            if (go.GetComponent(typeof(UIManager)) != null)
            {
                continue;
            }
            if (go.GetComponent(typeof(RalreVoManager)) != null)
            {
                continue;
            }
            if (go.GetComponent(typeof(SaveGameManager)) != null)
            {
                continue;
            }
            if (go.GetComponent(typeof(AudioListener)) != null)
            {
                continue;
            }
            if (go.GetComponentInChildren(typeof(Camera)) != null)
            {
                continue;
            }
            IgUtils.ArrayAppend(ref legacy, tr.gameObject);
        }



        foreach (var obj in legacy)
        {
            GameObject.Destroy(obj);
        }
      
    }

    private static IgProgress ClearLevel()
    {
        return new IgAsyncOperationProgress(Resources.UnloadUnusedAssets());
    }

    // Вызывает перезагрузку игровых файлов, если версия сборки была обновлена
    private static void UpdateGameData()
    {
        // Runs only when the updater reports replaced files. The mission id is read before the
        // database reloads, because the mission object belongs to the database and is fetched
        // again by id afterwards.
        if (IgSingletonClassic<IgUpdater>.i.Replace())
        {
            string missionId = null;
            if (parameters != null && parameters.mission != null)
                missionId = parameters.mission.ident;

            // Initialize clears currentLanguage, so the strings reload even for the same language.
            IgSingletonClassic<IgLocalization>.i.Initialize();
            IgSingletonClassic<IgNovell>.i.Initialize();
            IgSingletonClassic<IgDatabase>.i.Load();
            
            // тэгим текущую сохрянку как совместимую с версией базы данных. Если было обновление базы, 
            // загруженный профиль является совместимым с новой базой
            LevelSerializer.LevelData.saveGameVersion = IgUpdater.GetSaveGameVersion();
                        
            IgStatistics.CreateAppSign(); // пересоздаем подпись для сервера на случай обновления игры за текущую сессию
            
            // reassign loaded mission that is managed by database class
            if (parameters != null && missionId != null)
                parameters.mission = IgSingletonClassic<IgDatabase>.i.GetMissionByIdentificator(missionId);
        }
    }

    private static IEnumerator LockAndLoad(string scene, string[] geometry, IgAudioManager.TypeSound sound, float progress)
    {
        // Waits frame by frame until no EZAnimator animations remain, so running UI animations
        // finish before objects are destroyed.
        while(EZAnimator.Exists() && EZAnimator.GetNumAnimations() > 0)
        {
			yield return null;
        }

		DestroyLevelObjects();

        // Data files are refreshed only on the way to the main menu, never between missions.
        if (scene == MainMenuScene)
            UpdateGameData();

        IgProgress loadLevelSequence = IgSingletonMonoBehaviourAuto<IgApp>.i.LoadLevelAsync(scene, geometry, null);
        // The incoming progress value is the loading bar's starting point, for example 0 from
        // LoadMission or a caller's value from LoadMainMenuImmediately.
        IgSingletonMonoBehaviour<IgLoadingUI>.instance.Setup(loadLevelSequence, progress);

        // loading music
        IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.LoadingSceneMusic(loadLevelSequence, sound);
    }

    #endregion
}
