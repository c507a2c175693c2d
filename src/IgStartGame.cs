/*
 * Runs the game's startup sequence. Awake locks FPS control, and Start creates the classic
 * singletons, requests an update and launches GameStart. GameStart waits for the redirect UUID
 * request and the Google Play login, then sends the install event. It then creates the message box
 * and the loading UI and hands off to LoadingResources. LoadingResources waits in turn for the OBB
 * download, Update's frame countdown, resource readiness and any update notes, then shows the
 * continue dialog or loads the saved game or main menu. The pressed and need_restore_loading_ui
 * flags carry state from these steps to the dialog buttons and the loading UI.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class IgStartGame : MonoBehaviour {
	/// <summary>
	/// Lets the loading UI poll the downloader's static OBB fetch progress; it reports done only
	/// when the fetch state is Success.
	/// </summary>
	private class IgFetchOBBProgress : IgProgress {
		// API //
		public float progress { get { return GooglePlayDownloader.fetchOBBProgress; } }
		public bool isDone { get { return GooglePlayDownloader.fetchOBBState == GooglePlayDownloader.FetchOBBState.Success; } }
	}

	/// <summary>
	/// Share of the loading bar given to resource initialization; resource progress is mapped into
	/// 0..0.7, and 0.7 becomes the starting progress passed to the later scene load.
	/// </summary>
	private const float resourcesProgressPart = 0.7f;

	public UIPanel dialog;
	public AudioSource sound;
	public GameObject loadingUIPrefab;
	public GameObject messageBoxPrefab;

	/// <summary>
	/// Set by the first OnMainMenu or OnContinue, so further taps during the 0.5 s delay schedule
	/// nothing more.
	/// </summary>
	private bool pressed;
	private float initialLoadingProgress;
	/// <summary>
	/// Becomes true when ShowUpdateInfo hides the loading UI, telling LoadingResources to bring it
	/// back before loading and not to dismiss it again.
	/// </summary>
	private bool need_restore_loading_ui;

	/// <summary>
	/// Counted down once per Update call; LoadingResources waits for zero, so resource
	/// initialization starts no earlier than the fourth Update frame.
	/// </summary>
	private int startCounter = 4;

	private void Awake() {
		// The lock is held with this component as owner and released in OnDestroy.
		IgSingletonClassic<IgGameOptions>.i.lockControlFPS.Lock(this);
		IgApp.SkipLoadResources();
	}

	private void OnDestroy() {
		IgSingletonClassic<IgGameOptions>.i.lockControlFPS.Unlock(this);
	}

	private void Start() {
		IgSingletonClassic<IgGameOptions>.Instantiate();
		IgSingletonClassic<IgAchievementsManager>.Instantiate();
		IgSingletonClassic<IgPlayerProfile>.Instantiate();
		IgSingletonClassic<IgStats>.Instantiate();
		IgSingletonClassic<IgLocalization>.Instantiate();
		if(IgEnergyManager.isAvailable) {
			IgSingletonClassic<IgEnergyManager>.Instantiate();
		}
		IgSingletonClassic<IgUpdater>.i.Request();
		StartCoroutine(GameStart());
	}

	private void Update() {
		if(startCounter == 0) {
			return;
		}

		// Goes 4, 3, 2, 1, 0 over four frames; after that the first check returns at once.
		startCounter--;
		if(startCounter > 0) {
			return;
		}
	}

	private void CreateLoadingUI() {
		IgSingletonMonoBehaviour<IgLoadingUI>.Create(loadingUIPrefab);
	}

	private void CreateMessageBox() {
		IgSingletonMonoBehaviour<IgMessageBoxDialog>.Create(messageBoxPrefab);
	}

	private System.Collections.IEnumerator GameStart() {
		// The wrapped request is stepped by hand, one Process call per frame, until it reports it
		// is finished.
		var request = new IgCoroutine(IgStatistics.RequestRedirectUUID());
		while(request.Process()) {
			yield return null;
		}

		yield return StartCoroutine(IgGooglePlayGameService.i.LoginOnStart());

		IgStatistics.SendInstallEvent();

		CreateMessageBox();
		CreateLoadingUI();
		IgSingletonMonoBehaviour<IgLoadingUI>.i.SwitchArtMode(true, true);
		yield return StartCoroutine(LoadingResources());
	}

	private void RestartGame() {
		// Offered only for OBB errors when bundles are used; it removes the OBB and reruns the
		// whole loading coroutine.
		GooglePlayDownloader.RemoveOBB(true);
		StartCoroutine(LoadingResources());
	}

	private System.Collections.IEnumerator LoadingResources() {
		IgApp.i.InitResources();
		if(IgSingletonClassic<IgResources>.i.useBundles) {
			IgSingletonMonoBehaviour<IgLoadingUI>.i.SetProgressVisible();
		}

		bool showBundleLoading = false;
		while(!IgSingletonClassic<IgResources>.i.isObbLoaded) {
			var state = GooglePlayDownloader.fetchOBBState;
			// The download panel is set up once, when the state first leaves None without being
			// Success; after that, the button label and state text are refreshed every frame.
			if(!showBundleLoading && state != GooglePlayDownloader.FetchOBBState.None && state != GooglePlayDownloader.FetchOBBState.Success) {
				showBundleLoading = true;
				IgSingletonMonoBehaviour<IgLoadingUI>.i.ShowBundleLoading(OnBundleLoadingButton);
				IgSingletonMonoBehaviour<IgLoadingUI>.i.Setup(new IgFetchOBBProgress());
			}
			if(showBundleLoading) {
				IgSingletonMonoBehaviour<IgLoadingUI>.i.SetupBundleLoadingButton(IgLoadingUI.BundleLoadingButtonTag(state));
				IgSingletonMonoBehaviour<IgLoadingUI>.i.SetupBundleLoadingState(GooglePlayDownloader.GetStateString());
			}
			yield return null;
		}

		if(showBundleLoading) {
			IgSingletonMonoBehaviour<IgLoadingUI>.i.DismissBundleLoading();
			// Waits for the panel's dismissal to finish so the next progress setup isn't
			// overlapped by it.
			while(IgSingletonMonoBehaviour<IgLoadingUI>.i.IsBundleLoading()) {
				yield return null;
			}
		}

		if(IgSingletonClassic<IgResources>.i.useBundles) {
			IgSingletonMonoBehaviour<IgLoadingUI>.i.Setup();
			IgSingletonMonoBehaviour<IgLoadingUI>.i.SetProgressVisible(true, true);
		}

		while(startCounter != 0) {
			yield return null;
		}

		// Started without yielding so that the progress bar can be attached while this coroutine
		// keeps polling isReady.
		StartCoroutine(ProgressResourcesInitialize());

		while(!IgSingletonClassic<IgResources>.i.isReady) {
			yield return null;
		}

		if(IgSingletonClassic<IgResources>.i.isError) {
			Action restartButton = null;
			// Without bundles or an OBB error, restartButton stays null and the error screen has
			// no restart action.
			if(IgSingletonClassic<IgResources>.i.useBundles && IgSingletonClassic<IgResources>.i.isObbError) {
				restartButton = RestartGame;
			}
			IgSingletonMonoBehaviour<IgLoadingUI>.i.ShowGameDataError(restartButton);
			yield break;
		}

		// Reset before ShowUpdateInfo, which sets it if it has to hide the loading UI to show
		// notes.
		need_restore_loading_ui = false;
		yield return StartCoroutine(ShowUpdateInfo());

		// -1 means there is no game to continue. A positive count shows the choice dialog, 0 loads
		// the saved game directly, and -1 loads the main menu, both starting the bar at
		// initialLoadingProgress (0, or 0.7 if the resource bar was shown).
		int tries = IgGame.CheckCanContinueGame() ? IgGame.GetContinueGameTries() : -1;
		if(tries > 0) {
			if(!need_restore_loading_ui) {
				IgSingletonMonoBehaviour<IgLoadingUI>.i.Dismiss();
			}
			dialog.BringIn();
			RalreVoManager.PlayGUIAudioSource(sound);
		} else {
			if(need_restore_loading_ui) {
				IgSingletonMonoBehaviour<IgLoadingUI>.i.BringIn();
				// The do-while yields at least one frame before IsTransitioning is checked.
				do {
					yield return null;
				} while(IgSingletonMonoBehaviour<IgLoadingUI>.i.panel.IsTransitioning);
			}
			if(tries == 0) {
				string unused_scene;
				string unused_mission;
				IgGame.ContinueGameLoad(initialLoadingProgress, out unused_scene, out unused_mission);
				IgSingletonMonoBehaviour<IgLoadingUI>.i.SetTips();
			} else {
				IgMissionLoader.LoadMainMenuImmediately(initialLoadingProgress);
			}
		}
	}

	/// <summary>
	/// Pauses or resumes an active download and retries a failed one with a fresh progress source;
	/// any other state is ignored.
	/// </summary>
	private void OnBundleLoadingButton() {
		switch(GooglePlayDownloader.fetchOBBState) {
		case GooglePlayDownloader.FetchOBBState.Processing:
			GooglePlayDownloader.PauseDownload(true);
			break;
		case GooglePlayDownloader.FetchOBBState.Paused:
			GooglePlayDownloader.PauseDownload(false);
			break;
		case GooglePlayDownloader.FetchOBBState.Fail:
			GooglePlayDownloader.RetryFetchOBB();
			IgSingletonMonoBehaviour<IgLoadingUI>.i.Setup(new IgFetchOBBProgress());
			break;
		}
	}

	private System.Collections.IEnumerator ProgressResourcesInitialize() {
		// The resource progress bar appears only if initialization takes longer than two seconds.
		yield return new WaitForSeconds(2);
		if(IgSingletonClassic<IgResources>.i.isReady) {
			yield break;
		}

		bool progressSet = false;
		while(!IgSingletonClassic<IgResources>.i.isReady) {
			// Attached at most once, only when the loading UI exists, is active, is not
			// transitioning and a progress object is available.
			if(!progressSet && IgSingletonMonoBehaviour<IgLoadingUI>.isInstantiated && IgSingletonMonoBehaviour<IgLoadingUI>.i.isActive && !IgSingletonMonoBehaviour<IgLoadingUI>.i.isTransition) {
				var progress = IgSingletonClassic<IgResources>.i.loadingProgress;
				if(progress != null) {
					progressSet = true;
					IgSingletonMonoBehaviour<IgLoadingUI>.i.Setup(new IgProgressRange(progress, 0, resourcesProgressPart));
					initialLoadingProgress = resourcesProgressPart;
				}
			}
			yield return null;
		}
	}

	public void OnMainMenu() {
		if(!pressed) {
			pressed = true;
			// Invoke looks the method up by name, so renaming MainMenu or Continue breaks these
			// calls silently.
			Invoke("MainMenu", 0.5f);
		}
	}
	private void MainMenu() {
		dialog.Dismiss();
		// The handler is added before BringIn, so loading starts only once the loading UI has
		// fully come in.
		IgSingletonMonoBehaviour<IgLoadingUI>.i.onBroughtIn += () => {
			IgGame.SuccessTryContinueGame();
			IgGame.ClearContinueGame();

			IgMissionLoader.LoadMainMenuImmediately();
		};
		IgSingletonMonoBehaviour<IgLoadingUI>.i.BringIn();
	}

	public void OnContinue() {
		if(!pressed) {
			pressed = true;
			Invoke("Continue", 0.5f);
		}
	}
	private void Continue() {
		dialog.Dismiss();
		IgSingletonMonoBehaviour<IgLoadingUI>.i.onBroughtIn += () => {
			string unused_scene;
			string unused_mission;
			// Unlike the direct continue path, this load starts the progress bar from 0.
			IgGame.ContinueGameLoad(0, out unused_scene, out unused_mission);
			IgSingletonMonoBehaviour<IgLoadingUI>.i.SetTips();
		};
		IgSingletonMonoBehaviour<IgLoadingUI>.i.BringIn();
	}

	private System.Collections.IEnumerator ShowUpdateInfo() {
		string[] ids = null;
		foreach(IgMessageBoxDialog.Information nfo in IgSingletonMonoBehaviour<IgMessageBoxDialog>.i.informations) {
			string id = nfo.id;
			// Ids like UPD_1_2 become "1.2" before parsing. A note is kept only if its version is
			// above the profile's start version and no higher than the current bundle version.
			if(id.StartsWith("UPD_", StringComparison.InvariantCultureIgnoreCase)) {
				int ver = -1;
				if(IgApp.ParseBundleVersion(id.Substring("UPD_".Length).Replace('_', '.'), ref ver) &&  ver > IgSingletonClassic<IgPlayerProfile>.i.bundleVersionAtStart && ver <= IgApp.bundleVersionNumber) {
					IgUtils.ArrayAppend(ref ids, nfo.id);
				}
			}
		}
		if(ids != null) {
			if(!need_restore_loading_ui) {
				IgSingletonMonoBehaviour<IgLoadingUI>.i.Dismiss();
				need_restore_loading_ui = true;
			}
			// Waits for any message box already on screen, then shows all kept notes together and
			// waits for their close callback.
			while(IgMessageBoxDialog.instance.IsShow) {
				yield return null;
			}
			bool cont = false;
			IgMessageBoxDialog.instance.ShowInfoRegim(() => {
				cont = true;
			}, ids);
			while(!cont) {
				yield return null;
			}
		}
	}
}
