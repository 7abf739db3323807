/*
 * Fades a HUD element's alpha to zero and drifts it by a growing amount, placed either at a world
 * point projected onto the screen or at an offset from screen centre. A subclass supplies the fade
 * and position interfaces and FlagAsFree, then starts the effects through one of the Show methods.
 * The FadeText and FloatText coroutines run side by side and share floatPos and the two finished
 * flags. Whichever coroutine ends last calls FlagAsFree, zeroes floatPos and sets finished, and
 * the Keep methods add floatPos to the element's offset.
 */
using UnityEngine;
using System.Collections;

public abstract class HUDFloatingDisplayer : MonoBehaviour {

    /// <summary>
    /// _fadeLength, in seconds, bounds both the fade and the float; floatPos accumulates deltaTime
    /// times _floatSpeed until both effects end.
    /// </summary>
    protected float _fadeLength,
                    _floatSpeed,
                    _startingAlpha,
                    floatStartTime,
                    fadeStartTime,
                    floatPos;

    public abstract IHUDFadeable hUDObjectFade {get;}
    public abstract IHUDPositionable hUDObjectPos {get;}

    protected bool worldPositioned;

    private Vector2 _posFromCentre;

    protected bool finished;
    protected bool floatingFinished;
    protected bool fadingFinished;


    /// <summary>
    /// Screen size captured when the centre-relative position was last set; a mismatch with
    /// HUDManager's size makes KeepNumberAtScreenPosition re-place the element using
    /// _posFromCentre.
    /// </summary>
    private float screenWidth,
                  screenHeight;

    /// <summary>
    /// Computed only on an initial positioning call and reused on later frames, so the element
    /// keeps the same clamped shift from its projected point.
    /// </summary>
    protected Vector2 screenPaddingAdjustment;

    protected CubeletTextManager cubletTextManager;
    protected ViewData viewData;

    protected abstract void FlagAsFree();

    protected HUDFloatingDisplayer() {}

    protected virtual void ShowAtWorldPosition(CubeletTextManager textManager, Vector3 position, float floatSpeed, float fadeLEngth,float startingAlpha, bool withFade = true, bool withFloat = true) {

        cubletTextManager = textManager;
        worldPositioned = true;
        _floatSpeed = floatSpeed;
        _fadeLength = fadeLEngth;
        _startingAlpha = startingAlpha;
        finished = false;
        viewData = cubletTextManager.viewData;

        // Stopping by name matches the string-started coroutines, so a repeat call restarts both
        // effects. Both flags are set true first so a disabled effect counts as done and the other
        // coroutine alone frees the displayer; with both effects off nothing calls FlagAsFree and
        // finished stays false.
        StopCoroutine("FadeText");
        StopCoroutine("FloatText");
        fadingFinished = true;
        floatingFinished = true;

        if (withFade) {
            StartCoroutine("FadeText");
        }
        if (withFloat) {
            StartCoroutine("FloatText");
        }

    }

    protected virtual void ShowAtScreenPosition(CubeletTextManager textManager, float floatSpeed, float fadeLength, float startingAlpha, bool withFade = true, bool withFloat = true) {

        cubletTextManager = textManager;
        worldPositioned = false;
        _floatSpeed = floatSpeed;
        _fadeLength = fadeLength;
        _startingAlpha = startingAlpha;
        finished = false;
        viewData = cubletTextManager.viewData;

        StopCoroutine("FadeText");
        StopCoroutine("FloatText");
        fadingFinished = true;
        floatingFinished = true;

        if (withFade) {
            StartCoroutine("FadeText");
        }
        if (withFloat) {
            StartCoroutine("FloatText");
        }

    }

    IEnumerator FadeText() {
        fadingFinished = false;
        fadeStartTime = Time.time;

        while(Time.time - fadeStartTime < _fadeLength) {
            Color c = hUDObjectFade.GetColor();
            // Alpha falls linearly from _startingAlpha toward zero; with starting alpha 1 and a 2
            // s fade, 0.5 s in gives 1 - 1 * 0.25 = 0.75.
            c.a = _startingAlpha - ((_startingAlpha * ((Time.time - fadeStartTime) / _fadeLength)));
            hUDObjectFade.SetNormalColor(c);
            yield return new WaitForEndOfFrame();
        }
        // The loop can exit with alpha still slightly above zero, so it is forced to exactly 0.
        Color c2 = hUDObjectFade.GetColor();
        c2.a = 0;
        hUDObjectFade.SetNormalColor(c2);

        fadingFinished = true;
        if(floatingFinished) {
            FlagAsFree();
            floatPos = 0;
            finished = true;
        }

        yield break;
    }

    IEnumerator FloatText() {
        floatingFinished = false;
        floatStartTime = Time.time;

        // The float also lasts _fadeLength seconds; at speed 40, 0.5 s adds about 20 to floatPos.
        // floatPos is not cleared when the float starts, only when both effects have ended.
        while(Time.time - floatStartTime < _fadeLength) {
            floatPos += (Time.deltaTime * _floatSpeed);
            yield return new WaitForEndOfFrame();
        }

        floatingFinished = true;
        if(fadingFinished) {
            FlagAsFree();
            floatPos = 0;
            finished = true;
        }

        yield break;
    }

    protected void SetElementScreenPositionFromCentre(Vector2 posFromCentre, IHUDPositionable elemPos) {
        _posFromCentre = posFromCentre;
        // Offset is half the screen in DPI-scaled units plus the requested shift: a 1080-pixel
        // width at DPIScale 2 gives x = 270 + posFromCentre.x.
        float dpiScale = 1f / HUDManager.DPIScale();

        //bottom left is actually centre
        elemPos.Origin = HUDElementSuper.OriginPosition.BottomLeft;
        elemPos.Offset = new Vector3(
            HUDManager.Me.screenWidth * 0.5f * dpiScale + posFromCentre.x,
            HUDManager.Me.screenHeight * 0.5f * dpiScale + posFromCentre.y);

        screenWidth = HUDManager.Me.screenWidth;
        screenHeight = HUDManager.Me.screenHeight;
    }

    protected void KeepElementAtWorldPosition(IHUDPositionable hudPositionable, Vector3 position, bool initalPositioning = false) {

        // The local point is moved into world space by the current face's matrix, then its depth
        // is replaced with a value tied to CubeDataManager.size.
        position = viewData.CurrentFaceTransform.localToWorldMatrix * position;
        position.z = CubeDataManager.size * 0.005f;

        hudPositionable.Origin = HUDElementSuper.OriginPosition.BottomLeft;

        Vector2 screenPos = Camera.main.WorldToScreenPoint(position);

        // floatPos is added along the screen's up direction for each orientation (+y, -y, +x, -x)
        // before dividing by DPIScale; any other orientation value leaves screenPos in raw pixels
        // with no drift.
        if (HUDManager.Me.screenOrientation == 0) {
            screenPos.x = screenPos.x / HUDManager.DPIScale();
            screenPos.y = (screenPos.y + floatPos) / HUDManager.DPIScale();
        }
        else if (HUDManager.Me.screenOrientation == 180) {
            screenPos.x = screenPos.x / HUDManager.DPIScale();
            screenPos.y = (screenPos.y - floatPos) / HUDManager.DPIScale();
        }
        else if (HUDManager.Me.screenOrientation == 90) {
            screenPos.x = (screenPos.x + floatPos) / HUDManager.DPIScale();
            screenPos.y = screenPos.y / HUDManager.DPIScale();
        }
        else if (HUDManager.Me.screenOrientation == 270) {
            screenPos.x = (screenPos.x - floatPos) / HUDManager.DPIScale();
            screenPos.y = screenPos.y / HUDManager.DPIScale();
        }


        if(initalPositioning) {
            float newX = screenPos.x;
            float newY = screenPos.y;

            float minX;
            float maxX;
            float minY;
            float maxY;

           // In landscape the axes swap, so element width bounds y and height bounds x. In
           // portrait with DPIScale 1, a 1000-wide screen and a 100-wide element, x is kept within
           // 50..950, so a projected x of 20 yields an adjustment of +30.
           if (HUDManager.Me.screenOrientation == 0 || HUDManager.Me.screenOrientation == 180) {
                minX = 0.5f * hudPositionable.ElementWidth / HUDManager.DPIScale(); //min 0.5 element width from edge
                maxX = HUDManager.Me.screenWidth / HUDManager.DPIScale() - (0.5f * hudPositionable.ElementWidth / HUDManager.DPIScale());
                minY = 0;
                maxY = HUDManager.Me.screenHeight / HUDManager.DPIScale() - (hudPositionable.ElementHeight / HUDManager.DPIScale());
           }
           else {
               minY = 0.5f * hudPositionable.ElementWidth / HUDManager.DPIScale(); //min 0.5 element width from edge
               maxY = HUDManager.Me.screenWidth / HUDManager.DPIScale() - (0.5f * hudPositionable.ElementWidth / HUDManager.DPIScale());
               minX = 0;
               maxX = HUDManager.Me.screenHeight / HUDManager.DPIScale() - (hudPositionable.ElementHeight / HUDManager.DPIScale());
           }

            if(screenPos.x < minX) {
                newX = minX;
            }
            else if(screenPos.x > maxX) {
                newX = maxX;
            }

            if(screenPos.y < minY) {
                newY = minY;
            }
            else if(screenPos.y > maxY) {
                newY = maxY;
            }

            screenPaddingAdjustment = new Vector2(newX - screenPos.x, newY - screenPos.y);
        }

        hudPositionable.Offset = screenPos + screenPaddingAdjustment;
    }

    protected void KeepNumberAtScreenPosition(IHUDPositionable hudPositionable) {

        // When the screen size changed since the last placement the centre offset is rebuilt;
        // floatPos is then added to the current Offset.y.
        if(screenWidth != HUDManager.Me.screenWidth ||
            screenHeight != HUDManager.Me.screenHeight) {
            SetElementScreenPositionFromCentre(_posFromCentre, hudPositionable);
        }

        hudPositionable.Origin = HUDElementSuper.OriginPosition.BottomLeft;
        Vector3 pos = hudPositionable.Offset;
        pos.y += floatPos;
        hudPositionable.Offset = pos;
    }
}
