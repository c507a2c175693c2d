/*
 * Forwards animation events on an object to subscribed callbacks, and plays a named child's
 * particle effects with an optional camera explosion effect.
 */
using UnityEngine;
using System;


[AddComponentMenu("IG/Animation Event Handler")]
public class IgAnimationEventHandler : MonoBehaviour {

    public event Action<AnimationEvent> onEvent;

    public static void Subscribe(GameObject obj, Action<AnimationEvent> e) {
        if (obj == null) return;
        IgAnimationEventHandler eh = obj.GetComponent<IgAnimationEventHandler>();
        // Objects without this component are skipped without notice, so the callback is never
        // attached.
        if (eh == null) return;
        eh.onEvent += e;
    }


    public static void PlayFX(GameObject obj, string fx) {
        if (obj == null) return;
        GameObject o = obj.FindChild(fx);
        if (o == null) return;
        // Play(true) also starts the particle systems under the child's own children.
        o.transform.particleSystem.Play(true);

        var shake = o.GetComponentIfExist<IgCameraFxExplosion>();
        if (shake != null)
            shake.Fire();
    }

    void Event(AnimationEvent ev) {
        if (onEvent != null)
            onEvent(ev);
    }

}
