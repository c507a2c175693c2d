// Replaces the outside GUI controls library (EZ GUI): UIScrollList and UIListItemContainer. The list keeps its
// items in order under its own transform, lays them out one after another along its axis, scrolls them (at once
// or eased over frame time) and clips them to its viewable area; a container keeps the controls and sprites
// under it. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIScrollList : MonoBehaviour, IUIObject
{
	public enum ORIENTATION
	{
		HORIZONTAL,
		VERTICAL
	}

	public ORIENTATION orientation = ORIENTATION.VERTICAL;
	/// <summary>Width and height of the visible part of the list, in the list's local units.</summary>
	public Vector2 viewableArea = new Vector2(100f, 100f);
	public float itemSpacing;
	/// <summary>Seconds that ScrollToItem takes unless told otherwise.</summary>
	public float positionEaseDuration = 0.5f;
	/// <summary>How far a pointer must move before a press turns into a drag.</summary>
	public float dragThreshold = 10f;
	public bool blockWheel;
	public bool touchScroll = true;
	public UISlider slider;
	public Camera renderCamera;
	/// <summary>Called whenever the scroll position changes.</summary>
	[NonSerialized] public Action scrollPosChanged;

	[SerializeField] bool useAutoRenderCamera = true;
	[NonSerialized] readonly List<IUIListObject> items = new List<IUIListObject>();
	[NonSerialized] float scrollPos;
	[NonSerialized] bool easing;
	[NonSerialized] float easeFrom, easeTo, easeTime, easeDuration;
	[NonSerialized] bool needRescan, needReposition;
	[NonSerialized] int touchLocks;
	[NonSerialized] bool disabled;
	[NonSerialized] EZInputDelegate inputDelegate;
	[NonSerialized] EZValueChangedDelegate changeDelegate;
	[NonSerialized] bool sliderHooked;

	public int Count { get { return items.Count; } }

	public bool UseAutoRenderCamera
	{
		get { return useAutoRenderCamera; }
		set { useAutoRenderCamera = value; }
	}

	/// <summary>Drag scrolling; off while locked by LockTouchScroll.</summary>
	public bool TouchScroll
	{
		get { return touchScroll && touchLocks == 0; }
		set { touchScroll = value; }
	}

	public bool IsScrolling { get { return easing; } }

	/// <summary>The scroll position from 0 (start of the list) to 1 (end).</summary>
	public float ScrollPosition
	{
		get { return scrollPos; }
		set
		{
			easing = false;
			SetScrollPos(value);
		}
	}

	/// <summary>Length of all items along the list's axis, spacing included.</summary>
	public float ActualListSize
	{
		get
		{
			float size = 0f;
			for (int i = 0; i < items.Count; i++)
				size += ItemLength(items[i]) + (i > 0 ? itemSpacing : 0f);
			return size;
		}
	}

	public bool AllInView { get { return ActualListSize <= ViewLength; } }

	/// <summary>The item whose centre is nearest the centre of the view.</summary>
	public IUIListObject SnappedItem
	{
		get
		{
			IUIListObject best = null;
			float bestDist = float.MaxValue;
			float center = ScrollAmount + ViewLength / 2f;
			float cursor = 0f;
			for (int i = 0; i < items.Count; i++)
			{
				float len = ItemLength(items[i]);
				float dist = Mathf.Abs(cursor + len / 2f - center);
				if (dist < bestDist)
				{
					bestDist = dist;
					best = items[i];
				}
				cursor += len + itemSpacing;
			}
			return best;
		}
	}

	float ViewLength { get { return orientation == ORIENTATION.VERTICAL ? viewableArea.y : viewableArea.x; } }

	float ScrollAmount { get { return scrollPos * Mathf.Max(0f, ActualListSize - ViewLength); } }

	public virtual void Start()
	{
		if (renderCamera == null && useAutoRenderCamera)
			renderCamera = Camera.main;
		HookSlider();
		RepositionItemsImmediate();
	}

	void HookSlider()
	{
		if (sliderHooked || slider == null)
			return;
		sliderHooked = true;
		slider.AddValueChangedDelegate(obj => { easing = false; SetScrollPos(slider.Value); });
	}

	public void UpdateCamera()
	{
		if (renderCamera == null && useAutoRenderCamera)
			renderCamera = Camera.main;
		for (int i = 0; i < items.Count; i++)
		{
			if (items[i] == null || items[i].gameObject == null)
				continue;
			foreach (SpriteRoot s in items[i].gameObject.GetComponentsInChildren<SpriteRoot>(true))
				s.SetCamera(renderCamera);
			foreach (SpriteText t in items[i].gameObject.GetComponentsInChildren<SpriteText>(true))
				t.SetCamera(renderCamera);
		}
	}

	// ---- items ----

	public IUIListObject GetItem(int index)
	{
		if (index < 0 || index >= items.Count)
			return null;
		return items[index];
	}

	public void AddItem(GameObject itemGO)
	{
		if (itemGO == null)
			return;
		IUIListObject item = itemGO.GetComponent<IUIListObject>();
		if (item == null)
		{
			Debug.LogError("The object \"" + itemGO.name + "\" has no list item component and can't be added to the scroll list.");
			return;
		}
		InsertItem(item, items.Count);
	}

	public void AddItem(IUIListObject item)
	{
		InsertItem(item, items.Count);
	}

	public void InsertItem(IUIListObject item, int position)
	{
		if (item == null)
			return;
		position = Mathf.Clamp(position, 0, items.Count);
		items.Insert(position, item);
		item.SetList(this);
		if (item.gameObject != null)
			item.gameObject.transform.SetParent(transform, false);
		ReassignIndexes();
		RepositionItemsImmediate();
	}

	public void RemoveItem(int index, bool destroy)
	{
		if (index < 0 || index >= items.Count)
			return;
		IUIListObject item = items[index];
		items.RemoveAt(index);
		if (item != null)
		{
			item.SetList(null);
			if (destroy && item.gameObject != null)
				Destroy(item.gameObject);
		}
		ReassignIndexes();
		RepositionItemsImmediate();
	}

	public void RemoveItem(IUIListObject item, bool destroy)
	{
		RemoveItem(items.IndexOf(item), destroy);
	}

	public void ClearList(bool destroy)
	{
		while (items.Count > 0)
			RemoveItem(items.Count - 1, destroy);
		easing = false;
		SetScrollPos(0f);
	}

	public void ReassignIndexes()
	{
		for (int i = 0; i < items.Count; i++)
			if (items[i] != null)
				items[i].Index = i;
	}

	/// <summary>Drops items whose objects are gone and has the containers scan their children again.</summary>
	public void ReScan()
	{
		needRescan = false;
		items.RemoveAll(it => it == null || it.gameObject == null);
		for (int i = 0; i < items.Count; i++)
		{
			UIListItemContainer c = items[i] as UIListItemContainer;
			if (c != null)
				c.ScanChildren();
		}
		ReassignIndexes();
		needReposition = true;
	}

	/// <summary>Asks for a ReScan at the end of the frame.</summary>
	public void NeedReScan()
	{
		needRescan = true;
	}

	/// <summary>Places every item at its place along the axis for the current scroll position, then clips.</summary>
	public void RepositionItemsImmediate()
	{
		needReposition = false;
		float amount = ScrollAmount;
		float cursor = 0f;
		for (int i = 0; i < items.Count; i++)
		{
			IUIListObject item = items[i];
			float len = ItemLength(item);
			if (item != null && item.gameObject != null)
			{
				Vector3 pos = item.gameObject.transform.localPosition;
				if (orientation == ORIENTATION.VERTICAL)
					pos.y = viewableArea.y / 2f - (cursor + len / 2f) + amount;
				else
					pos.x = -viewableArea.x / 2f + cursor + len / 2f - amount;
				item.gameObject.transform.localPosition = pos;
			}
			cursor += len + itemSpacing;
		}
		ClipItems();
	}

	/// <summary>Clips every item to the viewable area.</summary>
	public void ClipItems()
	{
		Rect view = new Rect(-viewableArea.x / 2f, -viewableArea.y / 2f, viewableArea.x, viewableArea.y);
		for (int i = 0; i < items.Count; i++)
		{
			IUIListObject item = items[i];
			if (item == null || item.gameObject == null)
				continue;
			Vector3 p = item.gameObject.transform.localPosition;
			Rect local = new Rect(view.x - p.x, view.y - p.y, view.width, view.height);
			UIListItemContainer c = item as UIListItemContainer;
			if (c != null)
				c.ClipRect = local;
			else if (item is SpriteRoot)
				((SpriteRoot)item).ClipRect = local;
		}
	}

	static float Length(Vector2 size, ORIENTATION o) { return o == ORIENTATION.VERTICAL ? size.y : size.x; }

	float ItemLength(IUIListObject item)
	{
		if (item == null || item.gameObject == null)
			return 0f;
		UIListItemContainer c = item as UIListItemContainer;
		if (c != null)
			return Length(c.Size, orientation);
		SpriteRoot s = item as SpriteRoot;
		if (s != null)
			return Length(new Vector2(Mathf.Abs(s.width), Mathf.Abs(s.height)), orientation);
		return 0f;
	}

	// ---- scrolling ----

	void SetScrollPos(float pos)
	{
		pos = Mathf.Clamp01(pos);
		bool changed = pos != scrollPos;
		scrollPos = pos;
		if (slider != null)
			slider.SetValueNoCallback(pos);
		RepositionItemsImmediate();
		if (changed)
		{
			if (scrollPosChanged != null)
				scrollPosChanged();
			if (changeDelegate != null)
				changeDelegate(this);
		}
	}

	public void ScrollListTo(float pos)
	{
		ScrollPosition = pos;
	}

	/// <summary>Scrolls so the item's centre comes to the centre of the view (as far as the list allows), over
	/// the given seconds.</summary>
	public void ScrollToItem(int index, float scrollTime)
	{
		if (index < 0 || index >= items.Count)
			return;
		float cursor = 0f;
		for (int i = 0; i < index; i++)
			cursor += ItemLength(items[i]) + itemSpacing;
		float range = ActualListSize - ViewLength;
		float target = range <= 0f ? 0f : Mathf.Clamp01((cursor + ItemLength(items[index]) / 2f - ViewLength / 2f) / range);
		if (scrollTime <= 0f)
		{
			ScrollPosition = target;
			return;
		}
		easing = true;
		easeFrom = scrollPos;
		easeTo = target;
		easeTime = 0f;
		easeDuration = scrollTime;
	}

	public void ScrollToItem(IUIListObject item, float scrollTime)
	{
		ScrollToItem(items.IndexOf(item), scrollTime);
	}

	/// <summary>Scrolls by a pointer's drag (its inputDelta), unless drag scrolling is off.</summary>
	public void ListDragged(POINTER_INFO ptr)
	{
		if (!TouchScroll)
			return;
		float range = ActualListSize - ViewLength;
		if (range <= 0f)
			return;
		float delta = orientation == ORIENTATION.VERTICAL ? ptr.inputDelta.y : -ptr.inputDelta.x;
		easing = false;
		SetScrollPos(scrollPos + delta / range);
	}

	public void LockTouchScroll()
	{
		touchLocks++;
	}

	public void UnLockTouchScroll()
	{
		if (touchLocks > 0)
			touchLocks--;
	}

	void Update()
	{
		if (!easing)
			return;
		easeTime += Time.unscaledDeltaTime;
		float t = easeDuration <= 0f ? 1f : Mathf.Clamp01(easeTime / easeDuration);
		float pos = EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.Sine)(t, easeFrom, easeTo - easeFrom, 1f);
		if (t >= 1f)
		{
			easing = false;
			pos = easeTo;
		}
		SetScrollPos(pos);
	}

	/// <summary>The end of frame pass: a pending rescan and layout.</summary>
	public void LateUpdate()
	{
		HookSlider();
		if (needRescan)
			ReScan();
		if (needReposition)
			RepositionItemsImmediate();
	}

	// ---- IUIObject ----

	public bool controlIsEnabled
	{
		get { return !disabled; }
		set { disabled = !value; }
	}

	public void OnInput(POINTER_INFO ptr)
	{
		if (disabled)
			return;
		EZInput.Deliver(this, inputDelegate, ref ptr);
		if (ptr.evt == POINTER_INFO.INPUT_EVENT.DRAG)
			ListDragged(ptr);
	}

	public void AddInputDelegate(EZInputDelegate del) { inputDelegate += del; }
	public void RemoveInputDelegate(EZInputDelegate del) { inputDelegate -= del; }
	public void AddValueChangedDelegate(EZValueChangedDelegate del) { changeDelegate += del; }
	public void RemoveValueChangedDelegate(EZValueChangedDelegate del) { changeDelegate -= del; }
}

/// <summary>An item of a scroll list made of other controls and sprites.</summary>
public class UIListItemContainer : ControlBase, IUIListObject
{
	[NonSerialized] int index;
	[NonSerialized] UIScrollList list;
	[NonSerialized] IUIObject[] controls = new IUIObject[0];
	[NonSerialized] SpriteRoot[] sprites = new SpriteRoot[0];
	[NonSerialized] bool scanned;
	[NonSerialized] bool clipped;
	[NonSerialized] Rect clipRect;

	public int Index
	{
		get { return index; }
		set { index = value; }
	}

	public UIScrollList GetScrollList() { return list; }

	public void SetList(UIScrollList l) { list = l; }

	/// <summary>Collects the controls and sprites under the container.</summary>
	public void ScanChildren()
	{
		scanned = true;
		List<IUIObject> found = new List<IUIObject>();
		foreach (Component c in GetComponentsInChildren<Component>(true))
		{
			IUIObject o = c as IUIObject;
			if (o != null && !ReferenceEquals(o, this))
				found.Add(o);
		}
		controls = found.ToArray();
		sprites = GetComponentsInChildren<SpriteRoot>(true);
	}

	/// <summary>Width and height of the area that the container's sprites cover.</summary>
	public Vector2 Size
	{
		get
		{
			Rect r = Bounds();
			return new Vector2(r.width, r.height);
		}
	}

	Rect Bounds()
	{
		if (!scanned)
			ScanChildren();
		bool any = false;
		float xMin = 0f, yMin = 0f, xMax = 0f, yMax = 0f;
		foreach (SpriteRoot s in sprites)
		{
			if (s == null)
				continue;
			Vector3 o = s.transform.position - transform.position;
			float w = Mathf.Abs(s.width) / 2f, h = Mathf.Abs(s.height) / 2f;
			if (!any)
			{
				xMin = o.x - w; xMax = o.x + w; yMin = o.y - h; yMax = o.y + h;
				any = true;
				continue;
			}
			xMin = Mathf.Min(xMin, o.x - w); xMax = Mathf.Max(xMax, o.x + w);
			yMin = Mathf.Min(yMin, o.y - h); yMax = Mathf.Max(yMax, o.y + h);
		}
		return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
	}

	/// <summary>The visible part of the container in its local space; setting it clips the sprites under it.</summary>
	public Rect ClipRect
	{
		get
		{
			Rect own = Bounds();
			return clipped ? EZRects.Intersect(own, clipRect) : own;
		}
		set
		{
			clipRect = value;
			clipped = true;
			if (!scanned)
				ScanChildren();
			foreach (SpriteRoot s in sprites)
			{
				if (s == null)
					continue;
				Vector3 o = s.transform.position - transform.position;
				s.ClipRect = new Rect(value.x - o.x, value.y - o.y, value.width, value.height);
			}
		}
	}
}
