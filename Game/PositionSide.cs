/*
 * Names two position sides; TOP is 0 and so the default value.
 */
using System.Runtime.CompilerServices;

using UnityEngine;

public enum PositionSide
{
	TOP,
	BOTTOM
}
