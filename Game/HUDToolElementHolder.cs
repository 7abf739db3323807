using UnityEngine;

/// <summary>
/// Builds and stacks the toolbar buttons and keeps at most one tool chosen at a time.
/// </summary>
public class HUDToolElementHolder : MonoBehaviour {

	HUDToolElement[] toolElements;
	HUDManager hudManager;
	Tool[] tools;
	/// <summary>
	/// -1 means no layout yet; afterwards it holds the number of visible buttons.
	/// </summary>
	int prevNumTools = -1;
	ToolManager toolManager;

	HUDToolElement chosenElement = null;

	int itemsShowing = 0;

	bool swappingElements = false;

	HUDElementSuper.OriginPosition m_origin;

	float zIndex;

	public int NumToolsShown {
		get {return prevNumTools;}
	}

	public HUDElementSuper.OriginPosition Origin
	{
		set { m_origin = value; }
	}

	public HUDToolElement[] ToolElements {
		get {return toolElements;}
	}

	public float ZIndex
	{
		set { zIndex = value; }
		get { return zIndex; }
	}

	public void Init(HUDManager hudManager, Tool[] tools, ToolManager toolManager) {

		// The array is new and all null, so GenerateElements creates every button.
		toolElements = new HUDToolElement[tools.Length];
		this.hudManager = hudManager;
		this.tools = tools;
		this.toolManager = toolManager;

		GenerateElements();

		// Handlers are hooked only on buttons created during Init; buttons built later by
		// GenerateElements get none.
		foreach (HUDToolElement ele in toolElements)
			{
			ele.OnClicked += ToolItemClicked;
		}

		SwitchToDefault();
	}

	public Texture TextureForToolID(int id)
	{
		if (toolElements != null)
		{
			foreach (HUDToolElement ele in toolElements)
			{
				if (ele != null && ele.MyTool != null && ele.MyTool.dataID == id)
				{
					return ele.GetTexture();
				}
			}
		}
		return null;
	}
	
	private void ToolItemClicked(HUDToolElement hte) {

		// if there is some pre-req to switch out tools, we need to revert the current
		// switch back an allow the currents tool to continue.
		if (!toolManager.CanSwitchTool())
		{
			// By the time this runs the button has already flipped, so flipping it back cancels
			// the click.
			hte.OverrideState(!hte.IsOn);
			return;
		}

		// special case for doodler solid cubelets. other tools are handled in 'CubeClickedOn'
		if (toolManager.CurrentToolID() == 6)
		{
			toolManager.StartDetonatingDoodles();
		}


		// IsOn is already the state after the click.
		if (hte.IsOn) {
			if(hte.MyTool.Usable())
			{
				toolManager.SetCurrentTool(hte.MyTool);
				if (chosenElement != null)
				{
					// Only one tool stays selected: the one chosen before is switched off.
					chosenElement.OverrideState(false);
				}
				chosenElement = hte;
			}
			else
			{
				// An unusable tool can't stay selected, so the flip is undone.
				hte.OverrideState(false);
			}
		} else {
			hte.OverrideState(false);
			toolManager.SwitchToDefault();
			chosenElement = null;
		}
	}

	public void SwitchToDefault() {
		if (chosenElement != null) {
			chosenElement.OverrideState(false);
		}
		chosenElement = null;
		
		toolManager.SwitchToDefault();
		GenerateElements();
	}

	public void ForceSwitchToTool(Tool t)
	{
		if (chosenElement != null) {
			chosenElement.OverrideState(false);
		}

		if (toolElements != null)
		{
			foreach (HUDToolElement ele in toolElements)
			{
				// Compares by reference, so only the same Tool instance matches.
				if (ele != null && ele.MyTool == t)
				{
					ele.OverrideState (true);
					chosenElement = ele;
					toolManager.SetCurrentTool(ele.MyTool);
				}
			}
		}

		GenerateElements();
	}

	public void Clear() {
		if (toolElements != null)
		{
			for (int i = 0; i < toolElements.Length; i++)
			{
				if (toolElements[i] != null)
				{
					GameObject.Destroy(toolElements[i].gameObject);
				}
			}
		}
		// Clear drops the array and the tools with it, so GenerateElements shows nothing until the
		// next Init.
		toolElements = null;
		tools = null;
	}

	public void ClearItems()
	{
		if (toolElements != null)
		{
			for (int i = 0; i < toolElements.Length; i++)
			{
				if (toolElements[i] != null)
				{
					GameObject.Destroy(toolElements[i].gameObject);
					toolElements[i] = null;
				}
			}
		}
		if (tools != null)
		{
			// ClearItems keeps the array and empties the tool list, so the next GenerateElements
			// creates nothing and shows zero tools.
			tools = new Tool[0];
		}
	}

	public void UpdateColors() {
		if (toolElements == null)
			return;
		foreach (HUDToolElement ele in toolElements) {

			if (ele != null)
				ele.UpdateColors();
		}
	}

	/// <summary>
	/// gObj == Instantiated prefab
	/// </summary>
	private void InitToolElement(Tool tool, int elemIndex, GameObject gObj)
	{
		gObj.transform.parent = hudManager.transform;
		toolElements[elemIndex] = gObj.GetComponent<HUDToolElement>();
		toolElements[elemIndex].Init(hudManager, tool);
	}

	public void GenerateElements() {

        int itemsSkipped = 0;
        int j = 0;

        if (tools != null)
        {
            for (; j < tools.Length; j++)
            {
                // Only empty slots get a new button; existing ones are reused and only placed
                // again.
                if (toolElements[j] == null)
                {

                    GameObject go = (GameObject)GameObject.Instantiate(hudManager.hudToolElementPrefab);
                    InitToolElement(tools[j], j, go);

                    // add it to the list of element to be updated for colour and fade changes
                    hudManager.AddIndependentElement(toolElements[j], go);


                    // set up prequisite check. we only allow the toolmenu button to be pressed if the main menu button is on.
                    toolElements[j].prereqBeforeAllowingClick = () => { return HUDScript.menuButton.IsOn; };


                    // wire up the disabledelegrate to check for the pause
                    toolElements[j].DisabledDelegate = () => { return TappingStateManager.Me.IsGuiDisabled; };

                    toolElements[j].UpdateColors(0f);
                }
                if (toolElements[j].MyTool.ShowOnToolBar()) //only the tools meant for the toolbar (on the left of the screen) are shown.
                {
                    toolElements[j].Hidden = false;
                    // lets add some num crunching for the spacing based on hudscript
                    toolElements[j].Origin = m_origin;

                    // Visible buttons are stacked below the icon list; skipped tools leave no gap
                    // because the row index is j minus the skipped count.
                    toolElements[j].Offset = new Vector2(HUDScript.menuButtonPadding, HUDScript.menuIconListSize + HUDScript.menuButtonPadding + ((j - itemsSkipped) * (HUDScript.c_fMenuIconSize + HUDScript.menuButtonPadding)));

                    toolElements[j].Size = HUDScript.c_fMenuIconScale;
                    toolElements[j].StartTransition(HUDElementSuper.TransitionType.LinearSlideY, HUDScript.menuIsOn ? HUDElementSuper.TransitionPhase.In : HUDElementSuper.TransitionPhase.Out, 0, true, 0);
                    // Each lower row is drawn 0.1 further back in z.
                    toolElements[j].ZIndex = zIndex - ((j - itemsSkipped) * 0.1f);
                }
                else
                {
                    itemsSkipped++;
                    toolElements[j].Hidden = true;
                }
            }
        }
        // j equals tools.Length here, so the menu button is placed after the visible count.
        HUDScript.RepositionMenuButton(j-itemsSkipped);

        prevNumTools = j - itemsSkipped;
	}
}
