using UnityEngine;

/// <summary>
/// Floating number that follows a world point or sits at a screen position, fading and rising, and
/// is returned to a pool when done.
/// </summary>
public class NumberDisplayer : HUDFloatingDisplayer {

    private NumberMeshObject numberMeshObj;
    private Vector3 numObjWorldPos;

    public static float numberDisplayerSize = 1f;

    public override IHUDFadeable hUDObjectFade
    {
        get
        {
            return this.numberMeshObj;
        }
    }

    public override IHUDPositionable hUDObjectPos
    {
        get
        {
            return this.numberMeshObj;
        }
    }

    public void OnEnable()
    {
        // instantiate our mesh object
        this.numberMeshObj = new NumberMeshObject(HUDManager.Me, true, false);
        // Parked off-screen at (-10, -10) until a Show call places it.
        this.numberMeshObj.Offset = new Vector2(-10, -10);
        this.numberMeshObj.Size = numberDisplayerSize;
        this.numberMeshObj.Origin = HUDElementSuper.OriginPosition.BottomLeft;
    }

    public void ShowNumberAtWorldPosition(CubeletTextManager textManager, Vector3 position, float floatSpeed, float fadeLength, float startingAlpha, int number, bool xPrefix, bool coinPrefix, bool withFade = true, bool withFloat = true)
    {
        // set the mesh object to not follow the tumbling canvas
        this.numberMeshObj.IgnoreCanvasRotation(true);

        // do the base display
        this.ShowAtWorldPosition(textManager, position, floatSpeed, fadeLength, startingAlpha, withFade, withFloat);

        // set the number on the mesh object
        this.numberMeshObj.Set(number, xPrefix, coinPrefix);

        // set the alignply object (because that's how alignment works currently, but we want
        // our number to be centred
        this.numberMeshObj.NumberAlignment = NumberElementSuper.Alignment.CENTRE;

        // hang on to the object, and add it to our update chain
        this.numObjWorldPos = position;

        // give it an alpha
        Color col = this.numberMeshObj.GetColor(); col.a = this._startingAlpha;
        this.numberMeshObj.SetNormalColor(col);

        // initial push of the element to our position
        this.KeepElementAtWorldPosition(this.numberMeshObj, this.numObjWorldPos, true);
    }

    public void ShowNumberAtScreenPosition(CubeletTextManager textManager, Vector2 offsetFromCentre, int number, float floatSpeed, float fadeLength, float startingAlpha, bool xPrefix, bool coinPrefix, bool withFade = true, bool withFloat = true)
    {
        // do the base display
        this.ShowAtScreenPosition(textManager, floatSpeed, fadeLength, startingAlpha, withFade, withFloat);

        // set the number on the mesh object
        this.numberMeshObj.Set(number, xPrefix, coinPrefix);

        // set the alignply object (because that's how alignment works currently, but we want
        // our number to be centred
        this.numberMeshObj.NumberAlignment = NumberElementSuper.Alignment.CENTRE;

        // undo the setting to not follow the tumbling canvas
        this.numberMeshObj.IgnoreCanvasRotation(false);

        // set offsets for the origin position
        this.SetElementScreenPositionFromCentre(offsetFromCentre, this.numberMeshObj);

        // give it an alpha
        Color col = this.numberMeshObj.GetColor(); col.a = this._startingAlpha;
        this.numberMeshObj.SetNormalColor(col);
    }

    protected override void FlagAsFree()
    {
        // Returns this displayer to the manager's pool so it can be reused instead of destroyed.
        this.cubletTextManager.HUDNumberDisplayerPool.FlagFreeItem(this);
    }

    void Update()
    {
        // check if we're finished
        if (!this.finished)
        {
            // update our position
            if (this.worldPositioned)
            {
                this.KeepElementAtWorldPosition(this.numberMeshObj, this.numObjWorldPos, false);
            }
            else
            {
                this.KeepNumberAtScreenPosition(this.numberMeshObj);
            }
        }
    }

    public void Destroy()
    {
        if (this.numberMeshObj != null) this.numberMeshObj.Destroy();
    }
}
