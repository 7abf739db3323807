/*
 * A Tool whose ID, purchase instance, owned quantity and timer are read from and written to a
 * CubeData.Item. QuantityAvailable subtracts the number of this tool currently placed, while its
 * setter writes the owned quantity directly. Init must run before any property is read, because
 * every property reads toolItem.
 */
using UnityEngine;

public class ToolDataDriven : Tool
{
    protected CubeData.Item toolItem;
    public override int dataID        { get { return toolItem.ItemType; } }
    public override int CurrentPurchaseInstanceID { get { return toolItem.CurrentPurchaseInstance; } }
    /// <summary>
    /// For example, 5 owned with 2 placed gives 3 available.
    /// </summary>
    public override int QuantityAvailable           { get { return toolItem.quantity - toolManager.NumberPlaced(this); } set { toolItem.quantity = value; } }
    public override int QuantityOwned               { get { return toolItem.quantity; } set { toolItem.quantity = value; } }
    public override float TimeRemaining { get { return toolItem.timeRemaining; } set { toolItem.timeRemaining = value; DetermineIfTimedToolStarted(); } }
    public void Init(CubeData.Item item, ToolManager manager)
    {
        InitBase(manager);
        toolItem = item;
        DetermineIfTimedToolStarted();
    }
}
