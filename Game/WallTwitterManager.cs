/*
 * Shows a rolling feed of text strings on four sides of a box around this object, with three
 * display meshes per side. UpdateTwitterFeed builds the meshes on first use and copies incoming
 * strings into a fixed 32-slot ring buffer. Meshes that call RegisterAsReady wait in a first-in
 * first-out queue, and Update hands the next buffered string to one waiting mesh at most every 0.2
 * seconds. The write slot, display slot, oldest slot and cycling flag are shared between the feed
 * path and the display path and decide when old strings are replayed.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using CubeData;

public class WallTwitterManager : MonoBehaviour 
{
	// manages 4 faces, 3 quads / face
	
	GameObject twitterMessagePrefab;
	
	/// <summary>
	/// Setup returns early while this is null and leaves m_bInited false. Init must therefore run
	/// before UpdateTwitterFeed, or the meshes are never built and every feed call retries Setup.
	/// </summary>
	CubeDataManager cubeDataManager;
	
	bool m_bInited = false;
	
	Queue<TwitterMeshObject> readyForNewTexture = new Queue<TwitterMeshObject>();
	
	/// <summary>
	/// Set by Init to the instance that was initialised; it stays null until Init runs.
	/// </summary>
	public static WallTwitterManager Me;
	
	/// <summary>
	/// One array per side, each numQuadObjects long. Indices 0 and 1 form the upper row and index 2
	/// the lower row (see Setup).
	/// </summary>
	TwitterMeshObject[] twitterMeshObjectFront;
	TwitterMeshObject[] twitterMeshObjectRear;
	TwitterMeshObject[] twitterMeshObjectRight;
	TwitterMeshObject[] twitterMeshObjectLeft;
	
	/// <summary>
	/// Seconds since a string was last handed out. It is reset only when a string is actually
	/// shown, so a mesh that becomes ready after a long gap is served on the very next frame.
	/// </summary>
	float accum = 0.0f;
	
	const float wallPadding   = 0.0f;
	/// <summary>
	/// Half of wallWidth and half of wallHeight (125 and 75) appear as literals in Setup for the
	/// side centres and the side's bottom-left corner, so changing these constants alone does not
	/// move the sides.
	/// </summary>
	public const float wallWidth     = 250.0f;
	const float wallHeight    = 150.0f;
	
    [HideInInspector]
    public int textureHeightIn = 64;
	
	const int numQuadObjects = 3;
	
	/// <summary>
	/// Meshes are scaled by 1/textQuality, so a value of 4 gives a local scale of 0.25 on each
	/// axis.
	/// </summary>
	const float textQuality = 4.0f;
	
	public void Init(CubeDataManager _cubeDataManager, ViewData _viewData)
	{
		cubeDataManager = _cubeDataManager;
		Me = this;
	}

	public void RegisterAsReady(TwitterMeshObject readyObj)
	{
		readyForNewTexture.Enqueue(readyObj);
	}
	
	const float newTweetDelay = 0.2f;
	
	/// <summary>
	/// Capacity of the ring buffer, and also the largest number of strings kept from one
	/// UpdateTwitterFeed call.
	/// </summary>
	const int maxQSize = 32;
	string[] twitterFeedQ = new string[maxQSize];
	
	const int numToCycleOver = 32;
	[HideInInspector]
	public int maxWidth = 256;
	
	/// <summary>
	/// Slot the next incoming string is written to. Once the buffer is full, this slot also holds
	/// the oldest string, which is the one overwritten next.
	/// </summary>
	int nextQSlot = 0;
	int nextDisplaySlot = 0;
	/// <summary>
	/// Slot that display restarts from once it has reached the newest string.
	/// </summary>
	int oldestCycleSlot = 0;
	/// <summary>
	/// True once display has wrapped back to old strings; the next incoming string is then shown
	/// straight away.
	/// </summary>
	bool cyclingOverOldTweets = false;
	
	const float twitFeedTime = 1.0f;
	float timeCurrTwitFeedStart = 0.0f;
	
	/// <summary>
	/// Number of filled slots, capped at maxQSize. Update does nothing while it is zero, which also
	/// keeps the modulo in IncrementNextDisplayIndex from dividing by zero.
	/// </summary>
	public int twitterElems = 0;
	
	public void Update()
	{
		accum += Time.deltaTime;
		
		if(accum > newTweetDelay)
		{
			// At most one mesh receives a string per interval, even if several are queued.
			if(readyForNewTexture.Count > 0 && twitterElems > 0)
			{
		        TwitterMeshObject some = readyForNewTexture.Dequeue();
				some.ShowTexture(twitterFeedQ[nextDisplaySlot]);
		        IncrementNextDisplayIndex();
				accum = 0.0f;
			}
		}
	}
	
	void Dealloc(bool stringVersion)
	{
	}
	
	void IncrementNextDisplayIndex()
	{
		// If the following slot is the write slot, display has reached the newest string, so it
		// jumps back to the oldest. Example: twitterElems 5, nextQSlot 5 and nextDisplaySlot 4
		// give (4+1)%32 == 5, so display restarts at oldestCycleSlot 0.
		if((nextDisplaySlot+1)%maxQSize == nextQSlot)
		{
			nextDisplaySlot = oldestCycleSlot; 
			cyclingOverOldTweets = true;
		}
		else
		{
			// Otherwise step forward, wrapping at the number of filled slots rather than at the
			// capacity.
			nextDisplaySlot = (nextDisplaySlot + 1)%(twitterElems);
		}
	}
	
	void Setup()
	{
		if(cubeDataManager == null)
			return;
	
		// All twelve meshes are clones of this resource prefab and are parented to this object, so
		// they follow its transform.
		twitterMessagePrefab = Resources.Load("WallTextSysFont") as GameObject;
		
		{
			twitterMeshObjectFront = new TwitterMeshObject[numQuadObjects];	
			twitterMeshObjectRear  = new TwitterMeshObject[numQuadObjects];	
			twitterMeshObjectLeft  = new TwitterMeshObject[numQuadObjects];	
			twitterMeshObjectRight = new TwitterMeshObject[numQuadObjects];	
			
			for(int i = 0; i < numQuadObjects; ++i)
			{
		        // counter clockwise
		        {
					GameObject prefabInst = Instantiate(twitterMessagePrefab) as GameObject;
					twitterMeshObjectFront[i] = prefabInst.GetComponent<TwitterMeshObject>();
					twitterMeshObjectFront[i].transform.parent = transform;
		        
		            // can be made to go smaller e.g. 128/4Texture dims minus a bit
		            twitterMeshObjectFront[i].quality = textQuality; // 3.0f should be fine for 1024 textured version
					twitterMeshObjectFront[i].transform.localScale = new Vector3(1.0f/twitterMeshObjectFront[i].quality,1.0f/twitterMeshObjectFront[i].quality,1.0f/twitterMeshObjectFront[i].quality);
		        }
		        
		        // clockwise
		        {
					GameObject prefabInst = Instantiate(twitterMessagePrefab) as GameObject;
					twitterMeshObjectRear[i] = prefabInst.GetComponent<TwitterMeshObject>();
					twitterMeshObjectRear[i].transform.parent = transform;
		        	twitterMeshObjectRear[i].quality = textQuality;
					twitterMeshObjectRear[i].transform.localScale = new Vector3(1.0f/twitterMeshObjectRear[i].quality,1.0f/twitterMeshObjectRear[i].quality,1.0f/twitterMeshObjectRear[i].quality);
				}

		        // counter clockwise
		        {
					GameObject prefabInst = Instantiate(twitterMessagePrefab) as GameObject;
					twitterMeshObjectLeft[i] = prefabInst.GetComponent<TwitterMeshObject>();
					twitterMeshObjectLeft[i].transform.parent = transform;
					twitterMeshObjectLeft[i].quality = textQuality;
					twitterMeshObjectLeft[i].transform.localScale = new Vector3(1.0f/twitterMeshObjectLeft[i].quality,1.0f/twitterMeshObjectLeft[i].quality,1.0f/twitterMeshObjectLeft[i].quality);
		        }
				
		        // clockwise
		        {
					GameObject prefabInst = Instantiate(twitterMessagePrefab) as GameObject;
					twitterMeshObjectRight[i] = prefabInst.GetComponent<TwitterMeshObject>();
					twitterMeshObjectRight[i].transform.parent = transform;
					twitterMeshObjectRight[i].quality = textQuality;
					twitterMeshObjectRight[i].transform.localScale = new Vector3(1.0f/twitterMeshObjectRight[i].quality,1.0f/twitterMeshObjectRight[i].quality,1.0f/twitterMeshObjectRight[i].quality);
				}
		  		
			}
			
			for(int i = 0; i < numQuadObjects; ++i)
			{	
				Vector4 center;
				Vector4 center2;
				Vector4 center3;
				Vector4 center4;
				
				Vector4 halfEdge = Vector3.zero;
				Vector4 halfEdge1 = Vector3.zero;
				Vector4 halfEdge2 = Vector3.zero;
				Vector4 halfEdge3 = Vector3.zero;
				
				Quaternion quat = Quaternion.identity;
				Quaternion quat1 = Quaternion.identity;
				Quaternion quat2 = Quaternion.identity;
				Quaternion quat3 = Quaternion.identity;
				
				float rot = 0.0f;
				float rot1 = 0.0f;
				float rot2 = 0.0f;
				float rot3 = 0.0f;
			
		        // Each side is centred 125 units from this object along its rotated local axes and
		        // turned about Y: front 180, rear 0, left 270 and right 90 degrees.
		        center  = transform.rotation * new Vector4(0,0,-125.0f,0);
		        quat = transform.rotation * Quaternion.AngleAxis(180,new Vector3(0,1,0));
		        rot = 180;
				twitterMeshObjectFront[i].transform.rotation = quat;

		        center2 = transform.rotation * new Vector4(0,0, 125.0f,0);
		        quat1 = transform.rotation * Quaternion.AngleAxis(0,new Vector3(0,1,0));
		        rot1 = 0;	
				twitterMeshObjectRear[i].transform.rotation = quat1;
				
		        center3 = transform.rotation * new Vector4(-125.0f,0,0,0);
		        quat2 = transform.rotation * Quaternion.AngleAxis(270,new Vector3(0,1,0));
		        rot2 = 270;
				twitterMeshObjectLeft[i].transform.rotation = quat2;
				
		        center4 = transform.rotation * new Vector4(125.0f,0,0,0);		
		        quat3 = transform.rotation * Quaternion.AngleAxis(90,new Vector3(0,1,0));
		        rot3 = 90;
				twitterMeshObjectRight[i].transform.rotation = quat3;
	
				float heightFactor = 0.0f;
				float widthFactor = 0.0f;
				
				// Index 2 sits on the lower row, centred horizontally (width factor 0.5) just
				// below the scroll height of WallTextManager.Me, which must already exist when
				// Setup runs.
				if(i >= 2)
				{
					heightFactor = WallTextManager.Me.scrollHeight - 0.04f;
					twitterMeshObjectFront[i].LowerWallTweet = true;
					twitterMeshObjectRear[i].LowerWallTweet = true;
					twitterMeshObjectLeft[i].LowerWallTweet = true;
					twitterMeshObjectRight[i].LowerWallTweet = true;
					
					widthFactor = 0.5f;
				}
				else
				{
			        // Indices 0 and 1 sit above the scroll height plus the tallest wall text, side
			        // by side at 5% and 55% along the side.
			        heightFactor = WallTextManager.Me.scrollHeight + 0.04f + WallTextManager.Me.GetMaxTextHeight() / wallHeight;
					
					if(i % 2== 0)
					{
						widthFactor = 0.05f;
					}
					else
					{
						widthFactor = 0.55f;
					}
				}
				
				// frac along sign
				Vector4 edgeOffset = new Vector4(-125.0f + widthFactor*wallWidth,-75.0f + heightFactor*wallHeight,0,0); 
				
				// The offset turns the fractions into a point relative to the side centre: x =
				// -125 + widthFactor*250 and y = -75 + heightFactor*150. For widthFactor 0.05, x
				// is -112.5; for 0.55, x is 12.5. Rotating the offset by each side's quaternion
				// lays it flat on that side.
				halfEdge  = quat  * edgeOffset;
				halfEdge1 = quat1 * edgeOffset;
				halfEdge2 = quat2 * edgeOffset;
				halfEdge3 = quat3 * edgeOffset;
				
				// Euler(0,rot,0) is the same turn as the AngleAxis quaternion above, expressed
				// relative to the parent. UpdateQuads and SetBlPosition(zero) rebuild the mesh
				// with its bottom-left corner at the object's origin, and only then is the object
				// moved to the centre plus the offset.
				twitterMeshObjectFront[i].transform.localRotation = Quaternion.Euler(0,rot,0);
				twitterMeshObjectFront[i].UpdateQuads();
		        twitterMeshObjectFront[i].SetBlPosition(Vector3.zero);
		        twitterMeshObjectFront[i].transform.position = transform.position + new Vector3(center.x,center.y,center.z) + new Vector3(halfEdge.x,halfEdge.y,halfEdge.z);
				twitterMeshObjectRear[i].transform.localRotation = Quaternion.Euler(0,rot1,0);
				twitterMeshObjectRear[i].UpdateQuads();	
		        twitterMeshObjectRear[i].SetBlPosition(Vector3.zero);
		        twitterMeshObjectRear[i].transform.position = transform.position + new Vector3(center2.x,center2.y,center2.z) + new Vector3(halfEdge1.x,halfEdge1.y,halfEdge1.z);
				twitterMeshObjectLeft[i].transform.localRotation = Quaternion.Euler(0,rot2,0);
				twitterMeshObjectLeft[i].UpdateQuads();
		        twitterMeshObjectLeft[i].SetBlPosition(Vector3.zero);
		        twitterMeshObjectLeft[i].transform.position = transform.position + new Vector3(center3.x,center3.y,center3.z) + new Vector3(halfEdge2.x,halfEdge2.y,halfEdge2.z);
				twitterMeshObjectRight[i].transform.localRotation = Quaternion.Euler(0,rot3,0);
				twitterMeshObjectRight[i].UpdateQuads();
		        twitterMeshObjectRight[i].SetBlPosition(Vector3.zero);
		        twitterMeshObjectRight[i].transform.position = transform.position + new Vector3(center4.x,center4.y,center4.z) + new Vector3(halfEdge3.x,halfEdge3.y,halfEdge3.z);
			}
		}
	
		m_bInited = true;
	}
		
	public void UpdateTwitterFeed(List<string> twitterStrings)
	{
		// Builds the meshes on first use; if Setup returned early, it is tried again on every
		// call.
		if(!m_bInited)
			Setup();
		
		if(twitterStrings != null && twitterStrings.Count > 0)
		{
		    int start = 0;
		    // A batch of 32 or more strings restarts the buffer at slot 0 and keeps only the
		    // newest 32. Example: 40 strings give start 8, so strings 8 to 39 fill slots 0 to 31.
		    if(twitterStrings.Count >= maxQSize)
		    {
				// reinsert all tweets into queue by resetting it's pos to start:
				nextQSlot = 0;
				nextDisplaySlot = 0;
				oldestCycleSlot = 0;
				
		        start = twitterStrings.Count - maxQSize;
		    }
		
		    for(int i = start;i < twitterStrings.Count;++i)
		    {
				// we're cycling back over the oldest tweets
				if(cyclingOverOldTweets)
				{
					// so jump to the newly added tweet
					nextDisplaySlot = nextQSlot;
					
					cyclingOverOldTweets = false;
				}
				// if we're still cycling over old tweets (ie we already had a lot of twitter data, but not enough to need to nudge the display index... )
				// and there are no new ones - nudge the display index along so we don't display a repeat of the last on the screen
				// this doesn't happen if we're displaying the last old tweet in the queue, it happens if nextDisplayIndex happens to be nextQslot already
				// because we added this while that was the index we were displaying
				else if(twitterElems == maxQSize && nextQSlot == nextDisplaySlot && start == 0)
				{
					nextDisplaySlot = (nextDisplaySlot+1)%maxQSize;
				}
		
				twitterFeedQ[nextQSlot] = twitterStrings[i];
				// twitterElems counts writes but is capped at the capacity, so overwriting a slot
				// in a full buffer does not grow it.
				++twitterElems;
		        if(twitterElems > maxQSize)
		        {
		            twitterElems = maxQSize;
		        }
		        
	            // When the buffer is full, the oldest string sits just after the one being
	            // written. Example: nextQSlot 5 gives 5+1-32 = -26, which wraps to slot 6. Before
	            // the buffer is full, the oldest string is in slot 0.
	            oldestCycleSlot = (nextQSlot)+1-(maxQSize); 
	            if(oldestCycleSlot < 0)
	            {
					if(twitterElems == maxQSize)
					{
	                    oldestCycleSlot = oldestCycleSlot+maxQSize;
					}
					else
					{
						oldestCycleSlot = 0;
					}
	            }
		        
		        // Advance the write slot, wrapping from 31 back to 0.
		        nextQSlot = (nextQSlot + 1)%maxQSize;
		    }
		}		
		// Records a new feed start time only when at least one string is buffered and a full
		// second has passed since the last recorded start.
		if(twitterElems == 0 || (Time.time - timeCurrTwitFeedStart) < twitFeedTime)
		{
			return;
		}
		timeCurrTwitFeedStart = Time.time;
	}
}
