/*
 * Tweens the object's scale and local position on an ease-in curve, where progress is the square
 * of elapsed time over duration. Only one scale tween runs at a time, restarted by AnimationScale.
 * Moves are queued and play in order, each starting where the previous one ended. Awake is also
 * called lazily from Update and the public methods, so they work even when called before Awake.
 */
using UnityEngine;
using System.Collections.Generic;

public class IgMainMenu_StandartGUIAnimations : MonoBehaviour
{
	[System.Serializable]
	private class moveQueueItem
	{
		public Vector3 right;
		public float time;
		public moveQueueItem() {}
		public moveQueueItem(Vector3 r, float t) {
			right = r;
			time = t;
		}
	}
	
	private GameObject go;
	private float scaletimeall = 1;
	private float scaleright = 1;
	private float movetimeall = 1;
	private Vector3 moveleft = Vector3.zero;
	private Vector3 moveright = Vector3.zero;

	private float scaletime;
	private bool scaleflag = false;
	private float scaleleft = 0;
	private float movetime;
	private bool moveflag = false;
	
	private Queue<moveQueueItem> moveQueue;
	
	public bool isAnimated
	{
		get
		{
			return moveflag || scaleflag || moveQueue.Count>0;
		}
	}
	
	public void StopAllAnimation()
	{
		moveQueue.Clear();
		
		scaleflag = false;
		// Scale resets to 1, but position stays wherever the current move left it.
		go.transform.localScale = new Vector3(1,1,1);
		moveflag = false;
	}
	
	/// <summary>
	/// Example: left 0, right 10, now 0.5, max 1 gives 0 + 10·0.25 = 2.5. A duration near zero
	/// jumps straight to right.
	/// </summary>
	private float LeftToRight(float left, float right, float now, float max)
	{
		return  max > 0.00001 ? left + (right - left) * (now / max) * (now / max) : right;
	}
	private void Awake()
	{
		go = gameObject;
		moveQueue = new Queue<moveQueueItem>();
	}
	
	private void Update()
	{
		if (moveQueue == null) 
			Awake();
		
		if (scaleflag)
		{
			scaletime += Time.deltaTime;
			// While running, z scale stays 1; the final snap sets all three axes to scaleright.
			go.transform.localScale = new Vector3(LeftToRight(scaleleft, scaleright, scaletime, scaletimeall),
								LeftToRight(scaleleft, scaleright, scaletime, scaletimeall), 1.0f);
			if (scaletime >= scaletimeall)
			{
				go.transform.localScale = new Vector3(scaleright, scaleright, scaleright);
				scaleflag = false;
			}
		}
		
		if (!moveflag && moveQueue.Count>0)
		{
			// The start point is read at dequeue time, so queued moves chain from each other's end
			// positions.
			moveQueueItem mv = moveQueue.Dequeue();
			movetime = 0;
			movetimeall = mv.time;
			moveleft = go.transform.localPosition;
			moveright = mv.right;
			moveflag = true;
		}
		
		if (moveflag)
		{
			movetime += Time.deltaTime;
			go.transform.localPosition = new Vector3(LeftToRight(moveleft.x, moveright.x, movetime, movetimeall),
												   LeftToRight(moveleft.y, moveright.y, movetime, movetimeall),
												   LeftToRight(moveleft.z, moveright.z, movetime, movetimeall));
			if (movetime >= movetimeall)
			{
				go.transform.localPosition = moveright;
				moveflag = false;
			}
		}
	}
	
	public void AnimationScale(float left, float right, float time)
	{
		if (moveQueue == null) 
			Awake();
		
		// Applies the start scale at once and replaces any running scale tween.
		go.transform.localScale = new Vector3(left,left,left);
		scaletime = 0;
		scaletimeall = time;
		scaleleft = left;
		scaleright = right;
		scaleflag = true;
	}
	
	public void AnimationMove(Vector3 right, float time)
	{
		if (moveQueue == null) 
			Awake();
		
		moveQueue.Enqueue(new moveQueueItem(right, time));
	}
}
