/*
 * The fallback tool with ID -1: a single cell that acts as a chisel and cannot be placed. Its
 * quantity and time getters return -1, and their setters ignore writes.
 */
using UnityEngine;

public class ToolDefault : Tool
{
    /// <summary>
    /// -1 is also the ID PlacedToolBadger uses for a null tool, so both take its plane path.
    /// </summary>
    public override int dataID        { get { return -1; } }
    public override int CurrentPurchaseInstanceID { get { return 0; } }
    public override int QuantityAvailable           { get { return -1; } set { ; } }
    public override int QuantityOwned               { get { return -1; } set { ; } }
    public override float TimeRemaining { get { return -1; } set { ; } }
    public void Init(ToolManager manager)
    {
        cols = 1;
        rows = 1;
        affect = new byte[]{ 1 };
        timeToUse = -1f;
        IsChisel = true;
        Placeable = false;
        InitBase(manager);
    }
}
