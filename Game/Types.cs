/*
 * Shared enums and interfaces used across the game: game modes, cube faces, face-orientation bit
 * flags, game event kinds, feature flags, and contracts for HUD elements and touch input. None of
 * these hold state or behaviour of their own; implementing classes supply it.
 */
using CubeData;

public enum GameMode
{
    Online,
    Offline,
    TestOffline,
    TestOnline
}

public enum Face
{
    Forward,
    Left,
    Right,
    Back,
    Top,
    Bottom
}

/// <summary>
/// FaceOri is a bit set. Up, Down, Left and Right each take one bit, so Horizontal (12) is Left
/// plus Right and Vertical (3) is Up plus Down. Test a value with a bitwise AND, because a plain
/// equality check does not match a combined value.
/// </summary>
public enum FaceOri
{
    Up = 1,
    Down = 2,
    Left = 4,
    Right = 8,
    Horizontal = 4 | 8,
    Vertical = 1 | 2
}

public struct FacebookFriend {
    public string friend_id;
    public string friend_name;
}

public interface ISpriteSheetHudElement
{
    void ChangeType(HUDElement.ImageType type);
    void ChangeTypeRolling(HUDElement.ImageType newType, float runningTime, bool spinUp, int maxDigit);
}

public interface IHUDPositionable {
    UnityEngine.Vector2 Offset { get; set; }
    HUDElementSuper.OriginPosition Origin { set; }
    float ElementWidth { get; }
    float ElementHeight { get; }
}

public interface IHUDFadeable {
    void SetNormalColor(UnityEngine.Color c, float fadeTime = -1);
    UnityEngine.Color GetColor();
}

public interface IHUDElementSnappable {
    UnityEngine.Vector3 GetVertAtIndex(int index);
}

public interface IGSInput {
    int Count { get; }
    UnityEngine.Vector2 Position { get; }
    UnityEngine.Vector2 LastPosition { get; }
    float DistFromStart { get; }
    GSInput OldestInput { get; set; }
    bool AllMoved { get; }
    int GetFingerIDFromMap(int id);
    GSInput GetInput(int id);
    bool Expired(float expiryTime);
    bool HasLostInputLock(int[] inputIDs);
}

public enum GameEventType {
    CubeTap,
    MISS,
    TEMPLATETOOLMISS,
    LEVELUP,
    COMBOLOST,
    BUTTONTAP,
    LEAVINGLOD1ANDLAUNCH,
    ENDZOOMINCUBE,
    GAMELOAD,
    MAINMENUOPENED,
    MAINMENUCLOSED,
    MAINMENUBEINGHELD,
    ITEMEQUIPPED,
    ITEMDEQUIPPED,
    WHITEOUT,
    AUTOZOOMING,
    TOOLPLACED,
    FINGERTAPPEDCUBEFACE,
    PLACEABLE_TOOL_FIRED,
    NON_CHISEL_TEMPLATE_TOOL_FIRED,
    CHISEL_TEMPLATE_TOOL_FIRED,
    NEW_HIGH_SCORE,
    CUBE_TAP_BIG_CHISEL,
    CURRENT_TOOL_EXPIRED,
    CLEAR_SCREEN,
    LAYER_CLEARED,
    SHOP_ITEM_BOUGHT,
    OTHER_PLAYER_SHATTER,
    BADGER_BUMPED,
    BADGER_FALLING,
    BADGER_BEGUN,
    GOLDEN_BADGER_FOUND,
    PAINT_PLACED,
    PAINT_REMOVED,
    PAINTING_CONTINUOUS,
    PAINTING_CONTINUOUS_REMOVED
};

/// <summary>
/// These values are bit masks, not sequential numbers. AUTO_TAPPER_PERMANENT (0x0008) is listed
/// after AUTO_TAPPER_MULTIPLIER (0x0010) but holds the lower bit, so declaration order does not
/// follow bit order.
/// </summary>
public enum FeatureBitFlag
{
    GOLDEN_BADGERS = 0x0004
    , AUTO_TAPPER_MULTIPLIER = 0x0010
    , AUTO_TAPPER_PERMANENT = 0x0008
};
