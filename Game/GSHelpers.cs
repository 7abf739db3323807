/*
 * Vector maths shared by the two-input gestures: signed angles, agreement of direction and change
 * in separation.
 */
using UnityEngine;

public static class GSHelpers
{
	public static readonly Vector3 zeroV3 = new Vector3 (0, 0, 0);
	public static readonly Vector2 zeroV2 = new Vector2 (0f, 0f);

	public static float GetSignedAngleInDeg(Vector2 lhs, Vector2 rhs)
	{
		var dot = lhs.x * rhs.x + lhs.y * rhs.y;   // dot product
		var det = lhs.x * rhs.y - lhs.y * rhs.x;   // determinant

		// Atan2 of the cross term and the dot gives the counterclockwise angle from lhs to rhs;
		// lhs (1,0) and rhs (0,1) give dot 0 and det 1, so 90.
		var angle = Mathf.Atan2(det, dot) * Mathf.Rad2Deg;

		return angle;
	}

	/// <summary>
	/// Plain dot product; with normalised inputs it is the cosine between the directions, -1 for
	/// opposite and 1 for equal.
	/// </summary>
	public static float MoveDirection(Vector2 lhs, Vector2 rhs)
	{
		return lhs.x * rhs.x + lhs.y * rhs.y;
	}

	public static float GetDeltaDistanceAppart(GSInput first, GSInput second)
	{
		var currentDist = first.Position - second.Position;
		var originalDist = first.LastPosition - second.LastPosition;

		// Positive when the inputs spread apart since their last positions: a separation of 10
		// that becomes 12 returns 2.
		return currentDist.magnitude - originalDist.magnitude;
	}
}
