/*
 * A read-only contract of a progress value and a done flag, implemented by the progress wrappers.
 */
using UnityEngine;

public interface IgProgress
{
	float	progress	{ get; }
	bool	isDone		{ get; }
}
