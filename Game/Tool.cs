using UnityEngine;
using CubeData;

	/// <summary>
	/// Shared state and rules for every tool. Subclasses supply the quantity, owned count and time
	/// storage. Distances are derived from Cols and Rows and cached on first read.
	/// </summary>
	public abstract class Tool{

		protected ToolManager toolManager;
		protected int cols;
		protected int rows;
		protected byte[] affect;
		protected byte[] image;
		protected float timeToUse;
		protected bool isChisel;
		protected bool placeable;							//Placeable tools (ToolBag exception) are placed on a cubelet in preview state via a left mouse click.  The tool then remains on the cubelet after
															//the mouse is released in a preview state for a specified period of time, at which time it is locked into place.
		protected bool timedToolStarted;					//Tools that have both a QuantityAvailable limit (including desired #) and TimeToUseSingleUnit limit will be time based,
															//meaning that they will take the full Time entered to be depleted no matter how many times the tool is deployed (if the
															//time runs out before the available quantity does, the tool will return to doodle when the clock ends.)  This bool
															//lets the toolManager know when the first use of a time based tool has begun depleting the total time available from the
															//start of use time, and allows all tools to be equipped for their total time limits before disappearing if not used.
		private float? optimalCameraDistance;				//The cameraMover requests this distance when the tool is initially clicked on.
		private float? maxCameraDistance;

		private float maxOverOptimalFactor = 1.5f;	//used to determine the max distance a users can stand away from cube and have tool still work.
		private int placeableExtraBlastCublets = 1;	//the size of the placeable tool's preview is this number (of cublets) larger than the tool's cols & rows



		// Read-Only //
		public abstract int dataID { get; }  // for changing cubelet type.  See DataTable.cs



		// Read-Write //
		public abstract int QuantityAvailable{ get; set; }		//0 means tool is never available.  -1 means tool available indefinitely.  
		public abstract int QuantityOwned{ get; set; }							//-1 means tool quantity resets to default after gameModeStarts (for admin tools).  The default is specified in the tool_manager.
		public abstract float TimeRemaining{ get; set; }
		public abstract int CurrentPurchaseInstanceID { get; }					//If the player purchases more than one instance of a tool that they already own, this Instance
																				//will allow the storeItem to update and refresh in the Store when needed. 






	//Variables to be set from ToolDatabase
		public int Cols{ 
			get {return cols;} 
			set {cols = value;}
		}
		public int Rows{ 
			get {return rows;} 
			set {rows = value;}
		}
		public byte [] Affect{ 
			get {return affect;} 
			set {affect = value;}
		}
		public byte [] Image{
			get {return image;} 
			set {image = value;}
		}
		public float TimeToUseSingleUnit{ 
			get {return timeToUse;} 
			set {
				timeToUse = value;
				DetermineIfTimedToolStarted();
			}
		}
		public bool IsChisel{ 
			get {return isChisel;} 
			set {isChisel = value;}
		}
		public bool Placeable{ 
			get {return placeable;} 
			set {placeable = value;}
		}
		public bool TimeToolStarted{ 
			get {return timedToolStarted;} 
		}
		public int PlaceableExtraBlastCublets{
			get{return placeableExtraBlastCublets;}
		}
		public float OptimalCameraDistance{ 	//camera will require user to move closer than this distance.
			get {
				if (!optimalCameraDistance.HasValue) {
					SetOptimalCameraDistance();
				}
				return optimalCameraDistance.Value;
			}
		}
		public float MaxCameraDistance{  		//camera will not allow user to move farther than this distance.
			get {
				if (!maxCameraDistance.HasValue) {
					SetMaxCameraDistance();
				}
				return maxCameraDistance.Value;
			}
		}



		//For users to see remaining time after a tool is selected and toolGauge is used for remaining time. 
		public float TotalTimeToUse(){
			float totalTimeToUse = -1;
			if (timeToUse != -1) {
				// A result of -1 means no time limit. For example, 4 units at 2.5 each give 10
				// seconds of total use.
				totalTimeToUse = (QuantityAvailable * timeToUse);
			}
			return totalTimeToUse;
		}


		//Other shared / utility methods
		public void InitBase(ToolManager manager){
				toolManager = manager;
		}

		public void ToolUsed(){
			if (Placeable) {
				// Placed tools spend owned copies. The value -1 means a reset-to-default count and
				// must never be decremented.
				if (QuantityOwned != 0 && QuantityOwned != -1){
					QuantityOwned --;
				}
			} else {							//isChisel has no effect on how tool works in terms quantity descrement
				
				// Only zero-time tools spend quantity per use; timed tools are depleted by the
				// clock instead. The values 0 and -1 are skipped so the count never goes below
				// zero and unlimited stays unlimited.
				if (timeToUse == 0 && QuantityAvailable != 0 && QuantityAvailable != -1) { //to enable tool when 0 time to use single unit
					QuantityAvailable --;
				}

				// for timed tools, begin decrementing time once the tool is used.
				if (TotalTimeToUse() != -1  && !timedToolStarted){  
					//timedToolStarted is use to avoid a bug where QuantityAvailable is adjusting post-timeOut.
					timedToolStarted = true;
				}
			}
		}


		public void ToolEquippedForTime(float deltaTime){  //only called for tools with a set TotalTimeToUse

			if (TimeRemaining > 0 && timedToolStarted){   //only tools that have been TimeToolStarted will decrement
				TimeRemaining -= Time.deltaTime;
				if (TimeRemaining <= 0){
					// Clamping to exactly 0 matters because Usable, ShowOnToolBar and
					// NeedSwitchToDefault test TimeRemaining == 0 or != 0.
					TimeRemaining = 0;
					toolManager.ForceRefreshTimerValue(); //since we are in a farther extended class we need a way to call toolManager to stop the timer loop
				}
			}
		}


		public bool NeedSwitchToDefault(){
			bool answer;

				if (dataID == 6){ 	//transform tool
					answer = (QuantityAvailable <= 0); //just need to know if they have transforms available so they can click
				} else {
					// A switch is needed only for timed tools whose clock and quantity are both
					// exhausted.
					answer = (timeToUse > 0   &&  TimeRemaining == 0    &&  QuantityAvailable == 0 );
				}

			return answer;
		}


		public bool Usable(){  //when the targeted tool is selected this codes tells pass back to tool_controller the max distance for this tool and other things.
			bool isUsable;
				if (dataID == 6){			//transform tool
					isUsable = (QuantityOwned > 0);
				} else {
					// A tool is usable when it is unlimited or untimed. Otherwise a zero-time tool
					// needs quantity left, and a timed tool needs time left.
					isUsable = ((QuantityAvailable == -1  ||  TotalTimeToUse() == -1)  ||  //Is it a tool that won't have a time limit?, or is it non-persistant?
					                ((timeToUse == 0 && QuantityAvailable > 0) ||  ( timeToUse > 0 && TimeRemaining != 0)));
				}				

			return isUsable;
		}


		public bool ShowOnToolBar(){ //to determine if tools are shown or hidden on the toolBar
			bool showTool;
				// This mirrors Usable but tests QuantityOwned, so an owned tool can stay on the
				// toolbar after QuantityAvailable is used up.
				showTool = ((QuantityOwned == -1  ||  TotalTimeToUse() == -1)  ||  //Is it a tool that won't have a time limit?, or is it non-persistant?
				                ((timeToUse == 0 && QuantityOwned > 0) ||  ( timeToUse > 0 && TimeRemaining != 0))); 
			return showTool;
		}


		protected void DetermineIfTimedToolStarted(){
			if (TotalTimeToUse() != -1 && TotalTimeToUse() != 0){
				// The clock counts as started only when TimeRemaining no longer equals the full
				// total. Because the TimeToUseSingleUnit setter runs this check, QuantityAvailable
				// and TimeRemaining should be set before it; otherwise the check compares against
				// stale values.
				if (TotalTimeToUse() != TimeRemaining){ //only true it's not a fresh tool on first use.
					timedToolStarted = true;
				} else {
					timedToolStarted = false;
				}
			} else {
				timedToolStarted = false; // only here only to cover initialization of tools and scene;
			}
		}



		// This method is for both the tool_manager strict placement logic, and the camera for snapping back.
		public bool WorksAtPos(float distFromCube){
			bool passes;


			if (dataID == 6) { //kludge
				// Here the doodle placement limit is used instead of the size-based maximum.
				passes = (toolManager.MaxCubeFaceDistPlacedToolsDoodle >= distFromCube);
			} else {
				if (Placeable) {  //placeable is NOT a optimal or max, it works at any level 7 and smaller camera controller cube size.
					passes = (toolManager.MaxCubeFaceDistPlacedToolsPlaceable >= distFromCube);
				} else {
					// The cache is filled only here or through MaxCameraDistance. Once set, it is
					// never recomputed.
					if (!maxCameraDistance.HasValue) {
						SetMaxCameraDistance();
					}

					if (maxCameraDistance == null) {
						passes = false;
					} else {
						passes = (maxCameraDistance.Value >= distFromCube);
					}
				}
			}
			return passes;
		}








		//Distance determination functions and coroutines
		private void SetOptimalCameraDistance(){

			//set Base Distance
			float toolSize = Mathf.Max(Cols, Rows);
			// The larger of Cols and Rows sets the distance. For example, 3x5 with
			// minCameraDistance 2 gives 10. The value is cached, so later changes to Cols or Rows
			// do not move it.
			optimalCameraDistance = toolSize * GameManager.Me.minCameraDistance;

			//cannot be less than the start of the camera slerp allowance to distance
			if (optimalCameraDistance.Value < toolManager.DistanceFromCubeFaceAllToolsUsable) {
				optimalCameraDistance = toolManager.DistanceFromCubeFaceAllToolsUsable;
			}

			//sets a set disance kludge for placeable tools
			if (Placeable) {
				// Placeable tools always take this fixed distance, replacing both the size-based
				// value and the floor above.
				optimalCameraDistance = toolManager.OptimalCubeFaceDistPlacedToolsPlaceable;
			}
		}


		private void SetMaxCameraDistance(){

			//set Base Distance
			//Smaller Tools can be at less distance than larger ones, but all must be at least camera distance where effects initiate
			float toolSize = maxOverOptimalFactor * Mathf.Max(Cols, Rows);
			// With the 3x5 example, the tool size is 1.5 * 5 = 7.5, and with minCameraDistance 2
			// the result is 15, before the floor and placeable override below.
			maxCameraDistance = (toolSize * GameManager.Me.minCameraDistance);

			if (maxCameraDistance.Value < toolManager.DistanceFromCubeFaceAllToolsUsable) {
				maxCameraDistance = toolManager.DistanceFromCubeFaceAllToolsUsable;
			}

			//sets a set disance kludge for the "use anywhere" placeable tools
			if (Placeable) {
				maxCameraDistance = toolManager.MaxCubeFaceDistPlacedToolsPlaceable;
			}
		}
		





}
