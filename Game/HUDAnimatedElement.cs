using UnityEngine;

/// <summary>
/// A HUD sprite that loops through the sprite-sheet frames from one image type to another at a
/// fixed rate, e.g. Coin_Spin_1 to Coin_Spin_14.
/// </summary>
public class HUDAnimatedElement : HUDElement
{
	private ImageType firstType;
	private int frameCount = 1;
	private float fps;
	private float animationTime;

	public void Assign(ImageType first, ImageType last, int index, float fps)
	{
		firstType = first;
		frameCount = Mathf.Max(1, (int)last - (int)first + 1);
		this.fps = fps;
		animationTime = 0;
		Assign(first, index);
	}

	protected override void Update()
	{
		base.Update();
		if (fps <= 0)
			return;
		animationTime += Time.deltaTime;
		ChangeType((ImageType)((int)firstType + (int)(animationTime * fps) % frameCount));
	}
}
