/*
 * Declares the phases of one input contact and the gesture states tracked around them.
 */
using System.Runtime.CompilerServices;

using UnityEngine;

public enum InputPhase
{
	/// <summary>
	/// NONE is 0, so default(InputPhase) reads as no input.
	/// </summary>
	NONE,
	BEGAN,
	MOVED,
	ENDED,
	STATIONARY
}

public enum InputState
{
	Ready,
	Dragging,
	Pinching
}
