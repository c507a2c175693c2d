/*
 * Fills a UIScrollList with rows, each holding one button per entry of buttonPrefabs, and lets
 * those buttons be tapped to select them or dragged out of the list onto drop targets. ResizeList
 * works out how many rows the item count needs, creates or destroys rows, and hides the buttons
 * past the item count. Each ButtonElement routes its pointer events through InputFunction: a click
 * raises onClickAtion and a drag in the allowed direction lifts the button out of the list. A
 * release puts the button back and raises onDropAction, which OnDropButton turns into a raycast
 * against dropElementsColliders. Start registers the list once, and ResizeList and SetDragable
 * call it first if it has not run.
 */
using System;

using UnityEngine;

public abstract class IgDragableScrollList<T> : MonoBehaviour where T : IgDragableScrollList<T>.ButtonElement, new()
{
	public UIScrollList scrollList;
	public GameObject containerPrefab;
	public GameObject[] buttonPrefabs;

	public GameObject[] dropElementsColliders;

	protected bool wasStarted = false;

	/// <summary>
	/// Flat over all rows: button j of row i sits at count * i + j, where count is
	/// buttonPrefabs.Length.
	/// </summary>
	protected T[] allButtons = new T[0];

	/// <summary>
	/// Entry i is the row added as scroll list item i.
	/// </summary>
	private ContainerElement<T>[] allContainers = new ContainerElement<T>[0];

	public T SelectedButton { get; protected set; }

	/// <summary>
	/// One list row: an instance of the container prefab with children named place_0, place_1 and
	/// so on as anchors for its buttons. If the instance has no UIListItemContainer, the
	/// constructor stops before the buttons and placements arrays are created.
	/// </summary>
	private class ContainerElement<G> where G : ButtonElement, new()
	{
		public UIListItemContainer container;

		private GameObject[] placements;
		public G[] buttons;

		public ContainerElement(GameObject prefab, int count)
		{
			GameObject go = Instantiate(prefab) as GameObject;
			container = go.GetComponent<UIListItemContainer>();
			if (container == null)
				return;

			buttons = new G[count];
			placements = new GameObject[count];

			for (int i = 0; i < count; i++)
			{
				Transform tr = RalreVoManager.GetComponent<Transform>(go, "place_" + i);
				if (tr == null)
					return;
				placements[i] = tr.gameObject;
			}
		}

		/// <summary>
		/// Button i is built from prefabs[i] and placed at the origin of placement i, so prefabs
		/// needs at least as many entries as the row has placements.
		/// </summary>
		public void CreateButtons(GameObject[] prefabs, UIScrollList _scrollList)
		{
			for (int i = 0; i < placements.Length; i++)
			{
				buttons[i] = new G();
				buttons[i].Initialize(prefabs[i], _scrollList, container, i);

				Radical.SetParent(buttons[i].gameObject.transform, placements[i].transform);
				buttons[i].gameObject.transform.localPosition = Vector3.zero;
			}
		}
	}

	[ComponentsAllToGet]
	public class ButtonElement : IgPrefabClassConstructor
	{
		[ComponentNotToGet]
		public GameObject gameObject;
		[ComponentNotToGet]
		public UIScrollList scrollList;
		[ComponentNotToGet]
		public UIListItemContainer container;

		public int index;

		public RalreVoInputHelper button;
		public RalreVoInputHelper buttonDrag;

		public Action<T> onClickAtion;
		public Action<T, POINTER_INFO> onDropAction;

		/// <summary>
		/// A hidden button ignores all input and has both input helpers blocked.
		/// </summary>
		private bool isHidden = false;
		private bool isDragable = false;
		private bool isDragging = false;

		/// <summary>
		/// The local position and parent from before a drag, used to put the button back when the
		/// drag ends.
		/// </summary>
		private Vector3 startDragPos;

		[ComponentNotToGet]
		private Transform dragParent;

		/// <summary>
		/// The drag helper's input goes to InputFunction and the plain button's click goes to
		/// OnButtonClicked. Selection on the drag control is redirected to the plain button until
		/// SetDragable(true) clears that redirect.
		/// </summary>
		public void Initialize(GameObject prefab, UIScrollList _scrollList, UIListItemContainer _container, int _index)
		{
			gameObject = Instantiate(prefab) as GameObject;
			scrollList = _scrollList;
			container = _container;

			index = _index;

			Initialization(gameObject);

			buttonDrag.Control.AddInputDelegate(InputFunction);

			button.Clicked += OnButtonClicked;
			buttonDrag.overrideSelectionControl = button;
		}

		public bool IsHidden { get { return isHidden; } }

		/// <summary>
		/// Changes nothing when the state is already set. Overrides still run their own code on
		/// every call.
		/// </summary>
		public virtual void SetVisibility(bool hide)
		{
			if (isHidden == hide)
				return;

			isHidden = hide;
			button.block = hide;
			buttonDrag.block = hide;
		}
		
		public void SetDragable(bool drag)
		{
			if (isDragable == drag)
				return;

			isDragable = drag;

			buttonDrag.overrideSelectionControl = isDragable ? null : button;
		}

		/// <summary>
		/// Starting a drag saves the button's parent and local position, moves it under the scroll
		/// list object and unclips it, then locks touch scrolling and the wheel. Ending the drag
		/// reverses each of these steps, then rescans and re-clips the list. Clicks on the drag
		/// control stay off while dragging.
		/// </summary>
		public virtual void SetDragging(bool _isDragging)
		{
			if (_isDragging == isDragging)
				return;

			isDragging = _isDragging;

			buttonDrag.enableClick = !isDragging;

			if (!isDragging)
			{
				Radical.SetParent(buttonDrag.gameObject.transform, dragParent);
				buttonDrag.gameObject.transform.localPosition = startDragPos;
				IgSingletonMonoBehaviour<RalreVoManager>.instance.SetUnclip(buttonDrag.gameObject, false);
				
				scrollList.UnLockTouchScroll();
				
				scrollList.NeedReScan();
				scrollList.ClipItems();

				// The wheel is left usable only when the list has touch scrolling.
				if (scrollList.TouchScroll)
					scrollList.blockWheel =  false;
				else
					scrollList.blockWheel =  true;
			}
			else
			{
				startDragPos = buttonDrag.gameObject.transform.localPosition;
				dragParent = buttonDrag.gameObject.transform.parent;

				// help element drag to front
				Vector3 position = buttonDrag.gameObject.transform.position;
				position.z -= (buttonDrag.Control as IEZDragDrop).DragOffset;
				// The world position is set again after reparenting, so the button keeps its
				// screen spot at the new depth.
				Radical.SetParent(buttonDrag.gameObject.transform, scrollList.gameObject);
				buttonDrag.gameObject.transform.position = position;

				scrollList.LockTouchScroll();
				scrollList.blockWheel = true;

				IgSingletonMonoBehaviour<RalreVoManager>.instance.SetUnclip(buttonDrag.gameObject, true);
			}
		}

		/// <summary>
		/// Releases the pointer target and returns the button to the list without calling
		/// onDropAction.
		/// </summary>
		public virtual void StopDraggingImmediate()
		{
			if (!isDragging)
				return;

			if (UIManager.IsInstantiated)
				UIManager.instance.Detarget(buttonDrag.gameObject);

			SetDragging(false);
		}

		public virtual Vector2 DragableVector()
		{
			return Vector2.right;
		}
		/// <summary>
		/// With these defaults a drag may start within 30 * 2 = 60 degrees of the +x direction. A
		/// move of (1, 1) is 45 degrees and lifts the button, while (0, 1) is 90 degrees and
		/// scrolls the list.
		/// </summary>
		public virtual float DragableDelta()
		{
			return 30.0f;
		}

		/// <summary>
		/// The move is measured in world space from the press point to the current pointer. It
		/// fails when its squared length is zero or below the list's squared dragThreshold.
		/// </summary>
		private bool CheckDragAngle(POINTER_INFO ptr)
		{
			Vector2 movedelta = ptr.camera.ScreenToWorldPoint(ptr.devicePos) - ptr.camera.ScreenToWorldPoint(ptr.origPos);
			float qm = Vector2.Dot(movedelta, movedelta);
			if (Mathf.Approximately(qm, 0.0f) || qm < scrollList.dragThreshold * scrollList.dragThreshold)
				return false;

			return Vector2.Angle(DragableVector(), movedelta) <= DragableDelta() * 2.0f;
		}

		/// <summary>
		/// Checks run in order: hidden, then camera layer, then click, then drag. A click is tested
		/// only when no drag is under way, and drag handling needs isDragable.
		/// </summary>
		private void InputFunction(ref POINTER_INFO ptr)
		{
			if (isHidden)
				return;

			if (ptr.camera == null || ptr.camera.gameObject.layer != button.gameObject.layer)
				return;

			if (!isDragging && RalreVoManager.instance.IsButtonClick(RalreVoManager.sinvokes, ref ptr, buttonDrag.Control, true))
			{
				if (onClickAtion != null)
					onClickAtion(this as T);

				return;
			}

			if (!isDragable)
				return;

			// Any release or cancel ends a drag and reaches onDropAction, including a release with
			// no drag in progress.
			if (ptr.evt == POINTER_INFO.INPUT_EVENT.TAP ||
				ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE ||
			    ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE_OFF ||
			    ptr.evt == POINTER_INFO.INPUT_EVENT.CANCEL)
			{
				SetDragging(false);
				if (onDropAction != null)
					onDropAction(this as T, ptr);

				return;
			}

			if (ptr.evt == POINTER_INFO.INPUT_EVENT.DRAG)
			{
				// Moves with a squared delta below 0.1 are ignored.
				if (ptr.inputDelta.sqrMagnitude < 0.1f)
					return;

				if (isDragging)
				{
					Vector3 position = ptr.camera.ScreenToWorldPoint(ptr.devicePos);

					position.z = buttonDrag.gameObject.transform.position.z;
					buttonDrag.gameObject.transform.position = position;
				} 
				else
				{
					// check clip level and drag vector
					SpriteRoot root = buttonDrag.Control as SpriteRoot;
					// A button whose clip rect is smaller than 30% of its sprite size is mostly
					// cut off by the list edge and cannot be lifted. For example, height 100 with
					// clip height 25 gives 30 > 25, so the move scrolls the list.
					Rect clipRect = root.ClipRect;

					bool overdrag = Mathf.Abs(root.height) * 0.3f > Mathf.Abs(clipRect.height) ||
									Mathf.Abs(root.width) * 0.3f > Mathf.Abs(clipRect.width);

					if (!overdrag && CheckDragAngle(ptr))
					{
						SetDragging(true);
						// Scrolls the list to this button's row when the drag starts.
						scrollList.ScrollToItem(container.Index, scrollList.positionEaseDuration);
					}
					else
						scrollList.ListDragged(ptr);
				}
				return;
			}
		}

		private void OnButtonClicked()
		{
			if (isHidden || isDragging)
				return;

			if (onClickAtion != null)
				onClickAtion(this as T);
		}
	}

	protected void ResizeList(int itemsCount)
	{
		if (!wasStarted)
			Start();

		int count = buttonPrefabs.Length;
		// Ceiling division: 7 items with 3 prefabs gives 2 + 1 = 3 rows and 9 buttons, and buttons
		// 7 and 8 are hidden below.
		int need = itemsCount / count + ((itemsCount % count > 0) ? 1 : 0);
		// The count of existing rows comes from the list itself, so allContainers matches the list
		// only while the list holds just these rows.
		int exist = scrollList.Count;

		if (need > exist)
		{
			System.Array.Resize(ref allButtons, need * count);
			System.Array.Resize(ref allContainers, need);

			for (int i = exist; i < need; i++)
			{
				ContainerElement<T> element = new ContainerElement<T>(containerPrefab, count);

				element.CreateButtons(buttonPrefabs, scrollList);

				for (int j = 0; j < count; j++)
				{
					int ind = count * i + j;
					allButtons[ind] = element.buttons[j];
					allButtons[ind].onClickAtion += OnClickButton;
					allButtons[ind].onDropAction += OnDropButton;
				}

				scrollList.AddItem(element.container);
				allContainers[i] = element;
			}
		}

		if (need < exist)
		{
			// Rows are removed from the end so the indices of the remaining rows stay valid.
			for (int i = exist - 1; i >= need; i--)
			{
				ContainerElement<T> element = allContainers[i];
				scrollList.RemoveItem(i, false);
				RalreVoManager.instance.DestroyGameObject(element.container.gameObject);
			}
			System.Array.Resize(ref allButtons, need * count);
			System.Array.Resize(ref allContainers, need);
		}

		for (int i = 0; i < allButtons.Length; i++)
		{
			// Every button is updated, which also shows again any button hidden by an earlier
			// smaller count.
			allButtons[i].SetVisibility(i >= itemsCount);
		}
	}

	public virtual void Start()
	{
		if (wasStarted)
			return;

		wasStarted = true;

		RalreVoManager.instance.AddScroll(scrollList);
	}

	/// <summary>
	/// Does nothing if the tapped button is already tapped. Otherwise it sets Tap only on the
	/// tapped button among the visible ones and records it as SelectedButton. Hidden buttons keep
	/// their Tap state.
	/// </summary>
	protected virtual void OnClickButton(T button)
	{
		if (!wasStarted)
			return;

		if (!button.button.Tap)
		{
			for (int i = 0; i < allButtons.Length; i++)
			{
				if (allButtons[i].IsHidden)
					continue;

				allButtons[i].button.Tap = allButtons[i] == button;
				if (allButtons[i].button.Tap)
					SelectedButton = allButtons[i];
			}
		}
	}

	/// <summary>
	/// The first drop target whose BoxCollider is hit by the pointer ray receives the button. Null
	/// entries and other collider types are skipped.
	/// </summary>
	protected virtual void OnDropButton(T button, POINTER_INFO ptr)
	{
		if (!wasStarted)
			return;

		if (dropElementsColliders == null || dropElementsColliders.Length == 0)
			return;

		RaycastHit hit;
		for (int i = 0; i < dropElementsColliders.Length; i++)
		{
			if (dropElementsColliders[i] == null)
				continue;

			BoxCollider collider2d = dropElementsColliders[i].collider as BoxCollider;
			if (collider2d == null)
				continue;

			if (collider2d.Raycast(ptr.ray, out hit, float.MaxValue))
			{
				DropButtonOnObject(button, dropElementsColliders[i]);
				return;
			}
		}
	}

	/// <summary>
	/// The base version turns dragging off for every button, and subclasses override it to choose
	/// per button.
	/// </summary>
	protected virtual void SetDragable()
	{
		if (!wasStarted)
			Start();

		for (int i = 0; i < allButtons.Length; i++)
		{
			allButtons[i].SetDragable(false);
		}
	}

	/// <summary>
	/// The base version takes no action, so a drop has an effect only through an override.
	/// </summary>
	protected virtual void DropButtonOnObject(T button, GameObject dropping)
	{
		if (!wasStarted)
			return;
	}

	protected virtual void StopButtonsDragging()
	{
		if (!wasStarted)
			return;

		for (int i = 0; i < allButtons.Length; i++)
		{
			allButtons[i].StopDraggingImmediate();
		}
	}
}
