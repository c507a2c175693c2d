/*
 * Shows the lt entry for the current game language (0 English, 1 Russian, 2 French) by
 * instantiating its prefab under parent and destroying any earlier instances. StandartShow runs on
 * Awake and can be called again to refresh after a language change. On its first call it can also
 * make parent a button that invokes a named method on press.
 */
using UnityEngine;

public class IgMainMenu_Logic_IgLocalizedTexture : MonoBehaviour
{
	[System.Serializable]
	public class Localized
	{
		public GameObject pr;
		[HideInInspector]
		public GameObject go;
		/// <summary>
		/// A negative state leaves the sprite as instantiated; zero or more is passed to the
		/// PackedSprite's SetState.
		/// </summary>
		public int state = -1;
	}
	
	public bool isButton;
	public int boxColliderX;
	public int boxColliderY;
	public GameObject parent;
	public MonoBehaviour scriptWithMethodToInvoke;
	public string methodToInvoke;
	
	public Localized[] lt;
	
	private bool wasAwake = false;
	
	private void Awake()
	{
		StandartShow();
	}
	
	private void myAwake()
	{
		// The collider uses boxColliderX/Y only when both are positive; otherwise it takes the
		// size of the first PackedSprite under parent.
		if (isButton)
		{
			BoxCollider bc = parent.AddComponent<BoxCollider>();
			IgInvisibleControl ic = parent.AddComponent<IgInvisibleControl>();
			if (boxColliderX > 0 && boxColliderY > 0)
			{
				bc.size = new Vector3(boxColliderX, boxColliderY, 1);			
			}
			else
			{		
				PackedSprite s = parent.GetComponentInChildren<PackedSprite>();
				bc.size = new Vector3(s.width, s.height, 1);		
			}
			
			ic.AddInputDelegate(OnInput);
		}
		
		wasAwake = true;
	}
	
	public void StandartShow()
	{
		if (IgGameOptions.instance.language == "ENGLISH")
		{
			Show(0);
		}		
		if (IgGameOptions.instance.language == "RUSSIAN")
		{
			Show(1);
		}
		if (IgGameOptions.instance.language == "FRENCH")
		{
			Show(2);
		}
		
		// The button setup runs once, since StandartShow may be called repeatedly.
		if (!wasAwake)
		{
			myAwake();
		}
	}
	
	public void StandartHide()
	{
		Util.SetActiveRecursivelySafe(parent, false);
	}
	
	public void StandartBack()
	{
	}
	
	private void Show(int i)
	{
		// A missing entry, prefab or parent leaves whatever is currently shown untouched.
		if (i >= lt.Length) return;
		if (lt[i].pr == null) return;
		if (parent == null) return;
		
		for (int j = 0; j < lt.Length; ++j)
		{
			if (lt[j].go != null)
				Destroy(lt[j].go);
		}
		
			lt[i].go = Radical.AddChild(parent, lt[i].pr.transform);
			
			if (lt[i].state >= 0)
			{
				lt[i].go.GetComponentInChildren<PackedSprite>().SetState(lt[i].state);
			}
		
		// Reapplies parent's active state recursively so the new child matches it.
		Util.SetActiveRecursivelySafe(parent, Util.IsActiveSafe(parent));
	}
	
	private void OnInput(ref POINTER_INFO ptr) 
	{
		switch(ptr.evt)
		{
		case POINTER_INFO.INPUT_EVENT.PRESS:
			if(scriptWithMethodToInvoke != null)
			{
				// Calls the method named by methodToInvoke on the target by name, through
				// MonoBehaviour.Invoke.
				scriptWithMethodToInvoke.Invoke( methodToInvoke, 0.0f );
			}
			break;
		}
	}
	
	public void ExampleInvoke()
	{
		
	}
}
