/*
 * Shows the Facebook part of the options screen and keeps it in step with IgFacebookManager. Awake
 * subscribes SetupData to the manager's state-change event, and Start runs it once before wiring
 * the login and PIN buttons. SetupData picks one of three views: a wait state, a PIN-on-site view
 * when a PIN code is present, or the normal logged-in or logged-out view with an optional error
 * message. Button clicks only call into the manager, and the screen is redrawn when the manager
 * raises its event. In mini mode, set by AutoStartLogin, the same state changes also open or hide
 * the share dialog's login panel.
 */
using UnityEngine;
using System.Collections;

public class IgOptionsFacebook : MonoBehaviour
{
	bool wasStarted = false;

	public SpriteText userName;
	[LocalizationField("OptionsFacebookMessage")]
	public IgLocalized message;

	public UIButton loginButton;
	[LocalizationField("OptionsFacebookLogin")]
	public IgLocalized loginText;
	public GameObject wait;
	public Sprite avatar;

	public UIButton urlButton;
	public SpriteText pinText;
	public GameObject pinElements;

	private bool miniMode;

	void Awake()
	{
		// Subscribing here pairs with the unsubscribe in OnDestroy, but events that arrive before
		// Start are dropped by the wasStarted guard in SetupData.
		IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.changeFacebookState += SetupData;
	}

	void OnDestroy()
	{
		// isInstantiated is checked first, so destruction only unsubscribes from a manager that
		// already exists instead of going through instance.
		if (IgSingletonMonoBehaviourAuto<IgFacebookManager>.isInstantiated)
		{
			IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.changeFacebookState -= SetupData;
		}
	}

	void Start()
	{
		// The guard keeps the button handlers from being registered twice if Start runs again.
		if (wasStarted)
		{
			return;
		}
		wasStarted = true;

		// wasStarted is set just above so this first refresh passes SetupData's guard; the reason
		// argument is not read there.
		SetupData(ChangeStateReason.NOREASON);

		if (loginButton)
		{
			IgSingletonMonoBehaviour<RalreVoManager>.instance.AddInput(loginButton, LoginClick);
		}
		if (urlButton)
		{
			IgSingletonMonoBehaviour<RalreVoManager>.instance.AddInput(urlButton, URLClick);
		}
	}

	void SetOptionsFacebookMessage([LocalizationTag("OptionsFacebookMessage")] IgLocalizationTag strId)
	{
		message.Localize(strId);
	}

	void SetOptionsFacebookLogin([LocalizationTag("OptionsFacebookLogin")] IgLocalizationTag strId)
	{
		if (loginText)
		{
			loginText.Localize(strId);
		}
	}

	void SetupData(ChangeStateReason reason)
	{
		if (!wasStarted)
		{
			return;
		}
		SetWaiting(IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.isWaiting);

		// Order of precedence is waiting, then a non-empty pinCode, then the normal view; each
		// branch sets the message, name, PIN and button visibility itself and returns.
		if (IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.isWaiting)
		{
			SetOptionsFacebookMessage(IgLocalizationTag.space);
			if (pinText)
			{
				pinText.text = string.Empty;
			}
			if (userName)
			{
				userName.Text = string.Empty;
			}
			if (pinElements)
			{
				RalreVoManager.SetEnableEZGUI(pinElements, false);
			}
			if (loginButton)
			{
				RalreVoManager.SetEnableEZGUI(loginButton.gameObject, false);
			}
			return;
		}
		else
		{
			if (!string.IsNullOrEmpty(IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.pinCode))
			{
				SetOptionsFacebookMessage(IgLocTag.FB_PIN_ON_SITE);
				if (pinText)
				{
					pinText.Text = IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.pinCode;
				}
				if (userName)
				{
					userName.Text = string.Empty;
				}
				if (pinElements)
				{
					RalreVoManager.SetEnableEZGUI(pinElements, true);
				}
				if (loginButton)
				{
					RalreVoManager.SetEnableEZGUI(loginButton.gameObject, false);
				}
				return;
			}
			else
			{
				if (IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.errorMessage.IsEmpty())
				{
					SetOptionsFacebookMessage(IgLocalizationTag.space);
				}
				else
				{
					SetOptionsFacebookMessage(IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.errorMessage);
					// In mini mode an error message reopens the share dialog's login panel.
					if (miniMode)
					{
						IgSingletonMonoBehaviour<IgShareDialog>.i.ShowLoginPanel(delegate { });
					}
				}

				if (IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.loggedIn)
				{
					if (userName)
					{
						userName.Text = IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.userName;
					}
					SetOptionsFacebookLogin(IgLocTag.TWI_UNLOGIN);
					// A successful login in mini mode closes the share dialog's login panel at
					// once.
					if (miniMode)
					{
						IgSingletonMonoBehaviour<IgShareDialog>.i.HideLoginPanel(delegate { });
					}
				}
				else
				{
					if (userName)
					{
						userName.Text = string.Empty;
					}
					SetOptionsFacebookLogin(IgLocTag.TWI_LOGIN);
					if (miniMode)
					{
						// A logged-out state in mini mode hides the panel only after
						// DelayedHidePanel sees the manager idle for about five seconds.
						StartCoroutine(DelayedHidePanel());
					}
				}
				if (loginButton)
				{
					RalreVoManager.SetEnableEZGUI(loginButton.gameObject, true);
				}
				if (pinText)
				{
					pinText.text = string.Empty;
				}
				if (pinElements)
				{
					RalreVoManager.SetEnableEZGUI(pinElements, false);
				}
				return;
			}
		}
	}

	void LoginClick()
	{
		// One button toggles: it starts a login when logged out and logs out otherwise.
		if (!IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.loggedIn)
		{
			IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.StartLogin();
		}
		else
		{
			IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.UnLogin();
		}
	}

	void URLClick()
	{
		IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.EnterPIN();
	}

	void SetWaiting(bool en)
	{
		// The wait indicator is optional; its animation, if present, follows its visibility.
		if (!wait)
		{
			return;
		}
		if (en)
		{
			RalreVoManager.SetEnableEZGUI(wait, true);
			if (wait.animation != null)
			{
				wait.animation.Play();
			}
		}
		else
		{
			RalreVoManager.SetEnableEZGUI(wait, false);
			if (wait.animation != null)
			{
				wait.animation.Stop();
			}
		}
	}

	void AutoStartLogin()
	{
		// miniMode is set before StartLogin so the state changes it causes take the mini-mode
		// paths in SetupData; nothing in this class clears it.
		miniMode = true;
		IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.StartLogin();
	}

	IEnumerator DelayedHidePanel()
	{
		// timer grows by 0.1 per poll and drops back to zero at any poll where the manager is
		// waiting, so the panel hides after roughly fifty polls in a row, about five seconds, with
		// no wait seen.
		float timer = 0.0f;
		while (true)
		{
			if (IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.isWaiting)
			{
				timer = 0.0f;
				yield return null;
			}
			const float pollInterval = 0.1f;
			yield return new WaitForSeconds(pollInterval);
			timer += pollInterval;
			if (timer > 5.0f)
			{
				break;
			}
		}
		IgSingletonMonoBehaviour<IgShareDialog>.i.HideLoginPanel(delegate { });
		yield break;
	}
}
