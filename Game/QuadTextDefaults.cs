/*
 * Holds an unchanging pair of a text direction and a position side, which QuadText reads to seed a
 * label's side.
 */
using UnityEngine;

public class QuadTextDefaults {
	private QuadTextDirection direction;
	private PositionSide positionSide;
	
	public QuadTextDefaults(QuadTextDirection direction, PositionSide positionSide) {
		this.direction = direction;
		this.positionSide = positionSide;
	}
	
	public QuadTextDirection Direction {
		get { return direction; }
	}
	
	public PositionSide PositionSide {
		get { return positionSide; }
	}
}
