/*
 * Social posting: SocialType picks Twitter or Facebook, and IgSocial exposes login state, user
 * name, avatar and error message, posts text or picture bytes, and reports each post's outcome
 * through an OnSocialPostResult callback.
 */
using UnityEngine;

public delegate void OnSocialPostResult ( bool success );

[System.Serializable]
public enum SocialType
{
	TWITTER		=	0,
	FACEBOOK	=	1,
}

public interface IgSocial
{
	string				userName		{ get; }
	bool				loggedIn		{ get; }
	IgLocalizationTag	errorMessage	{ get; }
	bool				isWaiting		{ get; }
	Texture2D			avatar			{ get; }
	bool				post			{ get; set; }

	void PostText ( bool linkToSite, string userText, string mainText, string link, bool tryLater, OnSocialPostResult callback );
	void PostPicture ( bool linkToSite, byte[] picture, string userText, string mainText, bool tryLater, OnSocialPostResult callback );
	void UnLogin ();
}
