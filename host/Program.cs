// The start: it plays the engine's part only. It makes the first scene's objects (GameScenes, in Scenes.cs:
// the object with the game's start component IgStartGame and what its inspector holds), registers the main
// menu scene that the game switches to, and runs the engine stand-in's frame loop until the main menu is shown
// or for the number of frames given on the command line; then the application quits, as a player would.
using System;
using UnityEngine;

internal static class Program {
	private static int Main(string[] args) {
		int frames = args.Length > 0 ? int.Parse(args[0]) : 600;
		int exceptions = 0;
		Application.logMessageReceived += (text, stack, type) => {
			if(type == LogType.Exception)
				exceptions++;
		};
		Console.WriteLine("Data folder: " + Application.persistentDataPath);
		int ran = GameScenes.Run(frames);
		Console.WriteLine("Ended after " + ran + " frames in scene '" + Application.loadedLevelName + "'" +
			(GameScenes.MainMenuShown ? ", the main menu shown." : ", the main menu not shown.") +
			(exceptions > 0 ? " Exceptions: " + exceptions + "." : ""));
		return exceptions > 0 ? 1 : 0;
	}
}
