/*
 * Base component that gesture instances share with the system. Each frame PostInputUpdate hands
 * OnUpdate the combined input state or, when a mask is set, the single input at the mask's index.
 */
using UnityEngine;

public abstract class GestureBase : MonoBehaviour
{
    private GSInputMask mask;

    #region Properties

    /// <summary>
    /// Returning true makes the gesture system create one copy per input slot, each with its own
    /// mask.
    /// </summary>
    public virtual bool InputsProcessedSeperately
    {
        get { return false; }
    }

    public GSInputMask Mask
    {
        get { return mask; }
        set { mask = value; }
    }

    #endregion

    public void PostInputUpdate()
    {
        if (mask == null)
        {
            OnUpdate(GestureSystem.InputState);
        }
        else
        {
            OnUpdate(GestureSystem.Instance.GetInput(mask.Index));
        }
    }

	public abstract void OnUpdate(IGSInput inputState);
}
