/*
 * Draws a debug button that, when pressed, computes the full path of Build/Android beside the data
 * folder.
 */
using UnityEngine;
using System.IO;

public class Igtestscript : MonoBehaviour 
{
	void Start()
	{
	}                    
	
	public void OnGUI()
	{
		if (GUI.Button(new Rect(0, 0, 100, 100), "open fb"))
		{
			string v = Path.GetFullPath(Path.Combine(Path.Combine(Application.dataPath, ".."), "Build/Android/"));                 
		}
	}
}
