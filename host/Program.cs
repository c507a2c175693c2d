// The start: it plays the engine's part only. It makes the first scene's object, a GameObject with
// the game's start component IgStartGame, and runs the engine stand-in's frame loop until the game
// quits or for the number of frames given on the command line.
using System;
using UnityEngine;

internal static class Program {
	private static int Main(string[] args) {
		int frames = args.Length > 0 ? int.Parse(args[0]) : 600;
		Type start = Type.GetType("IgStartGame, Game");
		if(start == null) {
			Console.WriteLine("The start component IgStartGame is not built yet: running an empty scene.");
		} else {
			new GameObject("IgStartGame").AddComponent(start);
		}
		int ran = EngineLoop.Run(frames);
		Console.WriteLine("Ended after " + ran + " frames.");
		return 0;
	}
}
