/*
 * Snaps a tap that misses a microcube onto a neighbouring one on the same cube face.
 * ProcessAssistiveTouch checks the tapped cell and converts the tap's offset from that cell into
 * the units the threshold uses. BuildListOfPossibles then searches the adjacent cells on the side
 * the tap leans toward, and on success x, y and the world position are rewritten. Every call
 * records the hit point and time, which the next call uses to scale how much help it gives.
 */
using UnityEngine;

public static class AssistiveTouchExtension
{
    static bool UseAssistiveTouch = true;
    static float lastTapTime = 0f;
    static Vector3 lastHitPoint;
    static float AssistanceAmount = .5f;

    public static void ProcessAssistiveTouch(this GameManager gm, ref int x, ref int y, ref Vector3 worldFacePosition)
    {
        if (UseAssistiveTouch)
        {
            if (!gm.viewData.cubeFace.iFace.GetMicrocube(x, y)) //if there is not a microcube in the x/ y location from touch, look around for one
            {
                Vector3 coord = Vector3.zero;
                GridHelper.GetPosition(CubeDataManager.size, ref coord, y, x);
                // Dividing by .005 turns the world offset between the cell position and the tap
                // into the units compared against the assistance threshold.
                float coordX = (coord.x - worldFacePosition.x) / .005f;
                float coordY = (coord.y - worldFacePosition.y) / .005f;
                if (BuildListOfPossibles(coordX, coordY, ref x, ref y, (worldFacePosition - lastHitPoint).magnitude, gm))
                {
                    GridHelper.GetPosition(CubeDataManager.size, ref worldFacePosition, y, x);        
                }


            }
        }
        lastHitPoint = worldFacePosition;
        lastTapTime = Time.realtimeSinceStartup;
    }

    static bool BuildListOfPossibles( float xLoc, float yLoc,  ref int x, ref int y, float distanceMoved, GameManager gm)
    {
        // Help grows with the time since the last tap: 1 s at AssistanceAmount .5 gives .5, and
        // 0.2 s gives 0.1.
        float amountOfTimePassed = (Time.realtimeSinceStartup - lastTapTime);
        float scaledAmountOfAssistance = amountOfTimePassed * AssistanceAmount;

        // Lerp clamps t to 0..1, so a tap 0.01 or more world units from the last hit keeps the
        // time-scaled value, while a tap at the same point gets the full AssistanceAmount.
        scaledAmountOfAssistance = Mathf.Lerp(AssistanceAmount, scaledAmountOfAssistance, distanceMoved * 100);

        float dpi = Screen.dpi;
        // Screen.dpi is 0 when unknown, and the screen-size adjustment is skipped then.
        if (dpi > 0)
        {
            float cubeScreenWidth;
            if (Screen.orientation == ScreenOrientation.Portrait || Screen.orientation == ScreenOrientation.PortraitUpsideDown)
                cubeScreenWidth = Screen.height / gm.viewData.rows;
            else
                cubeScreenWidth = Screen.width / gm.viewData.rows;

            float cubeWidthInInches = cubeScreenWidth / dpi;
            // Cells half an inch or wider keep the value, while smaller cells pull it toward .05.
            // Example: 0.25-inch cells give t 0.5, so .3 becomes .175.
            scaledAmountOfAssistance = Mathf.Lerp(.05f, scaledAmountOfAssistance, cubeWidthInInches * 2);
        }

        int minX = 0;
        int maxX = 0;
        int minY = 0;
        int maxY = 0;
        // An offset at or past the threshold widens the search by one cell on that side; within
        // it, only the tapped column or row is searched. The y mapping is mirrored, so a positive
        // yLoc searches the lower index.
        if (xLoc >= scaledAmountOfAssistance)
        {
            minX = 0;
            maxX = 1;
        }
        else if (xLoc <= -(scaledAmountOfAssistance))
        {
            minX = -1;
            maxX = 0;
        }

        if (yLoc >= scaledAmountOfAssistance)
        {
            minY = -1;
            maxY = 0;
        }
        else if (yLoc <= -(scaledAmountOfAssistance))
        {
            minY = 0;
            maxY = 1;
        }

        //look for microcube in proper location
        int index;
        int subindex;
        int max = CubeDataManager.size - 1;
        // At most a 2x2 block is scanned, by index then subindex, and the first in-range cell
        // holding a microcube is written back through x and y.
        for (index = x + minX; index <= x + maxX; index++)
        {
            for (subindex = y + minY; subindex <= y + maxY; subindex++)
            {
                //out of bounds
                if (index < 0 || index > max || subindex < 0 || subindex > max)
                    continue;

                if (gm.viewData.cubeFace.iFace.GetMicrocube(index, subindex))
                {

                    //we got it
                    x = index;
                    y = subindex;
                    return true;
                }
            }
        }

        //still no cube at the location
        return false;
    }
}
