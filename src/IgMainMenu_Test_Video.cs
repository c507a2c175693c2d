/*
 * Plays a bundled movie full screen on start; input cancels it.
 */
using UnityEngine;

public class IgMainMenu_Test_Video : MonoBehaviour
{
	void Start ()
	{
		Handheld.PlayFullScreenMovie ("sample_iTunes.mov", Color.black, FullScreenMovieControlMode.CancelOnInput);
	}
}
