/*
 * Fixed input index that makes a gesture read a single input instead of the combined state.
 */
using System;

public class GSInputMask
{
	private int index;

	public GSInputMask(int index)
	{
		this.index = index;
	}

	public int Index {
		get {
			return index;
		}
	}
}
