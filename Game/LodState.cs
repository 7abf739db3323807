/*
 * Lists four LodState values; Lod4 is 0 and Lod0 is 3, so numeric order runs opposite to the name
 * digits.
 */
using System.Runtime.CompilerServices;

using UnityEngine;

public enum LodState
{
	Lod4,
	Lod2,
	Lod1,
	Lod0
}
