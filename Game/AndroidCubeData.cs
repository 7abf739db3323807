using UnityEngine;

/// <summary>
/// Polls the Java side for a signed purchase receipt and exposes it as verifyable until verified is
/// set elsewhere.
/// </summary>
public class AndroidCubeData : MonoBehaviour {

	AndroidJavaClass cls_AndroidCubeData;

	// Use this for initialization
	protected virtual void Start () {

        // The Java calls below need this thread attached to the JVM.
        AndroidJNI.AttachCurrentThread();
		
		cls_AndroidCubeData = new AndroidJavaClass("com.pm22cans.curiosity.AndroidCubeData");
		
		AndroidCubeDataClass = cls_AndroidCubeData;
	}
	
	public static string verifyable = null;
    public static bool verifying, verified;
    string m_latestSignable = null;
    string m_latestSignature = null;

	// Update is called once per frame
	protected virtual void Update () {
		
		// Only one receipt is handled at a time; no new one is fetched until the current one is
		// confirmed.
		if(m_latestSignable == null){
			// get latest receipt details
			
			string strSignable = cls_AndroidCubeData.CallStatic<string>("GetSignedData");
			
			if(strSignable != null){
				//send latest request for signature
				
				string strSignature = cls_AndroidCubeData.CallStatic<string>("GetSignature", new System.Object[]{strSignable});
				
				// Both the data and its signature must be present before the receipt is published.
				if(strSignature != null){
					//we have message and signature. Gather em'
					
					m_latestSignable = strSignable;
					m_latestSignature = strSignature;
					
					//package it up for BackendStore to do its job
					
					verifyable = "Android" + "___START___" + m_latestSignable + "___START_SIG___" + m_latestSignature;
					
				}
			}
						
		}else{
			
			// test for verification
			
			if(verified){
				
				// Confirmation goes back with the same signed data that was sent out, before local
				// state is cleared.
				cls_AndroidCubeData.CallStatic("ConfirmVerified", new System.Object[]{m_latestSignable, true});
				
				// Clearing all the fields and flags here lets the next Update fetch the next
				// receipt.
				m_latestSignable = null;
				m_latestSignature = null;
				
				verifyable = null;
				verifying = false;
				verified = false;
				
			}
		}
	}
	
	public static AndroidJavaClass AndroidCubeDataClass = null;

    public void PurchaseSomething(string thingToPurchase)
    {
        // The returned int is not used.
        cls_AndroidCubeData.CallStatic<int>("IAP_Request", new System.Object[] { thingToPurchase });
    }
}
