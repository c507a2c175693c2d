/*
 * Serializes an IgCameraTask with no data; loading creates a fresh task and finishes it at once,
 * so a restored base task never executes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Serialization;
using Object = UnityEngine.Object;

// serialize base task
[Serialization.SubTypeSerializerAttribute(typeof(IgCameraTask))]
public class SerializeIgCameraTask : SerializerExtensionBase<IgCameraTask>
{
	public override IEnumerable<object> Save( IgCameraTask target )
	{
		return new object[0];
	}

	public override object Load( object[] data, object instance )
	{
		var inst = new IgCameraTask();
		inst.Finish();

		return inst;
	}
};
