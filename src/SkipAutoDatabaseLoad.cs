/*
 * Marker attribute that can only be applied to fields; it has no data or behaviour of its own.
 */
using UnityEngine;
using System;

[AttributeUsage(AttributeTargets.Field)]
public class SkipAutoDatabaseLoad : Attribute
{
	public SkipAutoDatabaseLoad()
	{
	}
}
