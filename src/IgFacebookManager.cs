using System;
using UnityEngine;

/// <summary>
/// Stand-in for the Facebook sign-in: there is no connection to Facebook here, so the player is
/// never signed in and a login attempt ends at once with an error message.
/// </summary>
public class IgFacebookManager : IgSingletonMonoBehaviourAuto<IgFacebookManager>
{
	public event Action<ChangeStateReason> changeFacebookState;

	public bool loggedIn { get; private set; }
	public string userName { get; private set; }
	public bool isWaiting { get; private set; }
	public string pinCode { get; private set; }
	public IgLocalizationTag errorMessage { get; private set; }

	/// <summary>The manager lives as long as the game (a destroyed one is not made again).</summary>
	public override bool Awake()
	{
		if (!base.Awake())
			return false;
		Util.DontDestroyOnLoad(gameObject);
		return true;
	}

	public void StartLogin()
	{
		errorMessage = IgLocTag.GUI_NOINTERNET_MESSAGE;
		OnChange(ChangeStateReason.CHANGE_LOGIN);
	}

	public void EnterPIN()
	{
		pinCode = null;
		OnChange(ChangeStateReason.CHANGE_LOGIN);
	}

	public void UnLogin()
	{
		loggedIn = false;
		userName = null;
		pinCode = null;
		errorMessage = IgLocalizationTag.space;
		OnChange(ChangeStateReason.CHANGE_LOGIN);
	}

	void OnChange(ChangeStateReason reason)
	{
		if (changeFacebookState != null)
			changeFacebookState(reason);
	}
}
