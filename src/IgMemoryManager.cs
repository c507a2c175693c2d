/*
 * Forces a full garbage collection when ReceiveMemoryWarning is called and ignores the message.
 */
using UnityEngine;

public class IgMemoryManager : MonoBehaviour {
	public void ReceiveMemoryWarning( string message ) {
		CollectGarbage();
	}

	void CollectGarbage() {
		System.GC.Collect();
	}
}
