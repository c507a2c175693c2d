/*
 * Game service interface for login with a bool callback, logout, and showing achievements and
 * leaderboards; authentication attempts are raised as an event.
 */
using System;

public delegate void IgSocialGameServiceAuthenticationCallback ( bool success );

public interface IgSocialGameService
{
	event IgSocialGameServiceAuthenticationCallback TryToAuthenticationCallback;

	bool	loggedIn	{ get; }
	string	playerName	{ get; }

	bool Login ( Action<bool> onFinish );
	void UnLogin ();
	bool ShowAchievements ();
	bool ShowLeaderBoards ();
}
