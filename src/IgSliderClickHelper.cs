using UnityEngine;

/// <summary>
/// Shows the slider of a scroll list only while it is wanted (enableVisible) and the list is
/// longer than its view.
/// </summary>
public class IgSliderClickHelper : MonoBehaviour
{
	public UIScrollList scrollList;
	public bool enableVisible = true;

	void LateUpdate()
	{
		UIScrollList list = scrollList != null ? scrollList : GetComponentInChildren<UIScrollList>(true);
		if (list == null || list.slider == null)
			return;

		list.slider.gameObject.SetRenderableRecursively(enableVisible && !list.AllInView);
	}
}
