/*
 * Names two text directions; FORWARD is 0 and so the default value.
 */
using System.Runtime.CompilerServices;

using UnityEngine;

public enum QuadTextDirection
{
	FORWARD,
	REVERSE
}
