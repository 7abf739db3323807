using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hands out cubelet shatter effects, reusing finished ones. At most maxEffects run at once; past
/// that the oldest is cut short and reused.
/// </summary>
public class FXManager : MonoBehaviour
{
	public int maxEffects = 32;
	private readonly List<CubletFX> effects = new List<CubletFX>();
	private int nextToReuse;

	public CubletFX GetNextAvailableFX()
	{
		foreach (CubletFX fx in effects)
		{
			if (fx.Ready)
				return fx;
		}
		if (effects.Count >= maxEffects)
		{
			CubletFX oldest = effects[nextToReuse];
			nextToReuse = (nextToReuse + 1) % effects.Count;
			oldest.ForceReady();
			return oldest;
		}
		GameObject fxObject = new GameObject("CubletFX");
		fxObject.transform.parent = transform;
		CubletFX newFX = fxObject.AddComponent<CubletFX>();
		effects.Add(newFX);
		return newFX;
	}
}
