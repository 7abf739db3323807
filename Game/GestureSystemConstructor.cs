/*
 * On enable, spawns the touch or mouse gesture system chosen by systemType, then destroys its own
 * object. Only osx picks the mouse system; ios and autoSelect both create the touch system.
 */
using UnityEngine;

public class GestureSystemConstructor : MonoBehaviour
{
    public enum SystemType { autoSelect, ios, osx };

    public GestureSystem MouseSystem;
    public GestureSystem TouchSystem;

    public SystemType systemType;

    void OnEnable()
    {
        switch (systemType)
        {
            case SystemType.ios:
                Instantiate(TouchSystem);
                break;
            case SystemType.osx:
                Instantiate(MouseSystem);
                break;
            default:
                Instantiate(TouchSystem);
                break;
        }

        Destroy(gameObject);
    }
}
