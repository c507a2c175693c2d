#if UNITY_EDITOR
using UnityEngine;

using UnityEditor;

using LORROTEC.FendeTia.Ai.Units;

public class IgUnitsVisibilitySelector : MonoBehaviour
{
	public IgCoord[] coords =  null;
	public string unitId = null;
	public PerceptionState ps = PerceptionState.NOT_VISIBLE;
	public bool hide = false;
	public Color drawColor = new Color(1.0f, 1.0f, 1.0f, 0.5f);
	public IgMissionDifficulty diff = IgMissionDifficulty.HARD;
}
#endif // UNITY_EDITOR
