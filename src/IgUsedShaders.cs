/*
 * Singleton component exposing two character shader references assigned in the Unity Inspector.
 */
using UnityEngine;

public class IgUsedShaders : IgSingletonMonoBehaviour<IgUsedShaders>
{
	#pragma warning disable 0649 // has a public field and is assigned in the Unity Inspector
	public Shader character;
	public Shader characterTransparent;
	#pragma warning restore 0649
}
