using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The list of character icons on the team screen and in the battle's unit info. Each icon is an
/// instance of iconPrefab in scrollList; a tap on an icon calls the click delegate with the
/// character's id and the icon's index. A draggable icon follows the pointer and, when let go,
/// goes back to its place and calls the drop delegate with the screen point where it was let go.
/// Triangles mark the characters standing in the team; the modificator marks a character that
/// missions still block, or one that is new.
/// </summary>
public class IgTeamIconList : MonoBehaviour
{
	public delegate void IconClickDelegate(string id, int index);
	public delegate void IconDropDelegate(string id, Vector3 pos, bool current, int index);

	[ComponentsAllToGet]
	public class TeamIconButton : IgPrefabClassConstructor
	{
		[ComponentNotToGet]
		public UIListItemContainer container;
		public RalreVoInputHelper button;
		public IgAutoSetupIcon icon;
		public SpriteRoot border;
		public IgAutoSetupIcon modificator;
		[GameObjectToGet]
		public GameObject triangle;

		public string stringId = string.Empty;
		public int index;
		public bool draggable;
		public bool dragging;
		public Vector3 basePosition;

		public IgAutoSetupIcon GetModificator()
		{
			return modificator;
		}
	}

	public UIPanel parentPanel;
	public UIPanel rotatePanel;
	public UIScrollList scrollList;
	public GameObject iconPrefab;
	public GameObject[] arrows = new GameObject[0];
	public float flyTime = 0.4f;
	public string blockedIconTag = "LOCK";
	public string newIconTag = "NEW_RED";

	[HideInInspector]
	public bool fixedTeamMode;
	[HideInInspector]
	public TeamIconButton[] teamIconButtons = new TeamIconButton[0];

	IconClickDelegate onClick;
	IconDropDelegate onDrop;
	bool arrowsEnabled = true;

	public bool ArrowsEnabled
	{
		get { return arrowsEnabled; }
		set
		{
			arrowsEnabled = value;
			foreach (GameObject a in arrows)
			{
				if (a != null)
					a.SetRenderableRecursively(value);
			}
		}
	}

	public void SetIconClickDelegate(IconClickDelegate del)
	{
		onClick = del;
	}

	public void SetIconDropDelegate(IconDropDelegate del)
	{
		onDrop = del;
	}

	/// <summary>
	/// Builds the list anew with the player's characters.
	/// </summary>
	public void Restart()
	{
		Clear();
		SetListTeamUnits();
	}

	public void SetListTeamUnits()
	{
		var ids = new List<string>();
		foreach (var u in IgSingletonClassic<IgPlayerProfile>.i.units)
		{
			if (u != null && IgDatabase.IsUnitAlly(u.id))
				ids.Add(u.id);
		}
		SetList(ids);
		UpdateModificator();
	}

	public void SetListState(IgUnit[] units)
	{
		var ids = new List<string>();
		if (units != null)
		{
			foreach (IgUnit u in units)
				ids.Add(u != null ? u.statId : string.Empty);
		}
		SetList(ids);
		foreach (var b in teamIconButtons)
			b.modificator.SetupEmptyIcon();
	}

	void Clear()
	{
		if (scrollList != null)
			scrollList.ClearList(true);
		teamIconButtons = new TeamIconButton[0];
	}

	void SetList(List<string> ids)
	{
		while (teamIconButtons.Length > ids.Count)
		{
			int last = teamIconButtons.Length - 1;
			scrollList.RemoveItem(teamIconButtons[last].container, true);
			Array.Resize(ref teamIconButtons, last);
		}

		while (teamIconButtons.Length < ids.Count)
		{
			TeamIconButton b = CreateButton(teamIconButtons.Length);
			if (b == null)
				return;
			IgUtils.ArrayAppend(ref teamIconButtons, b);
		}

		for (int i = 0; i < ids.Count; ++i)
		{
			TeamIconButton b = teamIconButtons[i];
			b.stringId = ids[i];
			b.icon.SetupIcon(ids[i]);
			b.button.Tap = false;
			SetTriangle(b, false);
		}
	}

	TeamIconButton CreateButton(int index)
	{
		if (iconPrefab == null || scrollList == null)
			return null;

		GameObject go = Instantiate(iconPrefab) as GameObject;
		var b = new TeamIconButton();
		b.Initialization(go);
		b.container = go.GetComponent<UIListItemContainer>();
		// An icon needs at least its button, picture and mark to be shown.
		if (b.button == null || b.icon == null || b.modificator == null)
		{
			Destroy(go);
			return null;
		}
		b.index = index;
		scrollList.AddItem(go);
		b.basePosition = b.button.transform.localPosition;

		b.button.Clicked += () => OnButtonClick(b);
		IUIObject control = b.button.Control;
		if (control != null)
			control.AddInputDelegate((ref POINTER_INFO ptr) => OnButtonInput(b, ref ptr));
		return b;
	}

	void OnButtonClick(TeamIconButton b)
	{
		if (b.dragging)
			return;
		if (onClick != null)
			onClick(b.stringId, b.index);
	}

	void OnButtonInput(TeamIconButton b, ref POINTER_INFO ptr)
	{
		if (!b.draggable || ptr.camera == null)
			return;

		switch (ptr.evt)
		{
		case POINTER_INFO.INPUT_EVENT.DRAG:
			if (!b.dragging)
			{
				if ((ptr.devicePos - ptr.origPos).magnitude < scrollList.dragThreshold)
					return;
				b.dragging = true;
				scrollList.LockTouchScroll();
			}
			Vector3 pos = ptr.camera.ScreenToWorldPoint(ptr.devicePos);
			pos.z = b.button.transform.position.z;
			b.button.transform.position = pos;
			break;

		case POINTER_INFO.INPUT_EVENT.RELEASE:
		case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
		case POINTER_INFO.INPUT_EVENT.TAP:
			if (!b.dragging)
				return;
			Revert(b);
			if (onDrop != null)
				onDrop(b.stringId, ptr.devicePos, false, b.index);
			break;
		}
	}

	void Revert(TeamIconButton b)
	{
		if (!b.dragging)
			return;
		b.dragging = false;
		b.button.transform.localPosition = b.basePosition;
		scrollList.UnLockTouchScroll();
		scrollList.ClipItems();
	}

	public void RevertAllDragIconsToBasePosition()
	{
		foreach (var b in teamIconButtons)
			Revert(b);
	}

	public void SetTapIcon(string id)
	{
		foreach (var b in teamIconButtons)
			b.button.Tap = !string.IsNullOrEmpty(id) && b.stringId == id;
	}

	public void SetTapIcon(int index)
	{
		foreach (var b in teamIconButtons)
			b.button.Tap = b.index == index;
	}

	/// <summary>
	/// Every icon gets the same draggability; with triangles set every icon shows its triangle,
	/// otherwise the triangles stay as they are.
	/// </summary>
	public void SetDraggable(bool drag, bool triangles)
	{
		foreach (var b in teamIconButtons)
		{
			if (!drag)
				Revert(b);
			b.draggable = drag;
			if (triangles)
				SetTriangle(b, true);
		}
	}

	/// <summary>
	/// The icons of ids cannot be dragged (they stand in the team already), the others can; with
	/// triangles set the icons of ids show their triangles.
	/// </summary>
	public void SetDraggableFalse(List<string> ids, bool triangles)
	{
		foreach (var b in teamIconButtons)
		{
			bool inTeam = ids != null && ids.Contains(b.stringId);
			if (inTeam)
				Revert(b);
			b.draggable = !inTeam;
		}
		if (triangles)
			SetTriangles(ids);
	}

	public void SetTriangles(List<string> ids)
	{
		foreach (var b in teamIconButtons)
			SetTriangle(b, ids != null && ids.Contains(b.stringId));
	}

	static void SetTriangle(TeamIconButton b, bool on)
	{
		if (b.triangle != null)
			b.triangle.SetRenderableRecursively(on);
	}

	public void UpdateModificator()
	{
		var profile = IgSingletonClassic<IgPlayerProfile>.i;
		foreach (var b in teamIconButtons)
		{
			if (string.IsNullOrEmpty(b.stringId))
				b.modificator.SetupEmptyIcon();
			else if (profile.IsUnitBlockedByMissions(b.stringId))
				b.modificator.SetupIcon(blockedIconTag);
			else if (profile.UnitIsNew(b.stringId))
				b.modificator.SetupIcon(newIconTag);
			else
				b.modificator.SetupEmptyIcon();
		}
	}

	TeamIconButton Find(string id)
	{
		foreach (var b in teamIconButtons)
		{
			if (b.stringId == id)
				return b;
		}
		return null;
	}

	/// <summary>
	/// A copy of the character's icon flies from the list to the world point and is removed there;
	/// onEnd is then called (at once when the list has no such icon).
	/// </summary>
	public void FlyIconTo(string id, Vector3 worldPos, Action onEnd)
	{
		TeamIconButton b = Find(id);
		if (b == null || parentPanel == null)
		{
			if (onEnd != null)
				onEnd();
			return;
		}

		if (b.container != null)
			scrollList.ScrollToItem(b.container, 0f);

		GameObject fly = Instantiate(b.icon.gameObject) as GameObject;
		fly.transform.parent = parentPanel.transform;
		fly.transform.position = b.icon.transform.position;
		fly.transform.rotation = b.icon.transform.rotation;

		Vector3 dest = parentPanel.transform.InverseTransformPoint(worldPos);
		dest.z = fly.transform.localPosition.z;
		AnimatePosition.Do(fly, EZAnimation.ANIM_MODE.To, dest,
			EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.Sine), flyTime, 0f, null,
			anim => {
				Destroy(fly);
				if (onEnd != null)
					onEnd();
			});
	}

	/// <summary>
	/// The character's icon is shown back in the list: the list scrolls to it and its animation
	/// plays.
	/// </summary>
	public void ShowBackIconAnimation(string id)
	{
		TeamIconButton b = Find(id);
		if (b == null)
			return;

		if (b.container != null)
			scrollList.ScrollToItem(b.container, scrollList.positionEaseDuration);
		if (b.icon.animation != null)
			b.icon.animation.Play();
	}
}
