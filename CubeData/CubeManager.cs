using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using UnityEngine;

namespace CubeData
{
    public class CubeManager
    {
        public delegate void WitnessedLayerChangeBonusDelegate(int bonus);
        public delegate void ColorChangedDelegate(Color color);
        public delegate void TextChangedDelegate(String text);
        public delegate void MessageFromServerDelegate(String message);
        public delegate void MessageAndURLFromServerDelegate(String message, String url);
        public delegate void MetaChangedDelegate(CubeLayerMetaData metaData);
        public delegate void GameOverDelegate();
        public delegate void OnDimensionChangedDelegate(CubeManager manager, int newDimen);

        CubeLayerMetaData m_tempMetaData = new CubeLayerMetaData();
        CubeLayerMetaData m_currentMetaData = new CubeLayerMetaData();

        Cube m_cube;
        AsyncCubeSniffer m_cubeSniffer;
        AsyncUploader m_uploader;
        CubeMetaDataDownloader m_cubeMetaDataDownloader;
        DeviceMetaDataDownloader m_deviceMetaDataDownloader;
        LOD4Downloader m_lod4Downloader;
        LOD2Downloader[] m_lod2Downloaders = new LOD2Downloader[6];
        LOD0Downloader m_lod0Downloader;
        PlayerCountDownloader m_playerCountDownloader;
        AssetDownloader m_assetDownloader;
        UpdateCache m_updateCache;
        FaceRegion? m_interestedRegion;
        GameFace m_interestedFace;
        GameFace[] m_faces = new GameFace[6];
        AsyncCubePersister m_persister;
        AssetManager m_assetManager;
        FaceBookRegistration m_FaceBookRegistration;
        PlayerData m_PlayerData;
        TapPacketiser m_tapPacketiser;
        RemoteNotificationTokenUploader m_remoteNotificationTokenUploader;
        ProjectedEndTime m_pet;
        DateTime m_initialisationTime = DateTime.Now;
        int[] m_faceAsset = new int[6];
        bool[] m_faceSet = new bool[6];
        DateTime m_lastMetaReceived = DateTime.MinValue;
        bool m_firstUpdate = true;
        bool m_oneTimeTextureUpdate = true;

        WitnessedLayerChangeBonusDelegate onWitnessedLayerChangeBonusDelegate;
        ColorChangedDelegate onTopColorChangedDelegate;
        ColorChangedDelegate onBottomColorChangedDelegate;
        MessageFromServerDelegate onMessageFromServer;
        MessageAndURLFromServerDelegate onMessageAndURLFromServer;
        MetaChangedDelegate onMetaChangedDelegate;
        TextChangedDelegate onTextChangedDelegate;
        GameOverDelegate onGameOverDelegate;
        TwitterFeed m_twitter = new TwitterFeed ("#whatsinsidethecube");

        public event ColorChangedDelegate OnTopColorChanged
        {
            add { onTopColorChangedDelegate += value; }
            remove { onTopColorChangedDelegate -= value; }
        }

        public event ColorChangedDelegate OnBottomColorChanged
        {
            add { onBottomColorChangedDelegate += value; }
            remove { onBottomColorChangedDelegate -= value; }
        }

        public event GameOverDelegate OnGameOver
        {
            add { onGameOverDelegate += value; }
            remove { onGameOverDelegate -= value; }
        }

        public event WitnessedLayerChangeBonusDelegate OnWitnessedLayerChangeBonus
        {
            add { onWitnessedLayerChangeBonusDelegate += value; }
            remove { onWitnessedLayerChangeBonusDelegate -= value; }
        }

        public event TextChangedDelegate OnTextChanged {
            add { onTextChangedDelegate += value; }
            remove { onTextChangedDelegate -= value; }
        }

        public event MessageFromServerDelegate OnMessageFromServer {
            add { onMessageFromServer += value; }
            remove { onMessageFromServer -= value; }
        }

        public event MetaChangedDelegate OnMetaChanged {
            add { onMetaChangedDelegate += value; }
            remove { onMetaChangedDelegate -= value; }
        }

        public event MessageAndURLFromServerDelegate OnMessageAndURLFromServer {
            add { onMessageAndURLFromServer += value; }
            remove { onMessageAndURLFromServer -= value; }
        }

        OnDimensionChangedDelegate onDimensionChangedDelegate;

        public event OnDimensionChangedDelegate OnDimensionChanged {
            add { onDimensionChangedDelegate += value; }
            remove { onDimensionChangedDelegate -= value; }
        }
        
        internal void SendMessageAndURLFromServer (String message, String url)
        {
            if (onMessageAndURLFromServer != null)
                onMessageAndURLFromServer (message, url);
        }
        
        internal void SendMessageFromServer (String message)
        {
            if (onMessageFromServer != null)
                onMessageFromServer (message);
        }

        internal void MetaChanged (CubeLayerMetaData metaData)
        {
            if (onMetaChangedDelegate != null)
                onMetaChangedDelegate (metaData);
        }

        public List<string> GetTwitterMessages()
        {
            return m_twitter.GetPendingMessages();
        }

        public ProjectedEndTime ProjectedEndTime {
            get { return m_pet; }
        }

        public bool IsShopAvailable ()
        {
            return m_assetManager.GetAssetStatus (m_currentMetaData.ShopId) == AssetManager.AssetStatus.OnDisk
                && m_confirmedShopSpecAssetLoaded;
        }

        public FaceBookRegistration Facebook {
            get { return m_FaceBookRegistration; }
        }

        public void ForceUpdate ()
        {
            m_cubeMetaDataDownloader.TriggerNow ();
            m_deviceMetaDataDownloader.TriggerNow ();
            m_lod0Downloader.TriggerNow ();
            foreach (LOD2Downloader downloader in m_lod2Downloaders) {
                downloader.TriggerNow ();
            }
            m_lod4Downloader.TriggerNow ();
            AssetDownloader.TriggerNow ();
            m_playerCountDownloader.TriggerNow ();
        }

        public PlayerData Player {
            get { return m_PlayerData; }
        }


        public enum READY_STATE
        {
            READY_STATE_NOT_READY,
            READY_STATE_TIMEOUT,
            READY_STATE_HAVE_TEXTURES
        }

        public READY_STATE ReadyToPlay ()
        {
            if (GameOver)
                return READY_STATE.READY_STATE_HAVE_TEXTURES;

            if (!m_FaceBookRegistration.Registered ())
                return READY_STATE.READY_STATE_NOT_READY;

            if (!m_persister.IsLoaded)
                return READY_STATE.READY_STATE_NOT_READY;


            if (InitialisationState == GameInitialisationState.Ready &&
                m_firstMetaDataProcessed &&
                AllCachedFaceAssetsProcessed) {
                return READY_STATE.READY_STATE_HAVE_TEXTURES;
            }
            else {
                if (DateTime.Now.Subtract (m_initialisationTime).TotalSeconds > 5) {
                    return READY_STATE.READY_STATE_TIMEOUT;
                }
                else {
                    return READY_STATE.READY_STATE_NOT_READY;
                }
            }           
        }
        
        public bool RegistrationAttemptInProgress ()
        {
            return m_FaceBookRegistration.RegistrationAttemptInProgress ();
        }

        public void AbandonRegistration ()
        {
            m_FaceBookRegistration.AbandonRegistration ();
        }

        public void AttemptRegistration (bool asGuest)
        {
            m_FaceBookRegistration.AttemptRegister (asGuest);
        }

        public FacebookRegistrationParameters GetFacebookRegistrationParameters ()
        {
            return m_FaceBookRegistration.GetFacebookRegistrationParameters ();
        }

        public void Logout ()
        {
            m_FaceBookRegistration.InvalidateCredentialsForId (m_FaceBookRegistration.ID);
        }

        public bool RegisteredPlayer ()
        {
            return m_FaceBookRegistration.Registered ();
        }

        public void GiveLayerChangeBonus (int layer, int bonus)
        {
            TapPacketiser.GiveLayerChangeBonus (layer, bonus);
        }

        public void GiveClearScreenBonus (int area, int clearedCubelets, int bonus)
        {
            TapPacketiser.GiveClearScreenBonus (area, clearedCubelets, bonus);
        }
        
        string m_extension = "png"; //fallback.
        
        public string Extension {
            get { return m_extension; }
        }

        public void SetAssetType (String type)
        {
            m_extension = type;
        }
        
        internal bool IsLastLayer (int layer)
        {
            return (((m_currentMetaData.Dimen == layer) && m_currentMetaData.LastLayer));
        }

        public Cube Cube {
            get { return m_cube; }
        }

        public int Dimen {
            get { 
                lock (this)
                    return m_cube.Dimen;
            }
        }
        
        enum GameInitialisationState
        {
            WaitingForInitialMetaData = 0,
            WaitingForTextureLoad = 1,
            Ready = 2,
        }

        private const String PLAYER_PREFS_GAME_INITIALISATION_STATE = "CUBE_DATA_GAME_INITIALISATION_STATE";
        private const String PLAYER_PREFS_CONFIRMED_SHOP_SPEC = "CUBE_DATA_CONFIRMED_SHOP_SPEC";
        private const String PLAYER_PREFS_LAST_TAP = "LAST_TAP_POSITION";

        GameInitialisationState InitialisationState {
            get {
                if (!PlayerPrefs.HasKey (PLAYER_PREFS_GAME_INITIALISATION_STATE))
                    PlayerPrefs.SetInt (PLAYER_PREFS_GAME_INITIALISATION_STATE, (int)GameInitialisationState.WaitingForInitialMetaData);

                return (GameInitialisationState)PlayerPrefs.GetInt (PLAYER_PREFS_GAME_INITIALISATION_STATE);
            }
            set {
                PlayerPrefs.SetInt (PLAYER_PREFS_GAME_INITIALISATION_STATE, (int)value);
            }
        }

        private const String SERVER_PREFIX_PLAYER_PREFS_KEY = "CUBE_DATA_SERVER_PREFIX";
        private const String SERVER_DOMAIN_PLAYER_PREFS_KEY = "CUBE_DATA_SERVER_DOMAIN";
        public static readonly String INVALIDATE_CACHE_ON_INIT_PLAYER_PREFS_KEY = "CUBE_DATA_INVALIDATE_CACHE_ON_INIT";

        internal void InvalidateCacheOnInit (String reason)
        {
            PlayerPrefs.SetInt (INVALIDATE_CACHE_ON_INIT_PLAYER_PREFS_KEY, 1);
            m_resetGameRequired = reason;
            if (Facebook.Registered ())
                Facebook.InvalidateCredentialsForId (Facebook.ID);
        }

        string m_resetGameRequired = String.Empty;

        public string GameResetRequired {
            get { return m_resetGameRequired; }
        }

        const string DEFAULT_SERVER_PREFIX = "curiositylive";
        const string DEFAULT_SERVER_DOMAIN = "cube-server.example";

        public string ServerDomainForNextGame {
            get { return PlayerPrefs.GetString (SERVER_DOMAIN_PLAYER_PREFS_KEY, DEFAULT_SERVER_DOMAIN); }
            set {
                InvalidateCacheOnInit ("Server domain for next game changed");
                PlayerPrefs.SetString (SERVER_DOMAIN_PLAYER_PREFS_KEY, value);
            }
        }

        public string ServerPrefixForNextGame {
            get { return PlayerPrefs.GetString (SERVER_PREFIX_PLAYER_PREFS_KEY, DEFAULT_SERVER_PREFIX); }
            set {
                InvalidateCacheOnInit ("Server prefix for next game changed");
                PlayerPrefs.SetString (SERVER_PREFIX_PLAYER_PREFS_KEY, value);
            }
        }

        String m_serverURL;

        public String ServerURL {
            get { return m_serverURL; }
        }

#if UNITY_IPHONE
        [DllImport("__Internal")] static extern string _IAPGetProductDescription (int nIndex);
        [DllImport("__Internal")] static extern string _IAPGetProductPrice (int nIndex);
        [DllImport("__Internal")] static extern string _IAPGetProductId (int nIndex);
#endif

        public string GetIAPJSON() {
            string json = "{";
            
#if UNITY_IPHONE
            if ( Application.platform == RuntimePlatform.IPhonePlayer )
            {
                int index= 0;
                string productDescription = _IAPGetProductDescription(index);
                string productPrice = _IAPGetProductPrice(index);
                string productId = _IAPGetProductId(index);

                while ( !string.IsNullOrEmpty(productDescription) &&
                        !string.IsNullOrEmpty(productPrice) &&
                        !string.IsNullOrEmpty(productId) )
                {
                    if ( index != 0 )
                        json += ",";

                    json += "\"" + productId + "\":\"" + productPrice + "\"";

                    ++index;
                    productDescription = _IAPGetProductDescription(index);
                    productPrice = _IAPGetProductPrice(index);
                    productId = _IAPGetProductId(index);
                }
            }
#endif

            json += "}";
            return json;
        }       

        string GetShopBase
        {
            get { return "file://" + m_assetManager.GetAssetFileName (m_currentMetaData.ShopId) + "tar/local_shop_data/"; }
        }

        public string GetShopURL() {
            return GetShopBase + "shop.html";
        }

        public string GetOnlineShopURL(string scriptName) {
            string url = Player.GetApiUrl(NetworkAccess.Api.Shop) + scriptName;
            
            if ( !url.Contains("?") )
                url += "?";
            else
                url += "&";

            url += "username=" + Facebook.ID.ToString() + "&password=" + Facebook.AuthorisationPassword + "&ls=" + TapPacketiser.LocalShardsEarnt.ToString() + "&loc=" + DeviceLocale();

            return url;
        }

        public string GetInviteFriendsURL() {
            return "https://" + m_serverURL + "/facebook/invite.php?username=" + Facebook.ID.ToString() + "&password=" + Facebook.AuthorisationPassword;
        }

        public String GetLocalisationTextFile() {
            return GetShopBase + "Text.txt";
        }

        public String GetInviteURL() {
            return "https://" + m_serverURL + "/facebook/invite.php";
        }

        private void SetupPlatformAssetType ()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    SetAssetType (IOS);
                    break;
                case RuntimePlatform.Android:
                    SetAssetType (AND);
                    break;
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXWebPlayer:
                case RuntimePlatform.OSXPlayer:
                    SetAssetType (OSX);
                    break;
                case RuntimePlatform.WindowsWebPlayer:
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    SetAssetType ("win");
                    break;
                default:
                    SetAssetType ("png"); // just to be safe, we will fallback to default obviously :-)
                    break;
            }
        }
    
        public static readonly string IOS = "ios";
        public static readonly string AND = "and";
        public static readonly string OSX = "osx";

        public readonly string PLAYER_PREFS_AUTO_CHISEL_TOTAL = "AUTO_CHISEL_TOTAL";
        private readonly string PLAYER_PREFS_GAME_OVER = "PP_TEND";

        public CubeManager ()
        {
            for (int i = 0; i < 6; i++)
                m_faceAsset [i] = -1;

            if (PlayerPrefs.HasKey (INVALIDATE_CACHE_ON_INIT_PLAYER_PREFS_KEY)) {
                PlayerPrefs.DeleteKey (INVALIDATE_CACHE_ON_INIT_PLAYER_PREFS_KEY);
                m_autoClearCacheOnInit = true;
                CubeLayerMetaData.ClearCachedInformation ();
                PlayerPrefs.DeleteKey (PLAYER_PREFS_GAME_INITIALISATION_STATE);
                PlayerPrefs.DeleteKey (PLAYER_PREFS_AUTO_CHISEL_TOTAL);
                PlayerPrefsObf.DeleteKey (PLAYER_PREFS_GAME_OVER);
                m_forceClearLayer = true;
            }

            SetupPlatformAssetType ();

            for (int i = 0; i < 6; ++i)
                m_faceSet [i] = true;

            lock (this) {
                m_serverURL = ServerDomainForNextGame + "/" + ServerPrefixForNextGame;

                InitialiseAtFullSize ();

    		    if (PlayerPrefsObf.HasKey(PLAYER_PREFS_CONFIRMED_SHOP_SPEC))
                {
                    int assetId = PlayerPrefsObf.GetInt(PLAYER_PREFS_CONFIRMED_SHOP_SPEC, -1);
                    
                    if (assetId > 0)
                    {
                        m_confirmedShopSpecAssetId = assetId;
                        AssetManager.RequestAssetInMemory(m_confirmedShopSpecAssetId);
                    }
                }

                if ( PlayerPrefsObf.HasKey(PLAYER_PREFS_LAST_TAP) )
                {
                    GameFace.LastTapPositionString = PlayerPrefsObf.GetString(PLAYER_PREFS_LAST_TAP, String.Empty);
                }

                m_autoChiselTotal = PlayerPrefsObf.GetLong (PLAYER_PREFS_AUTO_CHISEL_TOTAL, 0);
                if (!m_tempMetaData.LoadFromPlayerPrefs ()) {
                    m_forceClearLayer = true;
                }
                ProcessNewMetadata (m_tempMetaData, true);
            }

            m_persister = new AsyncCubePersister (this, Application.temporaryCachePath);

            if (PlayerPrefsObf.HasKey (PLAYER_PREFS_GAME_OVER)) {
                m_gameOver = PlayerPrefsObf.GetInt (PLAYER_PREFS_GAME_OVER) != 0;
            }
        }

        internal bool AutoClearCacheOnInit {
            get { return m_autoClearCacheOnInit; }
        }

        public void ExecutePersistentDataSave ()
        {
            m_persister.ExecuteSave ();
            PlayerPrefsObf.SetString (PLAYER_PREFS_LAST_TAP, GameFace.LastTapPositionString);
        }
        
        private void InitialiseAtFullSize ()
        {
            m_cube = new Cube (Cube.MAX_CUBE_DIMEN);
            m_cube.Reset (false);
            for (int i = 0; i < 6; i++) {
                m_faces [i] = new GameFace (this, m_cube.GetFace (i));
            }

            m_cubeSniffer = new AsyncCubeSniffer (this);
            m_uploader = new AsyncUploader (this);
            

            m_playerCountDownloader = new PlayerCountDownloader (this);

            m_cubeMetaDataDownloader = new CubeMetaDataDownloader (this);
            m_deviceMetaDataDownloader = new DeviceMetaDataDownloader (this);

            m_lod4Downloader = new LOD4Downloader (this);
            for (int i = 0; i < 6; ++i) {
                m_lod2Downloaders [i] = new LOD2Downloader (this, i);
            }
            m_lod0Downloader = new LOD0Downloader (this);

            m_assetDownloader = new AssetDownloader (this);

            m_updateCache = new UpdateCache (this);
            m_assetManager = new AssetManager(this, Application.temporaryCachePath);

            m_currentMetaData.Dimen = m_cube.Dimen;

            m_FaceBookRegistration = new FaceBookRegistration (this);

            m_PlayerData = new PlayerData (this);
            m_tapPacketiser = new TapPacketiser (this);
            m_remoteNotificationTokenUploader = new RemoteNotificationTokenUploader(this);

            m_pet = new ProjectedEndTime();
        }

        internal TapPacketiser TapPacketiser {
            get { return m_tapPacketiser; }
        }

        internal UpdateCache UpdateCache {
            get { return m_updateCache; }
        }

        public CubeMetaDataDownloader CubeMetaDownloader {
            get { return m_cubeMetaDataDownloader; }
        }
        public DeviceMetaDataDownloader DeviceMetaDownloader {
            get { return m_deviceMetaDataDownloader; }
        }
        internal AssetDownloader AssetDownloader {
            get { return m_assetDownloader; }
        }

        public AssetManager AssetManager {
            get { return m_assetManager; }
        }

        public LOD4Downloader LOD4Downloader {
            get { return m_lod4Downloader; }
        }

        public LOD2Downloader[] LOD2Downloaders {
            get { return m_lod2Downloaders; }
        }

        public LOD0Downloader LOD0Downloader {
            get { return m_lod0Downloader; }
        }

        public void AutoChiselAmount (long amount, string consumableId, string purchaseSystem, string receipt)
        {
            m_autoChiselTotal += amount;
            PlayerPrefsObf.SetLong (PLAYER_PREFS_AUTO_CHISEL_TOTAL, m_autoChiselTotal);

            m_tapPacketiser.RecordAutoChiselPurchase (amount, consumableId, purchaseSystem, receipt);
	    }

        public long AutoChiselTotal {
            get { return m_autoChiselTotal; }
        }

        public bool ClearAutoChiselTotalWhenReady {
            get { return m_clearAutoChiselTotalWhenReady; }
        }

        public void ClearAutoChiselTotal ()
        {
            m_autoChiselTotal = 0;
            m_clearAutoChiselTotalWhenReady = false;
            PlayerPrefsObf.SetLong(PLAYER_PREFS_AUTO_CHISEL_TOTAL, m_autoChiselTotal);
        }
        
        public bool EnableAutoChiselConsumables {
            get { 
                return Dimen > m_currentMetaData.LastLayerInt + 2;
            }
        }

        FaceHit? m_foundSite;
        bool m_snifferHasFoundSite;
        long m_autoChiselTotal;
        FaceHit? m_foundSiteManual;

        internal void HandleFoundSiteFromManualSniffer (FaceHit hit)
        {
            lock (this)
                m_foundSiteManual = hit;
        }

        public bool GameOver {
            get { return m_gameOver; }
        }

        internal void HandleManualSnifferEmptyLayer ()
        {
            lock (this)
            {
                if (!IsLastLayer(m_cube.Dimen))
                {
                    m_tempMetaData.ShiftToLowerLayer ();
                    ProcessNewMetadata(m_tempMetaData, false);
                }
                else
                {
                    m_pet.OverrideToZero();
                    SetGameOver();
                }

                m_foundSiteManual = null;
            }
        }

        internal void SetGameOver ()
        {
            m_gameOver = true;
            PlayerPrefsObf.SetInt(PLAYER_PREFS_GAME_OVER, m_gameOver ? 1 : 0);
            m_tempMetaData.ResetAllTextures();
            ProcessNewMetadata(m_tempMetaData, false);

            //Once the game is over we don't want to be using the projected end time stuff!
            m_pet.UpdateEndTimeFromServer(DateTime.MinValue, 0);

            if (onGameOverDelegate != null)
                onGameOverDelegate();
        }

        public void DoManualSniffAtLocation (int x, int y, IFace face)
        {
            FaceHit hit = new FaceHit (face, new Point (x, y));
            m_cubeSniffer.ManualRequestNearestCube (hit);
        }

        bool m_gameOver;
        bool m_firstMetaDataProcessed = false;

        public FaceHit? LastManuallySniffedMicrocubeSite {
            get { return m_foundSiteManual; }
        }
        
        public void ResetDeviceMetaTimer ()
        {
            m_deviceMetaDataDownloader.TriggerNow ();
        }

        public void ResetNetworkOperationTimers ()
        {
            m_cubeMetaDataDownloader.ResetActiveFlag ();
            m_cubeMetaDataDownloader.TriggerNow ();
            m_deviceMetaDataDownloader.TriggerNow ();
            m_lod0Downloader.TriggerNow ();
            for (int i = 0; i < 6; ++i) {
                m_lod2Downloaders [i].TriggerNow ();
            }
            m_lod4Downloader.TriggerNow ();
        }

        public bool AssetNetworkAccessEnabled {
            set { m_assetDownloader.NetworkEnabled = value; }
        }

        public bool Lod0NetworkAccessEnabled { 
            get { return m_lod0Downloader.NetworkEnabled; }
            set { m_lod0Downloader.NetworkEnabled = value; }
        }

        public bool Lod2NetworkAccessEnabled {
            set { for (int i = 0; i < 6; ++i) m_lod2Downloaders [i].NetworkEnabled = value; }
        }

        public bool Lod4NetworkAccessEnabled {
            set { m_lod4Downloader.NetworkEnabled = value; }
        }

        public bool UploadNetworkAccessEnabled {
            set { m_uploader.NetworkEnabled = value; }
        }

        public bool RegistrationNetworkAccessEnabled {
            set { m_FaceBookRegistration.NetworkEnabled = value; }
        }

        public bool MetaDownloadNetworkAccessEnabled {
            set { m_cubeMetaDataDownloader.NetworkEnabled = value; }
        }

        public void SetNetworkAccess (bool value)
        {
            AssetNetworkAccessEnabled = value;
            Lod0NetworkAccessEnabled = value;
            Lod2NetworkAccessEnabled = value;
            Lod4NetworkAccessEnabled = value;
            MetaDownloadNetworkAccessEnabled = value;
            m_cubeMetaDataDownloader.NetworkEnabled = value;
            m_deviceMetaDataDownloader.NetworkEnabled = value;
            UploadNetworkAccessEnabled = value;
            RegistrationNetworkAccessEnabled = value;
            m_playerCountDownloader.NetworkEnabled = value;
        }

        bool m_forceClearLayer;
        bool m_autoClearCacheOnInit;

        public IFace GetFace (int faceIndex)
        {
            return m_faces [faceIndex];
        }

        public void RegisterInterestInWholeCube ()
        {
            lock (this) {
                m_interestedRegion = null;
                m_interestedFace = null;
                m_lod4Downloader.SetInterested ();
                for (int i = 0; i < 6; ++i) {
                    m_lod2Downloaders [i].SetUninterested ();
                }
                m_lod0Downloader.SetUninterested ();
            }
        }

        public void RegisterInterestInFace (int faceIndex)
        {
            lock (this) {
                m_interestedRegion = null;
                m_interestedFace = m_faces [faceIndex];
                m_lod4Downloader.SetInterested ();
                for (int i = 0; i < 6; ++i) {
                    if (i == faceIndex)
                        m_lod2Downloaders [i].SetInterested ();
                    else
                        m_lod2Downloaders [i].SetUninterested ();
                }
                m_lod0Downloader.SetUninterested ();
            }
        }

        public unsafe int FindCubelets(int entries, ref int[] list)
        {
            for (int i = 0; i < entries; i++)
            {
                int entry = list[i];

                int x = entry & 0xFFF;
                int y = (entry >> 12) & 0xFFF;
                int f = entry >> 24;
                int h = x & 0x7;
                x >>= 3;

                byte * p = m_cube.GetFace(f).Raw.Data.Ptr;
                int s = m_cube.GetFace(f).Raw.Stride;
		if (((p[y*s + x] >> h) & 0x1) == 0)
		{
		    if (i < entries-1)
		    {
			list[i--]=list[entries-1];
		    }
		    entries--;
		}
	    }

	    return entries;
	}

        public unsafe void RegisterInterestInRegion (int faceIndex, Rectangle rect)
        {
            lock (this)
            {
                m_pet.JumpToActualProjection();
         
                Rectangle lodRect=new Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
                lodRect.Intersect (new Rectangle (m_cube.Dimen));
                int xend = lodRect.X + lodRect.Width + 15 & ~15;
                int yend = lodRect.Y + lodRect.Height + 15 & ~15;
                lodRect.X &= ~15;
                lodRect.Y &= ~15;
                lodRect.Width = xend - lodRect.X;
                lodRect.Height = yend - lodRect.Y;

                
                m_interestedRegion = new FaceRegion (m_faces [faceIndex], lodRect);
                m_interestedFace = m_faces [faceIndex];
                m_lod4Downloader.SetInterested ();
                for (int i = 0; i < 6; ++i) {
                    if (i == faceIndex)
                        m_lod2Downloaders [i].SetInterested ();
                    else
                        m_lod2Downloaders [i].SetUninterested ();
                }

                int scanRes = Algorithms.Algorithms.Functions.ScanLOD0Area (lodRect.X, lodRect.Y, lodRect.Width, lodRect.Height,
                    m_cube.GetFace (faceIndex).Raw.Data.Ptr, m_cube.GetFace (faceIndex).Raw.Stride,
                    m_cube.GetFace (faceIndex).LOD2.Data, m_cube.GetFace (faceIndex).LOD2.Stride,
                    m_cube.GetFace (faceIndex).LOD4.Data, m_cube.GetFace (faceIndex).LOD4.Stride);
                if (scanRes == 0)
                {
                    m_lod0Downloader.SetInterestedArea (faceIndex, lodRect.X, lodRect.Y, lodRect.Width, lodRect.Height);
                }
                else
                {
                    m_lod0Downloader.SetUninterested();
                }
            }
        }

        void UpdateInterestedLODTextures ()
        {
            if (m_interestedFace != null) {
                m_interestedFace.UpdateLod2Texture ();
                return;
            }
            if (m_interestedRegion != null) {
                return;
            }
            for (int i = 0; i < 6; ++i)
                m_faces [i].UpdateLod4Texture ();
        }

        bool CanWeMoveToThisDimension (int downloadedLayer)
        {
            // same layers
            if (downloadedLayer == m_currentMetaData.Dimen)
                return true;

            // dropthrough to lower cubeDimen
            if (downloadedLayer < m_currentMetaData.Dimen)
                return true;

            //special case for wraparound?!
            if (downloadedLayer - 100 > m_currentMetaData.Dimen)
                return true;

            return false;
        }

        bool m_TexturedTop = true;

        public string WallText {
            get {
                if (GameOver && !String.IsNullOrEmpty(m_currentMetaData.PersonalisedText))
                    return m_currentMetaData.PersonalisedText;

                return m_currentMetaData.WallText;
            }
        }

        void ProcessNewMetadata (CubeLayerMetaData metaData, bool bInitialisationRun)
        {
            metaData.CheckForOutofBoundsParameters ();
            m_firstMetaDataProcessed = true;

            if (!metaData.CubeText.Equals (m_currentMetaData.CubeText)) {
                m_currentMetaData.CubeText = metaData.CubeText;
                if (onTextChangedDelegate != null)
                    onTextChangedDelegate (m_currentMetaData.CubeText);
            }

            if (metaData.NetShards != m_currentMetaData.NetShards) {
                m_currentMetaData.NetShards = metaData.NetShards;
            }

            if (metaData.LastLayerInt != m_currentMetaData.LastLayerInt) {
                m_currentMetaData.LastLayerInt = metaData.LastLayerInt;
            }

            if (metaData.RegisteredDeviceEarntShards != m_currentMetaData.RegisteredDeviceEarntShards) {
                m_currentMetaData.RegisteredDeviceEarntShards = metaData.RegisteredDeviceEarntShards;
            }

            if (metaData.ShopId != m_currentMetaData.ShopId) {
                m_currentMetaData.ShopId = metaData.ShopId;
            }

            if (metaData.ShopSpecAssetId != m_currentMetaData.ShopSpecAssetId) {
                m_currentMetaData.ShopSpecAssetId = metaData.ShopSpecAssetId;

                if (m_pendingShopSpecAssetId > 0)
                {
                    // release the reference to the one we just used
                    m_assetManager.ReleaseAssetInMemory(m_pendingShopSpecAssetId);
                    m_pendingShopSpecAssetId = -1;
                }

                m_assetManager.RequestAssetInMemory(m_currentMetaData.ShopSpecAssetId);
                m_pendingShopSpecAssetId = m_currentMetaData.ShopSpecAssetId;
            }

            if (CanWeMoveToThisDimension (metaData.Dimen)) {
                if (!metaData.EncodedBottomColour.Equals (m_currentMetaData.EncodedBottomColour)) {
                    m_currentMetaData.EncodedBottomColour = metaData.EncodedBottomColour;
                    if (onBottomColorChangedDelegate != null)
                        onBottomColorChangedDelegate (m_currentMetaData.BottomColour);
                }
                
                if (!metaData.EncodedTopColour.Equals (m_currentMetaData.EncodedTopColour)) {
                    m_currentMetaData.EncodedTopColour = metaData.EncodedTopColour;
                    if (onTopColorChangedDelegate != null)
                        onTopColorChangedDelegate (m_currentMetaData.TopColour);
                }

                bool bNewIsTop = metaData.TopHasTextures;

                bool bNewTexturesOnBoth = metaData.BottomHasTextures;
                if (bNewIsTop && bNewTexturesOnBoth) {
                    //New texture date Top and Bottom, broadcast only top...
                    metaData.ResetBottomTextures ();
                    bNewTexturesOnBoth = false;
                }

                for (int i = 0; i < 6; i++) {
                    //Wasn't this or the inverse from above, go and get textures...
                    bool bReload = bNewIsTop != m_TexturedTop ||
                        !m_currentMetaData.GetTextures (m_TexturedTop)[i].Equals (metaData.GetTextures (m_TexturedTop)[i]);

                    if (bReload) {
                        //Mark as not complete...
                        m_faceSet [i] = !bReload;
                    }
                    
                    m_currentMetaData.TopTextures [i] = metaData.TopTextures [i];
                    m_currentMetaData.BottomTextures [i] = metaData.BottomTextures [i];

                    if (bReload) {
                        int oldix = m_faceAsset [i];

                        m_faceAsset [i] = metaData.GetTextures (bNewIsTop)[i];

                        if (m_faceAsset [i] != -1) {
                            m_assetManager.RequestAssetInMemory (m_faceAsset [i]);
                        }
                        if (oldix != -1) {
                            m_assetManager.ReleaseAssetInMemory (oldix);
                        }
                    }

                    if (m_currentMetaData.BelowBottomTextures [i] != -1) {
                        m_assetManager.CheckAssetOnDisk (m_currentMetaData.BelowBottomTextures [i]);
                    }
                }

                m_TexturedTop = bNewIsTop;

                if (metaData.Dimen != m_currentMetaData.Dimen) {
                    if (!bInitialisationRun) {
                        m_forceClearLayer = true; //For the incoming new cube...
                    }

                    if (metaData.Dimen == m_currentMetaData.Dimen - 2) {
                        if (DateTime.Now.Subtract (m_lastMetaReceived).TotalSeconds < CubeMetaDownloader.PollPeriod * 20) {
                            int bonus = m_currentMetaData.WitnessLayerChangeBonusValue;
                            this.TapPacketiser.GiveLayerChangeBonus(m_currentMetaData.Dimen, bonus); // we pass in the old layer dimen so it can clear out any layer completion bonuses (on the server!)
                            if (onWitnessedLayerChangeBonusDelegate != null)
                                onWitnessedLayerChangeBonusDelegate (bonus);
                        }
                    }

                    //Check for assets of higher LOD that are no longer in use...
                    CheckAndRemoveOutdatedAssets ();

                    ResizeTheCube (metaData.Dimen);

                    if (!bInitialisationRun)
                        m_clearAutoChiselTotalWhenReady = true;
                }

                if (m_forceClearLayer) {
                    m_cube.Reset (true);
                    m_forceClearLayer = false;
                }
            }

            //Mark a time for calibration...
            if (!m_firstUpdate && !bInitialisationRun)
                m_lastMetaReceived = DateTime.Now;

            if (bInitialisationRun) {
                CheckAndRemoveOutdatedAssets ();
            }

            metaData.ShallowCopyTo (m_currentMetaData);
            m_currentMetaData.SaveToPlayerPrefs ();
            MetaChanged (m_currentMetaData);

        }

        void CheckAndRemoveOutdatedAssets ()
        {
            //List of all items we still want to keep...
            List<int> keepAssets = new List<int> ();

            for (int i = 0; i < 6; i++) {
                if (m_faceAsset [i] != -1)
                    keepAssets.Add (m_faceAsset [i]);
                if (m_currentMetaData.BelowBottomTextures [i] != -1)
                    keepAssets.Add (m_currentMetaData.BelowBottomTextures [i]);
            }

            keepAssets.Add (m_currentMetaData.ShopId);
            keepAssets.Add (m_currentMetaData.ShopSpecAssetId);

            if (PlayerPrefsObf.HasKey(PLAYER_PREFS_CONFIRMED_SHOP_SPEC))
            {
                int confirmedSpecId = PlayerPrefsObf.GetInt(PLAYER_PREFS_CONFIRMED_SHOP_SPEC, -1);
                if ( confirmedSpecId > 0 )
                    keepAssets.Add(confirmedSpecId);
            }
               

            //Get all the assets on disk already..
            string[] assets = System.IO.Directory.GetFiles (m_assetManager.AssetPath + "/");
            foreach (string asset in assets) {
                int assetid;
                if (int.TryParse (Path.GetFileName (asset), out assetid)) {
                    if (keepAssets.IndexOf (assetid) == -1) {
                        File.Delete (asset);
                    }
                }
            }
        }
        
        int m_pendingShopSpecAssetId = -1;
        int m_confirmedShopSpecAssetId = -1;
        bool m_confirmedShopSpecAssetLoaded = false;

        bool m_clearAutoChiselTotalWhenReady;

        void ProcessAnyTextureUpdatesFromAssetManager ()
        {
            for (int i = 0; i < 6; i++) {
                if (!m_faceSet [i]) {
                    int assetIndex = m_faceAsset [i];

                    if (assetIndex == -1 ||
                        m_assetManager.GetAssetStatus (assetIndex) == AssetManager.AssetStatus.Available ||
                        m_assetManager.GetAssetStatus (assetIndex) == AssetManager.AssetStatus.Error) {
                        GameFace face = m_faces [i];


                        //load the texture, either in an async way, or buffer it here until loaded...
                        //pass asset index onto face, also whether on top.
                        if (assetIndex == -1 || m_assetManager.GetAssetStatus (assetIndex) == AssetManager.AssetStatus.Error) {
                            face.OnAsset (assetIndex, null, m_TexturedTop);
                        }
                        else {
                            face.OnAsset (assetIndex, m_assetManager.GetAsset (assetIndex), m_TexturedTop);
                        }

                        m_faceSet [i] = true;
                    }
                }                
            }

            // check on the new shop spec asset status...
            if ( m_pendingShopSpecAssetId > 0 )
            {
                if (AssetManager.GetAssetStatus (m_pendingShopSpecAssetId) == AssetManager.AssetStatus.Error) {
                    //Error state, try to get it again...
                    AssetManager.ReleaseAssetInMemory(m_pendingShopSpecAssetId);
                    AssetManager.RequestAssetInMemory(m_pendingShopSpecAssetId);
                }
                else if (AssetManager.GetAssetStatus (m_pendingShopSpecAssetId) == AssetManager.AssetStatus.Available) {

                    if ( m_confirmedShopSpecAssetId > 0 )
                    {
                        m_assetManager.ReleaseAssetInMemory(m_confirmedShopSpecAssetId);
                        m_confirmedShopSpecAssetId = -1;
                    }

                    m_confirmedShopSpecAssetId = m_pendingShopSpecAssetId;
                    m_pendingShopSpecAssetId = -1;
                    m_confirmedShopSpecAssetLoaded = false;
                    PlayerPrefsObf.SetInt(PLAYER_PREFS_CONFIRMED_SHOP_SPEC, m_confirmedShopSpecAssetId);
                }
            }

            // wait for the asset to be done before we load it
            if (m_confirmedShopSpecAssetId > 0 && !m_confirmedShopSpecAssetLoaded)
            {
                if (AssetManager.GetAssetStatus (m_confirmedShopSpecAssetId) == AssetManager.AssetStatus.Error) {
                    //Error state, try to get it again...
                    AssetManager.ReleaseAssetInMemory(m_confirmedShopSpecAssetId);
                    AssetManager.RequestAssetInMemory(m_confirmedShopSpecAssetId);
                }
                else if (AssetManager.GetAssetStatus (m_confirmedShopSpecAssetId) == AssetManager.AssetStatus.Available) {

                    byte [] shopSpec = AssetManager.GetAsset(m_confirmedShopSpecAssetId);
                    AssetManager.ReleaseAssetInMemory(m_confirmedShopSpecAssetId);
                    m_confirmedShopSpecAssetId = -1;
                    
                    m_PlayerData.ProcessShopSpec(shopSpec);
                    m_confirmedShopSpecAssetLoaded = true;
                }
            }

        }

        internal bool RegisteredAndActive {
            get { return Facebook.Registered () && CubeMetaDownloader.Active; }
        }

        internal void TempAddToNetShards (int cost)
        {
            lock (this) {
                m_currentMetaData.NetShards += cost;
                m_tempMetaData.NetShards += cost;
            }
        }

        public long NetShards {
            get {
                lock (this) {
                    long netShards= m_currentMetaData.NetShards - m_currentMetaData.RegisteredDeviceEarntShards + TapPacketiser.LocalShardsEarnt;
                    return netShards;
                }
            }
        }

        public void SyncFlushTapPacketsToDisk()
        {
            TapPacketiser.SyncFlushToDisk();
        }

        public int PlayerCount {
            get {
                return m_playerCountDownloader.PlayerCount;
            }
        }

        public void Update()
        {
		    m_FaceBookRegistration.Update();
		    m_PlayerData.Update();

            lock (this)
            {
                if (m_firstUpdate)
                {
                    m_currentMetaData.ShallowCopyTo(m_tempMetaData);
                    m_currentMetaData.Reset();
                    m_currentMetaData.Dimen = m_tempMetaData.Dimen;
                    ProcessNewMetadata(m_tempMetaData, false);

                    if (GameOver)
                    {
                        if (onGameOverDelegate != null)
                            onGameOverDelegate();
                    }

                    m_firstUpdate = false;
                }

                m_tapPacketiser.Update();
                m_playerCountDownloader.Update();

                UpdateInterestedLODTextures();
                m_uploader.Update();
                m_updateCache.Update();
                m_remoteNotificationTokenUploader.Update();

                m_cubeMetaDataDownloader.Update();
                m_deviceMetaDataDownloader.Update();

                m_lod4Downloader.Update();

                for (int i = 0; i < 6; ++i)
                    m_lod2Downloaders[i].Update();

                m_lod0Downloader.Update();

                m_assetDownloader.Update();

                bool bDrainedMetaDataDownload = m_cubeMetaDataDownloader.CheckForNewMetaData(ref m_tempMetaData);
                bool bDrainedDeviceMetaDataDownload = m_deviceMetaDataDownloader.CheckForNewMetaData(ref m_tempMetaData);

                if (bDrainedMetaDataDownload || bDrainedDeviceMetaDataDownload)
                {
                    ProcessNewMetadata(m_tempMetaData, false);

                    if (bDrainedMetaDataDownload && InitialisationState == GameInitialisationState.WaitingForInitialMetaData)
                        InitialisationState = GameInitialisationState.WaitingForTextureLoad;
                }

                m_assetManager.CheckAssetOnDisk(m_currentMetaData.ShopId, true);

                ProcessAnyTextureUpdatesFromAssetManager();

                if (InitialisationState == GameInitialisationState.WaitingForTextureLoad &&
                    AllFaceAssetsProcessed)
                    InitialisationState = GameInitialisationState.Ready;

                if (m_oneTimeTextureUpdate && m_persister.IsLoaded)
                {
                    m_oneTimeTextureUpdate = false;
                    for (int i = 0; i < 6; ++i)
                    {
                        m_faces[i].UpdateLod4Texture();
                        m_faces[i].UpdateLod2Texture();
                    }
                }

                m_pet.Update();

                if (GameOver)
                {
		            m_twitter.Update ();
                }
            }
		
        }

        bool AllFaceAssetsProcessed {
            get {
                for (int i = 0; i < 6; i++) {
                    if (!m_faceSet [i]) {
                        return false;
                    }
                }
                return true;
            }
        }

        bool AllCachedFaceAssetsProcessed {
            get {
                for (int i = 0; i < 6; i++) {
                    if (!m_faceSet [i] &&
                        m_assetManager.GetAssetStatus (m_faceAsset [i]) != AssetManager.AssetStatus.Downloading) { //We still want to render if one of hte meta data assets is being asked for...
                        return false;
                    }
                }
                return true;
            }
        }

        internal void ResizeTheCube (int newDimen)
        {
            newDimen = Math.Min (newDimen, Cube.MAX_CUBE_DIMEN);
            newDimen &= ~1;
            newDimen = Math.Max (newDimen, Cube.MIN_CUBE_DIMEN);

            m_cube.Resize (newDimen);

            m_cube.Reset (false);
            
            m_currentMetaData.Dimen = newDimen;

            // Remove unnecessary update rettransmissions (not completely, but preventing at least
            // some number of them), which in turn prevents corrupting of cube data that might
            // happen.
            for (int i = 0; i < 6; ++i) {
                m_lod2Downloaders [i].ResetRev ();
            }
            m_lod4Downloader.ResetRev ();
            // ... and remove pending LOD0 updates as well
            m_lod0Downloader.ClearDelayedDiffs ();
            CubeResizedEvent();
        }
        
        void CubeResizedEvent ()
        {
            if (onDimensionChangedDelegate != null)
                onDimensionChangedDelegate (this, Dimen);
        }

        public static String DeviceLocale ()
        {
            return (Application.systemLanguage).ToString ();
        }
        


        /// <summary>Tells how many coordinates might be popped with <c>PopRandomDelayedDiff</c> method before it will return an error</summary>
        public int GetNumLod0DelayedDiffsToMerge ()
        {
            return Lod0DelayedDiffs.Instance.Size ();
        }
        

        /// <summary>Remove random XY key from set and return x and y as out parameters</summary>
        public void PopRandomDelayedDiff (out int x, out int y)
        {
            Lod0DelayedDiffs.Instance.PopRandomXY (out x, out y);
        }
        
        internal struct FaceRegion
        {
            public GameFace Face;
            public Rectangle Rect;

            public FaceRegion (GameFace face, Rectangle rect)
            {
                this.Face = face;
                this.Rect = rect;
            }
        }

        private System.Random rnd= new System.Random();

        public List<KeyValuePair<int,int>> GetRandomLod4Sparkles (int faceIndex, int targetNum)
        {
            int locIndex;
            byte data;
            int x,y;
            int maxTimes= 100;

            List<KeyValuePair<int,int>> locationList= new List<KeyValuePair<int,int>>(targetNum);
            IntegratedFace face= this.Cube.GetFace(faceIndex);

            for (int i=0; i<maxTimes; i++)
            {
                if (locationList.Count == targetNum)
                    break;

                face.GetRandomLocationAndData(out locIndex, out data, out x, out y, rnd);

                if (data==255 || data==0)
                    continue;

                locationList.Add(new KeyValuePair<int, int>(x,y));
            }

            return locationList;
        }
        
    }
}
