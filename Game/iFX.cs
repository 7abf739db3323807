/*
 * Contract requiring a read-only Ready flag and a ForceReady method from implementers.
 */
using System.Runtime.CompilerServices;

using UnityEngine;


public interface iFX
{
	bool Ready { get; }
	void ForceReady();
}
