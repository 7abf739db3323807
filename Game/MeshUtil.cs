/*
 * Declares four view directions and a three-member TextBand enum.
 */
using System.Runtime.CompilerServices;

using UnityEngine;

public enum ViewDirection
{
	UP,
	LEFT,
	DOWN,
	RIGHT
}

public enum TextBand {
	X,
	Y,
	Z
}
