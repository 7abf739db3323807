using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace CubeData
{
	public class FaceBookRegistration : NetworkAccess, IObfuscateByDevice
	{
		/// <summary>
		/// Server-assigned id from the auth reply or the restored manifest, reset to 0 when
		/// credentials are cleared; it is written into every signed upload header.
		/// </summary>
		private uint m_id;
		
		/// <summary>
		/// At most one request of each kind is held; a non-null field means the request is in
		/// flight or done but not yet handled by Update, which disposes and nulls it.
		/// </summary>
		private NetworkOperation m_authWWW;
		private NetworkOperation m_testWWW;
		private NetworkOperation m_clientWWW;
		
		/// <summary>
		/// Set by a successful client reply or ServerSideAuthenticationCompleted; Update sends the
		/// test request only while this is set and no other request is pending.
		/// </summary>
		bool m_needToDoTest;
		/// <summary>
		/// Earliest AsyncDownloaderBase.Time() at which the test may be sent; set to Time() + 1
		/// after each auth reply and after each failed test.
		/// </summary>
		float m_waitForTestUntil;
		/// <summary>
		/// Together with a non-empty server nonce this makes Registered() true.
		/// </summary>
		bool m_testSuccessful;

		/// <summary>
		/// Built from the auth reply; SendFBTokenToServer does nothing while this is null.
		/// </summary>
		FacebookRegistrationParameters m_facebookRegistrationParameters;

		private UserChangedDelegate onUserChanged;
		private ErrorFromRegistrationDelegate onErrorFromRegistration;
		private CancelFromRegistrationDelegate onCancelFromRegistration;

		/// <summary>
		/// Leading uint of current-format manifests; older manifests started directly with the id.
		/// </summary>
		private const uint c_nRegistrationManifestMagic = 0;
		
		private const uint c_nRegistrationManifestLatestVersion = 1;
		
		/// <summary>
		/// Version found in the last manifest read: the stored version, or 0 for the older
		/// headerless layout.
		/// </summary>
		public static uint m_nRegistrationManifestVersionRead;

		/// <summary>
		/// Points at the most recently constructed instance.
		/// </summary>
		internal static IObfuscateByDevice StaticObfuscation;

		private string m_clientNonce = string.Empty;
		private string m_serverNonce = string.Empty;
		private string m_facebookAppId = string.Empty;
		private static readonly string defaultFacebookScope = "email";
		private string m_facebookScope = defaultFacebookScope;
		private string m_facebookID = string.Empty;
		private string m_deviceId;
		private string m_registrationToken = string.Empty;
		/// <summary>
		/// Restored from and saved to the guest_registration pref as 1 or 0; ResetCredentials sets
		/// it back to true.
		/// </summary>
		private bool m_guestLogin = true;

		/// <summary>
		/// PlayerPrefs key names; api_manifest is stored through PlayerPrefsObf rather than
		/// PlayerPrefs.
		/// </summary>
		public readonly string registration_manifest = "registration_manifest";
        public readonly string guest_registration = "guest_registration";
        public readonly string api_manifest = "api_manifest";

		private readonly string s_VersionNumber = "3.0";

		/// <summary>
		/// Derived keys cached by their full input string, so each distinct salt, nonce and device
		/// mix is hashed once per instance.
		/// </summary>
		private Dictionary<string, byte[]> m_keys = new Dictionary<string, byte[]>();

		private bool m_registrationInProgress;
		/// <summary>
		/// Set when a manifest is restored; the next Update pushes the restored Facebook id to
		/// UpdateCache.
		/// </summary>
		private bool m_setActiveUserPending;

		/// <summary>
		/// Custom accessors forward to private delegate fields, which are invoked only after a null
		/// check.
		/// </summary>
		public event UserChangedDelegate OnUserChanged
		{
			add
			{
				onUserChanged += value;
			}
			remove
			{
				onUserChanged -= value;
			}
		}

		public event ErrorFromRegistrationDelegate OnErrorFromRegistration
		{
			add{
				onErrorFromRegistration += value;
			}
			remove{
				onErrorFromRegistration -= value;
			}
		}
		
		public event CancelFromRegistrationDelegate OnCancelFromRegistration
		{
			add{
				onCancelFromRegistration += value;
			}
			remove{
				onCancelFromRegistration -= value;
			}
		}

		/// <summary>
		/// Drops the registration state, the stored manifest and the guest flag, returning to guest
		/// mode. m_facebookID and the stored api manifest are kept, so a later test reply is
		/// compared against the previous Facebook id.
		/// </summary>
		private void ResetCredentials()
		{
			m_clientNonce = string.Empty;
			m_registrationInProgress = false;
			m_serverNonce = string.Empty;
			m_facebookAppId = string.Empty;
			m_facebookScope = defaultFacebookScope;
			m_facebookRegistrationParameters = null;
			m_id = 0;
			
			UnityEngine.PlayerPrefs.DeleteKey(registration_manifest);
            UnityEngine.PlayerPrefs.DeleteKey(guest_registration);
			
			m_testSuccessful = false;
			m_needToDoTest = false;
			m_guestLogin = true;
		}

		/// <summary>
		/// Restores state in a fixed order: optional cache wipe, manifest read (which sets nonces
		/// and id), the tested flag from the server nonce, then the api manifest.
		/// </summary>
		public FaceBookRegistration(CubeManager manager) : base(manager, "REGISTRATION")
		{
			m_deviceId = UnityEngine.SystemInfo.deviceUniqueIdentifier;
			
			if(manager.AutoClearCacheOnInit){
				UnityEngine.PlayerPrefs.DeleteKey(registration_manifest);
                UnityEngine.PlayerPrefs.DeleteKey(guest_registration);
                PlayerPrefsObf.DeleteKey(api_manifest);
			}
			
			if(UnityEngine.PlayerPrefs.HasKey(registration_manifest)){
				ReadRegistrationManifest();
			}
			
			// A restored manifest with a server nonce counts as already tested, so Registered() is
			// true without a new test.
			m_testSuccessful = !string.IsNullOrEmpty(m_serverNonce);

            StaticObfuscation = this;

            try
            {
                if (PlayerPrefsObf.HasKey(api_manifest))
                {
                    var data = PlayerPrefsObf.GetString(api_manifest, string.Empty);
                    SetApiManifest(data);
                }
            }
            catch (Exception)
            {
                // A stored api manifest that fails to load clears the credentials for this
                // instance's own id, which takes effect only if registered and no attempt is
                // running.
                InvalidateCredentialsForId(ID);
            }
		}

		/// <summary>
		/// Per-player prefs are switched to the current Facebook id before listeners run, so
		/// handlers see the new profile; the event always carries an empty string.
		/// </summary>
		private void ExecuteUserChange()
		{
			PlayerSpecificPrefs.SetProfile(m_facebookID);
			
			if (onUserChanged != null) {
				onUserChanged(string.Empty);
			}
		}
		#region reading and writing registration manifest
		/// <summary>
		/// Reverses WriteRegistrationManifest: base64, device-key decryption with digest check,
		/// then the binary fields. Any failure, including a wrong key or corrupt data, clears the
		/// identity fields instead of throwing.
		/// </summary>
		private void ReadRegistrationManifest()
		{
			try
			{
				string str = UnityEngine.PlayerPrefs.GetString(registration_manifest);
				byte[] ciphertext = Convert.FromBase64String(str);

                m_guestLogin = UnityEngine.PlayerPrefs.GetInt(guest_registration) > 0;

                byte[] successDigest;
                byte[] plaintext = DeobfuscateByDevice(ciphertext, out successDigest);
                using (MemoryStream memoryStream = new MemoryStream(plaintext))
                {
                    using (BinaryReader reader = new BinaryReader(memoryStream))
                    {
                        uint header = reader.ReadUInt32();
                        // Example: a current manifest starts 0, 1, id; an older one starts with
                        // the id itself, so its version is recorded as 0.
                        if (header == c_nRegistrationManifestMagic)
                        {
                            m_nRegistrationManifestVersionRead = reader.ReadUInt32();
                            m_id = reader.ReadUInt32();
                        }
                        else
                        {
                            m_nRegistrationManifestVersionRead = 0;
                            m_id = header;
                        }
                        m_clientNonce = reader.ReadString();
                        m_serverNonce = reader.ReadString();
                        m_facebookID = reader.ReadString();
                        m_facebookAppId = reader.ReadString();

                        // Manifests written without a scope end before this field; reading past
                        // the end throws and the default scope is used.
                        try
                        {
                            m_facebookScope = reader.ReadString();
                        }
                        catch (Exception)
                        {
                            m_facebookScope = defaultFacebookScope;
                        }

                        // Only the profile switch and event run now; the UpdateCache call waits
                        // for the next Update.
                        m_setActiveUserPending = true;
                        ExecuteUserChange();
                    }
                }
			}
			catch(Exception)
			{
				m_id = 0;
				m_facebookAppId = string.Empty;
				m_facebookScope = defaultFacebookScope;
				
				m_clientNonce = string.Empty;
				m_serverNonce = string.Empty;
				m_facebookID = string.Empty;
			}
		}
		
		/// <summary>
		/// Field order must match ReadRegistrationManifest. The writer is disposed before ToArray
		/// so every byte is flushed; ToArray still works on the closed MemoryStream. Any exception
		/// is swallowed.
		/// </summary>
		private void WriteRegistrationManifest()
		{
			try{
                byte[] digest;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(memoryStream))
                    {
                        writer.Write(c_nRegistrationManifestMagic);
                        writer.Write(c_nRegistrationManifestLatestVersion);
                        writer.Write(m_id);
                        writer.Write(m_clientNonce);
                        writer.Write(m_serverNonce);
                        writer.Write(m_facebookID);
                        writer.Write(m_facebookAppId);
                        writer.Write(m_facebookScope);
                    }

                    byte[] ciphertext = ObfuscateByDevice(memoryStream.ToArray(), out digest);

                    string base64String = Convert.ToBase64String(ciphertext);
                    UnityEngine.PlayerPrefs.SetString(registration_manifest, base64String);
                    UnityEngine.PlayerPrefs.SetInt(guest_registration, m_guestLogin ? 1 : 0);
                }
			}
			catch(Exception)
			{
			}
		}
		#endregion

		#region registration status
		/// <summary>
		/// True only when a server nonce is present and a test has succeeded or a manifest with a
		/// server nonce was restored.
		/// </summary>
		public bool Registered()
		{
			return m_serverNonce.Equals(string.Empty) ? false : m_testSuccessful;
		}
		
		/// <summary>
		/// Clears credentials only when they belong to the given id, are registered and no attempt
		/// is running; otherwise does nothing.
		/// </summary>
		internal void InvalidateCredentialsForId(uint id)
		{
			if (!Registered() || m_id != id || RegistrationAttemptInProgress())
			{
				return;
			}

			ResetCredentials();
		}
		#endregion

		#region public properties
		public uint ID
		{
			get { return m_id; }
		}

		public string DeviceIdentifier
		{
			get
			{
				return m_deviceId;
			}
		}

		public string DeviceType
		{
			get
			{
#pragma warning disable 618
				// Warning 618 (use of an obsolete member) is suppressed around this call only.
				return UnityEngine.SystemInfo.deviceType.ToString();
#pragma warning restore 618

			}
		}

		public string DeviceOS
		{
			get
			{
				return UnityEngine.SystemInfo.operatingSystem;
			}
		}

		/// <summary>
		/// Always returns "AND3.0".
		/// </summary>
		public string BuildVersion
		{
			get
			{
                string targetPlatform = "AND"; //android
                return targetPlatform + s_VersionNumber;
			}
		}

		public string DeviceDescription
		{
			get
			{
				return UnityEngine.SystemInfo.deviceModel;
			}
		}
		
		public string DeviceLocale
		{
			get
			{
				return CubeManager.DeviceLocale();
			}
		}

		/// <summary>
		/// Sixteen bytes from the cryptographic generator are decoded as ASCII into a 16-character
		/// string; it is sent as the cn field and mixed into the registered-device key.
		/// </summary>
		private string GenerateNonce()
		{
			RNGCryptoServiceProvider rand = new RNGCryptoServiceProvider();
			byte[] widgetBytes = new byte[16];
			rand.GetBytes(widgetBytes);
			return Encoding.ASCII.GetString(widgetBytes);
		}
		#endregion

		#region public methods
		public bool IsLoggedInAsGuest
		{
			get{
				return m_guestLogin;
			}
		}

		/// <summary>
		/// Starts  registration process
		/// </summary>
		public void AttemptRegister(bool asGuest)
		{
			// Requests from any earlier attempt are cancelled first, and the guest flag is set
			// even when no request is sent.
			AbandonRegistration();
			
			m_guestLogin = asGuest;
			
			if(NetworkEnabled){
				// Nothing is posted while networking is off or the cache-invalidation pref exists;
				// the attempt then stays not in progress.
				if(!UnityEngine.PlayerPrefs.HasKey(CubeManager.INVALIDATE_CACHE_ON_INIT_PLAYER_PREFS_KEY)){
					UnityEngine.WWWForm form = new UnityEngine.WWWForm();
					m_clientNonce = GenerateNonce();
					
					form.AddField("dd", DeviceDescription);
					form.AddField("di", DeviceIdentifier);
					form.AddField("dt", DeviceType);
					form.AddField("dl", DeviceLocale);
					form.AddField("dos", DeviceOS);
					form.AddField("ver", BuildVersion);
					form.AddField("cn", m_clientNonce);
					form.AddField("av", "v1.2-611E583C811C1BBFE90F5DF992A7369A");
					
					if(m_authWWW != null){
						m_authWWW.Dispose();
						m_authWWW = null;
					}
					
					// Update handles the reply; the attempt counts as in progress from here.
					m_authWWW = GetWWW(Api.FacebookRegistration, "new_registration", form);
					m_registrationInProgress = true;
				}
			}
		}

		public bool RegistrationAttemptInProgress()
		{
			return m_registrationInProgress;
		}

		/// <summary>
		/// Cancels pending requests and the attempt but keeps stored credentials, nonces and id.
		/// </summary>
		public void AbandonRegistration()
		{
			m_needToDoTest = false;
			
			if(m_testWWW != null){
				m_testWWW.Dispose();
				m_testWWW = null;
			}

			if(m_clientWWW != null){
				m_clientWWW.Dispose();
				m_clientWWW = null;
			}

			if(m_authWWW != null){
				m_authWWW.Dispose();
				m_authWWW = null;
			}
			
			m_facebookRegistrationParameters = null;
			m_registrationInProgress = false;
		}
		
		/// <summary>
		/// Completes the registration as a guest.
		/// </summary>
		public void CompleteRegistrationAsGuest()
		{
			SendFBTokenToServer("guest");
		}
		
		/// <summary>
		/// Completes the registration as an arbitrary token
		/// </summary>
		public void SendFBTokenToServer(string token)
		{
			// Needs the parameters from a successful auth reply; a second call replaces any
			// pending client request.
			if(m_facebookRegistrationParameters == null){
				return;
			}
			
			if(m_clientWWW != null){
				m_clientWWW.Dispose();
				m_clientWWW = null;
			}
			
			UnityEngine.WWWForm form = new UnityEngine.WWWForm();
			
			// regtoken is empty when the auth reply carried none.
			form.AddField("regtoken", m_registrationToken);
			form.AddField("fbtoken", token);
			
			m_clientWWW = GetWWW(Api.FacebookRegistration, "client_registration", form);
		}
		
		/// <summary>
		/// Called when server-side authentication completed (e.g., after both client and server signed in)
		/// </summary>
		public void ServerSideAuthenticationCompleted()
		{
			// Ignored unless an attempt is running; otherwise Update sends the test once its other
			// conditions hold.
			if(m_registrationInProgress){
				m_needToDoTest = true;
			}
		}

		/// <summary>
		/// Must be called during update to do registration
		/// </summary>
		public void Update()
		{
			// The test is sent only when an attempt is running, no request is pending, a test is
			// wanted and the delay after the auth reply has passed. This check runs before replies
			// are handled, so a test armed during this call is sent on a later Update at the
			// earliest.
			if(m_registrationInProgress &&
			   m_testWWW == null && m_authWWW == null && m_clientWWW == null &&
			   m_needToDoTest && AsyncDownloaderBase.Time() > m_waitForTestUntil){
				AttemptRegisteredAccount();
			}
			
			// A good client reply only arms the test; a bad one fires the error event and clears
			// credentials.
			if(m_clientWWW != null && m_clientWWW.IsDone){
				try{
					SafeExtractResponse(m_clientWWW);
					
					m_needToDoTest = true;
				}catch(BadServerResponseException exc){
					if(onErrorFromRegistration != null){
						onErrorFromRegistration(exc.Message);
					}

					ResetCredentials();
					m_needToDoTest = false;
				}finally{
					m_clientWWW.Dispose();
					m_clientWWW = null;
				}
			}
			
			// The auth reply has one of three shapes: update_required (message and url go to the
			// manager, then state is reset without an error event), in_game_redirection (the
			// parameters hold only the url), or a normal reply that must carry fu, sn and id.
			if(m_authWWW != null && m_authWWW.IsDone){
				try{
					ServerResponse response = SafeExtractResponse(m_authWWW);
				
					if(response.Parameters.ContainsKey("update_required")){
						string message = string.Empty;
						string url = string.Empty;
						
						if(!response.TryGetString("message", out message) ||
						   !response.TryGetString("url", out url)){
							throw new BadServerResponseException("Registration failed because a client update is required, however the correct parameters were not received.");
						}
						
						Manager.SendMessageAndURLFromServer(message, url);
						
						throw new HandledBadServerResponseException("Registration failed because a client update is required");
					}else if(response.Parameters.ContainsKey("in_game_redirection")){
						string url = string.Empty;
						
						if(!response.TryGetString("url", out url)){
							throw new BadServerResponseException("Registration failed because an in game redirection was received, however the url was not correctly encoded");
						}
						
						// A redirect leaves the server nonce and id as they were.
						m_facebookRegistrationParameters = new FacebookRegistrationParameters(url);
					}else{
						if(!response.Parameters.ContainsKey("fu") ||
						   !response.Parameters.ContainsKey("sn") ||
						   !response.Parameters.ContainsKey("id")){
							throw new BadServerResponseException("Authentication response did not encode all parameters (response = "+Encoding.ASCII.GetString(response.Data)+")");
						}

						// A server instance id may require a game reset; registration is then
						// abandoned through the handled path, with no error event.
						if(response.Parameters.ContainsKey("si")){
							object serverInstanceIdentifier = response.Parameters["si"];
							if(serverInstanceIdentifier != null){
								Manager.CubeMetaDownloader.ProcessServerInstanceIdentifier(serverInstanceIdentifier.ToString());
							
								if(!string.IsNullOrEmpty(Manager.GameResetRequired)){
									throw new HandledBadServerResponseException("Registration aborted, restart required");
								}
							}
						}
						
						string urlAuth = response.Parameters["fu"] as string;
						
						m_registrationToken = string.Empty;
						if(response.Parameters.ContainsKey("regtoken")){
							m_registrationToken = response.Parameters["regtoken"] as string;
						}
						
						// App id and scope fall back to empty and the default scope when absent,
						// so values from an earlier reply never carry over.
						m_facebookAppId = string.Empty;
						m_facebookScope = defaultFacebookScope;
						if(response.Parameters.ContainsKey("fbapid")){
							m_facebookAppId = response.Parameters["fbapid"] as string;
						}
						if (response.Parameters.ContainsKey("fbscope")) {
							m_facebookScope = response.Parameters["fbscope"] as string;
						}

						m_facebookRegistrationParameters = new FacebookRegistrationParameters(urlAuth, m_facebookAppId, m_facebookScope, m_guestLogin);
						
						m_serverNonce = response.Parameters["sn"] as string;
						m_id = Convert.ToUInt32(response.Parameters["id"]);

						// Guest attempts send the client request at once with the token "guest";
						// Facebook attempts wait for SendFBTokenToServer.
						if(m_guestLogin){
							CompleteRegistrationAsGuest();
						}
					}
				}catch(BadServerResponseException exc){
					if(onErrorFromRegistration != null){
						onErrorFromRegistration(exc.Message);
					}
					ResetCredentials();
					m_needToDoTest = false;
				}
				catch(HandledBadServerResponseException){
					ResetCredentials();
					m_needToDoTest = false;
				}finally{
					m_authWWW.Dispose();
					m_authWWW = null;
				}
				
				// Runs after success or failure, holding off any test until one unit past now.
				m_waitForTestUntil = AsyncDownloaderBase.Time() + 1;
			}
			
            if(m_testWWW != null && m_testWWW.IsDone)
            {
				try
                {
					// A valid test reply must carry fi and api; seq, es and poi are optional and
					// stay 0 when absent.
					ServerResponse response = SafeExtractResponse(m_testWWW);
                    string resp = Encoding.UTF8.GetString(m_testWWW.ResponseData);
                    if (!response.Parameters.ContainsKey("fi") || !response.Parameters.ContainsKey("api"))
                    {
                        throw new BadServerResponseException("Authentication response did not encode all parameters");
                    }

                    var apiData = response.Parameters["api"].ToString();
                    SetApiManifest(apiData);

					string oldFacebookId = m_facebookID;
					
					m_facebookID = response.Parameters["fi"] as string;
                    int sequenceNumber = 0;
                    if (response.Parameters.ContainsKey("seq") &&
                        !response.TryGetInt32("seq", out sequenceNumber))
                    {
                    }

                    long currentUnixMillis = 0;
                    if (response.Parameters.ContainsKey("es"))
                    {
                        if (!response.TryGetInt64("es", out currentUnixMillis))
                        {
                        }
                    }

                    int precisionOfInstant = 0;
                    if (response.Parameters.ContainsKey("poi"))
                    {
                        if (!response.TryGetInt32("poi", out precisionOfInstant))
                        {
                        }
                    }

                    // Case-insensitive: "Abc" and "abc" count as the same user, so no profile
                    // switch, cache switch or packetiser override happens.
                    if (string.Compare(oldFacebookId, m_facebookID, true) != 0)
                    {
                        ExecuteUserChange();
                        Manager.UpdateCache.SetActiveUser(m_facebookID, sequenceNumber);
                        Manager.TapPacketiser.NewRegistrationOverride(currentUnixMillis, precisionOfInstant);
                    }
                    	
					// Manifest and api manifest are persisted only after a successful test, so a
					// failed test leaves stored state unchanged.
					WriteRegistrationManifest();
                    PlayerPrefsObf.SetString(api_manifest, apiData);

                    Manager.ForceUpdate();
                    
					// Ends the attempt; Registered() becomes true whenever a server nonce is
					// present.
					m_testSuccessful = true;
					m_needToDoTest = false;
					m_registrationInProgress = false;
				}catch(ServerSpecifiedError exc){
					// A 401 ends the attempt and fires the cancel event; with other codes the
					// flags stay set, so Update sends the test again.
					if(exc.ErrorCode == 401)
                    {
						if(onCancelFromRegistration != null){
							onCancelFromRegistration(exc.Message);
						}
						
						m_needToDoTest = false;
						m_registrationInProgress = false;
					}
				}catch(BadServerResponseException exc){
					// Failures with the authentication-failed code are retried without an event;
					// others also fire the error event. Either way the test is retried after one
					// unit.
					if(exc.ErrorCode != CURIOSITY_ERROR_AUTHENTICATION_FAILED)
                    {
						if(onErrorFromRegistration != null){
							onErrorFromRegistration(exc.Message);
						}
					}

					m_waitForTestUntil = AsyncDownloaderBase.Time() + 1;
				}finally{
					m_testWWW.Dispose();
					m_testWWW = null;
				}
			}
			
			if(m_setActiveUserPending)
            {
				// Sequence 0 is passed because a restored manifest holds no sequence number.
				Manager.UpdateCache.SetActiveUser(m_facebookID,0);
				m_setActiveUserPending = false;
			}
		}
		#endregion
		
		#region public properties
		public string FacebookAppId
		{
			get{
				return m_facebookAppId;
			}
		}

		public string FacebookScope
		{
			get{
				return m_facebookScope;
			}
		}
		
		public FacebookRegistrationParameters GetFacebookRegistrationParameters()
		{
			return m_facebookRegistrationParameters;
		}
		#endregion

		#region upload signing
		/// <summary>
		/// Signs the upload payload.
		/// </summary>
		/// <returns>
		/// The upload payload.
		/// </returns>
		/// <param name='sequencedPacket'>
		/// Sequenced packet.
		/// </param>
		public byte[] SignUploadPayload(SequencedPacket sequencedPacket)
		{
			// Layout: 8 header bytes (ID then sequence number, written little-endian by
			// BinaryWriter), the packet data, then HMAC_BYTE_LENGTH signature bytes. Example: a
			// 100-byte packet gives 108 signed bytes, with the signature copied in at offset 108.
			byte[] sequencedPacketData = sequencedPacket.Data;

            int byteCount = sequencedPacketData.Length + 8 + HMAC_BYTE_LENGTH;
			byte[] buffer = new byte[byteCount];

			Buffer.BlockCopy(sequencedPacketData, 0, buffer, 8, sequencedPacketData.Length);
			
			// The fixed-size MemoryStream writes straight into the reserved header space of
			// buffer.
			using(BinaryWriter writer = new BinaryWriter(new MemoryStream(buffer)))
			{
				writer.Write(ID);
				writer.Write(sequencedPacket.SequenceNumber);
			}

            byte[] signature;
            // Unregistered devices send an all-zero signature of the same length.
            if (Registered())
            {
                signature = CalculateUploadSignature(buffer, sequencedPacketData.Length + 8);
            }
            else
            {
				signature = new byte[HMAC_BYTE_LENGTH];
            }
			
			Buffer.BlockCopy(signature, 0, buffer, sequencedPacketData.Length+8, HMAC_BYTE_LENGTH);
			
			return buffer;
		}
		
        internal byte[] DeobfuscateAsset(byte[] ciphertext, out byte[] digest)
        {
            // The asset key depends only on its salt, not on device or user.
            byte[] key = GenerateAssetObfuscationKey();
            return Decrypt(key, ciphertext, out digest);
        }

        internal byte[] GenerateAssetObfuscationKey()
        {
            byte[] key = GenerateKey("ASSET_OBFUSCATION_SALT_PLACEHOLDER");
            return key;
        }
		#endregion

		#region payload Obfuscation

        /// <summary>
        /// Device-bound: only a device with the same deviceUniqueIdentifier derives the key to
        /// decrypt.
        /// </summary>
        public byte[] ObfuscateByDevice(byte[] payload, out byte[] digest)
        {
            return Encrypt(GetDeviceObfuscationKey(), payload, out digest);
        }

        public byte[] DeobfuscateByDevice(byte[] ciphertext, out byte[] digest)
        {
            return Decrypt(GetDeviceObfuscationKey(), ciphertext, out digest);
        }

        /// <summary>
        /// User-bound keys mix the device identifier with the user id, so both must match to
        /// decrypt.
        /// </summary>
        internal byte[] ObfuscateByUser(string userId, byte[] payload, out byte[] digest)
        {
            return Encrypt(GetUserObfuscationKey(userId), payload, out digest);
        }

        internal byte[] DeobfuscateByUser(string userId, byte[] ciphertext, out byte[] digest)
        {
            return Decrypt(GetUserObfuscationKey(userId), ciphertext, out digest);
        }

        /// <summary>
        /// Output is a 16-byte IV, then AES-CBC ciphertext of the plaintext followed by the first
        /// 12 bytes of its SHA-256. RijndaelManaged defaults to a 128-bit block and PKCS7 padding,
        /// and the 32-byte derived key selects AES-256. Example: 20 plaintext bytes plus 12 digest
        /// bytes make 32, padded to 48, so 64 bytes come out.
        /// </summary>
        private static byte[] Encrypt(byte[] key, byte[] plaintext, out byte[] actualDigest)
		{
			RijndaelManaged aes = new RijndaelManaged();
			aes.GenerateIV();
			aes.Key = key;

			SHA256Managed managedSha = new SHA256Managed();
			byte[] digest = managedSha.ComputeHash(plaintext);

			ICryptoTransform encryptor = aes.CreateEncryptor();
            byte[] encryptedBytes;
            using (MemoryStream memoryStream = new MemoryStream())
			{
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
				{
					cryptoStream.Write(plaintext, 0, plaintext.Length);

					// No need to write entire SHA256 hash, 12 characters of it is plenty

					actualDigest = new byte[12];
					Buffer.BlockCopy(digest, 0, actualDigest, 0, actualDigest.Length);
					cryptoStream.Write(actualDigest, 0, actualDigest.Length);
				}

				encryptedBytes = memoryStream.ToArray();
			}

			byte[] combinedBuffer = new byte[encryptedBytes.Length + 16];
			Buffer.BlockCopy(aes.IV, 0, combinedBuffer, 0, aes.IV.Length);
            Buffer.BlockCopy(encryptedBytes, 0, combinedBuffer, aes.IV.Length, encryptedBytes.Length);

            return combinedBuffer;
		}

        /// <summary>
        /// Inverse of Encrypt. The digest check catches a wrong key or corrupt data that padding
        /// removal lets through; every failure throws.
        /// </summary>
        private static byte[] Decrypt(byte[] key, byte[] packet, out byte[] successDigest)
		{
            // 28 is the 16-byte IV plus the 12-byte digest.
            if (packet.Length < 28)
            {
                throw new Exception("Ciphertext must be at least 28 bytes long (" + packet.Length + " recovered)");
            }

			RijndaelManaged aes = new RijndaelManaged();

			// 128 bits is one of the supported IV lengths
			byte[] iv = new byte[16];
            Buffer.BlockCopy(packet, 0, iv, 0, 16);
			aes.Key = key;

			ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, iv);
			byte[] plaintext;

            using (MemoryStream memoryStream = new MemoryStream(packet, 16, packet.Length - 16))
			{
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
				{
                    // Sized to the ciphertext length, which is never less than the unpadded text,
                    // so one buffer holds all of it.
                    byte[] fullText = new byte[packet.Length - 16];
                    // Read to the end: one Read may stop short of the last block.
                    int bytesRead = cryptoStream.ReadAtLeast(fullText, fullText.Length, false);
                    if (bytesRead < 12)
					{
                        throw new Exception("Something went wrong with decryption, expected at least 12 bytes (got " + bytesRead + ")");
					}

                    // drop the last 12 bytes, these are only there to detect whether decryption has failed
                    plaintext = new byte[bytesRead - 12];

					if (plaintext.Length > 0)
					{
						Buffer.BlockCopy(fullText, 0, plaintext, 0, plaintext.Length);
					}

                    byte[] digest = new byte[12];
					Buffer.BlockCopy(fullText, plaintext.Length, digest, 0, digest.Length);

                    SHA256Managed managedSha = new SHA256Managed();
                    byte[] hashedPlain = managedSha.ComputeHash(plaintext);

                    // Compares against the first 12 bytes of a fresh hash, the same prefix Encrypt
                    // appended.
                    for (int i = 0; i < digest.Length; i++)
                    {
                        if (digest[i] != hashedPlain[i])
                        {
                            throw new Exception("Hashes do not match");
                        }
                    }

                    successDigest = digest;

                    return plaintext;
				}
			}
		}

		private byte[] GetUserObfuscationKey(string userId)
		{
			return GenerateUserKey("USER_OBFUSCATION_SALT_PLACEHOLDER", userId);
		}
		
		private byte[] GetDeviceObfuscationKey()
		{
			return GenerateDeviceKey("DEVICE_OBFUSCATION_SALT_PLACEHOLDER");
		}
		#endregion

		#region upload signing
		private byte[] CalculateUploadSignature(byte[] payload, int byteCount)
		{
			return CalculateSignature(payload, byteCount, GenerateRegisteredDeviceKey("VERIFICATION_SALT_PLACEHOLDER"));
		}
		
		/// <summary>
		/// The key is first written as lowercase hex (32 bytes become 64 characters), and those
		/// ASCII characters key the HMAC-SHA256 over only the first byteCount bytes of payload.
		/// </summary>
		private byte[] CalculateSignature(byte[] payload, int byteCount, byte[] key)
		{
			string hashString = string.Empty;
            
			foreach(byte b in key)
			{
				hashString += b.ToString("x2");
			}
	
			HMACSHA256 sha = new HMACSHA256(System.Text.Encoding.ASCII.GetBytes(hashString));
		    byte[] hashedBytes = sha.ComputeHash(payload, 0, byteCount);

			return hashedBytes;
		}
		
		/// <summary>
		/// Uses a key fixed by its salt alone, unlike upload signatures, which depend on the
		/// registration nonces.
		/// </summary>
		public byte[] CalculateMetaSignature(byte[] payload, int byteCount)
		{
			byte[] theKey = GenerateMetaKey();
			return CalculateSignature(payload, byteCount, theKey);
		}

		#endregion
		
		#region key generation
		/// <summary>
		/// Changes whenever either nonce changes, so upload signatures and the authorisation
		/// password follow the current registration.
		/// </summary>
		private byte[] GenerateRegisteredDeviceKey(string salt)
		{
			string keyMix = salt + m_clientNonce + m_serverNonce + DeviceIdentifier;
			return GenerateKey(keyMix);
		}
		
		private byte[] GenerateUserKey(string salt, string userId)
		{
			string keyMix = salt + DeviceIdentifier + userId;
			return GenerateKey(keyMix);
		}
		
		private byte[] GenerateDeviceKey(string salt)
		{
			string keyMix = salt + DeviceIdentifier;
			return GenerateKey(keyMix);
		}
		
		private byte[] GenerateMetaKey()
		{
			return GenerateKey("META_SALT_PLACEHOLDER");
		}
		
		/// <summary>
		/// The key is the 32-byte HMAC-SHA256 of the ASCII mix string under the master key, cached
		/// by mix string for the life of this instance.
		/// </summary>
		private byte[] GenerateKey(string keyMix)
		{
			if(m_keys.ContainsKey(keyMix)){
				return m_keys[keyMix];
			}
			
			byte[] masterKey = Encoding.ASCII.GetBytes("MASTER_KEY_PLACEHOLDER");
            HMACSHA256 sha = new HMACSHA256(masterKey);
			byte[] generatedKey = sha.ComputeHash(Encoding.ASCII.GetBytes(keyMix));
			m_keys[keyMix] = generatedKey;
			
			return generatedKey;
		}
		
		/// <summary>
		/// The registered-device key as 64 lowercase hex characters, with the dashes from
		/// BitConverter removed.
		/// </summary>
		public string AuthorisationPassword
		{
			get
			{
                byte[] key = GenerateRegisteredDeviceKey("PASSWORD_SALT_PLACEHOLDER");
				return BitConverter.ToString(key).ToLower().Replace("-",string.Empty);
			}
		}
		#endregion

		#region network operations
		private void AttemptRegisteredAccount()
		{
			// Posts an empty form; Update reads the result.
			m_testWWW = GetWWW(Api.FacebookTest, "test", new UnityEngine.WWWForm());
		}
		#endregion

		public delegate void CancelFromRegistrationDelegate(string message);
		public delegate void ErrorFromRegistrationDelegate(string message);
		public delegate void UserChangedDelegate(string message);
	}
}
