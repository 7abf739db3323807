/*
 * Holds the state of the cube's current layer and the two layers beneath it: its size, six
 * per-face texture ids for each of the top, bottom and below-bottom layers, hex-encoded colours,
 * several texts, shard counts and tap-tuning values. LoadFromPlayerPrefs calls Reset first, reads
 * back only the keys that exist, then raises out-of-range values to their minimums;
 * SaveToPlayerPrefs writes the fields back under the same "CURRENT_LAYER_" keys. ShiftToLowerLayer
 * moves each layer's data up one slot and shrinks the size by two. Colour setters keep each
 * encoded string and its parsed Color in step.
 */
using System;
using UnityEngine;
using System.Text;

namespace CubeData
{
	public class CubeLayerMetaData
	{
        //================================================================
        #region Member Data

        public int Dimen;			
		public bool LastLayer;
		public int LastLayerInt;
		
		/// <summary>
		/// Six entries per layer, one per face, walked with indices 0 to 5; -1 marks a face with no
		/// texture, which is what Reset and the HasTextures checks rely on.
		/// </summary>
		public int[] TopTextures = new int[6];			
		public int[] BottomTextures = new int[6];
		public int[] BelowBottomTextures = new int[6];

		public int ShopId;
		public int ShopSpecAssetId;

		public string CubeText = string.Empty;
		public string PersonalisedText = string.Empty;
		public string WallText = string.Empty;

		public long NetShards;
		public long RegisteredDeviceEarntShards;
			
		public int initialTapsPerChain;
		public float maxTapInterval;
		public float maxTapIntervalCameraAdjust;
		public float initialTapMultiplier;
		public float initialVMultiplier;
		public float clearScreenBonus;
		public int WitnessLayerChangeBonusValue;
        public int PlaceableToolBonus;
        public int PaintBonus;

        /// <summary>
        /// Each encoded string is paired with the Color below it; both are written together by
        /// SetEncodedColour, so the string always matches the colour it parsed to or the default.
        /// </summary>
        private string m_encodedTopColour;
		private string m_encodedBottomColour;
		private string m_encodedBelowBottomColour;
		private Color m_topColour;
		private Color m_bottomColour;
		private Color m_belowBottomColour;

        /// <summary>
        /// Put in front of every storage key; texture keys also get the face index appended, so
        /// face 3 of the top layer is stored as "CURRENT_LAYER_TOP_TEXTURE_3".
        /// </summary>
        private static readonly string PREFIX = "CURRENT_LAYER_";
		
		private static readonly string DIMEN = "DIMEN";
		private static readonly string TEXT = "TEXT";
		private static readonly string WALL_TEXT = "WALL_TEXT";
		private static readonly string PERSONALISED_TEXT = "PERSONALISED_TEXT";

		private static readonly string TOP_TEXTURE = "TOP_TEXTURE_";
		private static readonly string BOTTOM_TEXTURE = "BOTTOM_TEXTURE_";
		private static readonly string BELOW_BOTTOM_TEXTURE = "BELOW_BOTTOM_TEXTURE_";
		private static readonly string LAST_LAYER = "LAST_LAYER";
		private static readonly string SHOP_ID = "SHOP_ID";
		private static readonly string SHOP_SPEC_ASSET_ID = "SHOP_SPEC_ASSET_ID";
		
		private static readonly string ENCODED_TOP_COLOUR = "ENCODED_TOP_COLOUR";
		private static readonly string ENCODED_BOTTOM_COLOUR = "ENCODED_BOTTOM_COLOUR";
		private static readonly string ENCODED_BELOW_BOTTOM_COLOUR = "ENCODED_BELOW_BOTTOM_COLOUR";

		private static readonly string NET_SHARDS = "NET_SHARDS";
		private static readonly string REGISTERED_DEVICE_EARNT_SHARDS = "RD_EARNT_SHARDS";

		private static readonly string MAX_TAP_INTERVAL = "MAX_TAP_INTERVAL";
		private static readonly string INITIAL_TAPS_PER_CHAIN = "INITIAL_TAPS_PER_CHAIN";
		private static readonly string MAX_TAP_INTERVAL_CAMERA_ADJUST = "MAX_TAP_INTERVAL_CAMERA_ADJUST";
		private static readonly string INITIAL_TAP_MULTIPLIER = "INITIAL_TAP_MULTIPLIER";
		private static readonly string INITIAL_V_MULTIPLIER = "INITIAL_V_MULTIPLIER";
		private static readonly string CLEAR_SCREEN_BONUS = "CLEAR_SCREEN_BONUS";
		private static readonly string WITNESS_LAYER_CHANGE_BONUS_VALUE = "WITNESS_LAYER_CHANGE_BONUS_VALUE";
        private static readonly string PLACEABLE_TOOL_BONUS = "PLACEABLE_TOOL_BONUS";
        private static readonly string PAINT_TOOL_BONUS = "PAINT_TOOL_BONUS";

        #endregion // Member Data

        /// <summary>
        /// Reset runs here so a new instance starts with all textures at -1 and black top, white
        /// lower colours, rather than zeroed arrays and empty colour strings.
        /// </summary>
        public CubeLayerMetaData()
        {
            Reset();
        }
		
		/// <summary>
		/// Only the top or bottom array can be returned; the below-bottom array is reached through
		/// its public field.
		/// </summary>
		public int[] GetTextures(bool top)
		{
			return top?TopTextures:BottomTextures;
		}
		
		//================================================================
		#region Interface
		
		public void ShallowCopyTo(CubeLayerMetaData rhs)
		{
            // Copies values into rhs's own arrays element by element rather than sharing them, so
            // rhs must already hold arrays of at least six entries, which its constructor gives
            // it. The encoded and parsed colours are copied as they are, skipping the setters and
            // any re-parse.
            rhs.Dimen = Dimen;
            rhs.LastLayer = LastLayer;
            rhs.LastLayerInt = LastLayerInt;
            rhs.ShopId = ShopId;
            rhs.ShopSpecAssetId = ShopSpecAssetId;
            rhs.NetShards = NetShards;
            rhs.RegisteredDeviceEarntShards = RegisteredDeviceEarntShards;
            rhs.initialTapsPerChain = initialTapsPerChain;
            rhs.maxTapInterval = maxTapInterval;
            rhs.maxTapIntervalCameraAdjust = maxTapIntervalCameraAdjust;
            rhs.initialTapMultiplier = initialTapMultiplier;
            rhs.initialVMultiplier = initialVMultiplier;
            rhs.clearScreenBonus = clearScreenBonus;
            rhs.PlaceableToolBonus = PlaceableToolBonus;
            rhs.PaintBonus = PaintBonus;
            rhs.m_encodedTopColour = m_encodedTopColour;
            rhs.m_encodedBottomColour = m_encodedBottomColour;
            rhs.m_encodedBelowBottomColour = m_encodedBelowBottomColour;
            rhs.m_topColour = m_topColour;
            rhs.m_bottomColour = m_bottomColour;
            rhs.m_belowBottomColour = m_belowBottomColour;

            for (int i = 0; i < 6; ++i)
            {
                rhs.TopTextures[i] = TopTextures[i];
                rhs.BottomTextures[i] = BottomTextures[i];
                rhs.BelowBottomTextures[i] = BelowBottomTextures[i];
            }

            rhs.CubeText = CubeText;
            rhs.WallText = WallText;
            rhs.PersonalisedText = PersonalisedText;
            rhs.WitnessLayerChangeBonusValue = WitnessLayerChangeBonusValue;
        }
		
		/// <summary>
		/// Returns true only when the DIMEN key exists, which marks that a layer was saved. Because
		/// Reset runs first, any other key that is missing leaves that field at its reset value
		/// instead of whatever this instance held before.
		/// </summary>
		public bool LoadFromPlayerPrefs()
		{
			Reset();
			
			// If Current Level Layer data is in player prefs, load it
			if (PlayerPrefsObf.HasKey(PREFIX + DIMEN))
			{
				Dimen = PlayerPrefsObf.GetInt(PREFIX + DIMEN, 0);

				for (int i = 0; i < 6; ++i)
				{
					if (PlayerPrefsObf.HasKey(PREFIX + TOP_TEXTURE + i))
					{
						TopTextures[i] = PlayerPrefsObf.GetInt(PREFIX + TOP_TEXTURE + i, 0);
					}
					
					if (PlayerPrefsObf.HasKey(PREFIX + BOTTOM_TEXTURE + i))
					{
						BottomTextures[i] = PlayerPrefsObf.GetInt(PREFIX + BOTTOM_TEXTURE + i, 0);
					}
					
					if (PlayerPrefsObf.HasKey(PREFIX + BELOW_BOTTOM_TEXTURE + i))
					{
						BelowBottomTextures[i] = PlayerPrefsObf.GetInt(PREFIX + BELOW_BOTTOM_TEXTURE + i, 0);
					}
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + ENCODED_TOP_COLOUR))
				{
					// Assigned through the property so the parsed Color is updated too; an empty
					// or malformed saved string falls back to the default colour.
					EncodedTopColour = PlayerPrefsObf.GetString(PREFIX + ENCODED_TOP_COLOUR, string.Empty);
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + ENCODED_BOTTOM_COLOUR))
				{
					EncodedBottomColour = PlayerPrefsObf.GetString(PREFIX + ENCODED_BOTTOM_COLOUR, string.Empty);
				}

				if (PlayerPrefsObf.HasKey(PREFIX + ENCODED_BELOW_BOTTOM_COLOUR))
				{
					m_encodedBelowBottomColour = PlayerPrefsObf.GetString(PREFIX + ENCODED_BELOW_BOTTOM_COLOUR, string.Empty);
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + LAST_LAYER))
				{
					// Saved as 1 or 0, and any positive value counts as true.
					LastLayer = PlayerPrefsObf.GetInt(PREFIX + LAST_LAYER, 0) > 0;
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + SHOP_ID))
				{
					ShopId = PlayerPrefsObf.GetInt(PREFIX + SHOP_ID, 0);
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + SHOP_SPEC_ASSET_ID))
				{
					ShopSpecAssetId = PlayerPrefsObf.GetInt(PREFIX + SHOP_SPEC_ASSET_ID, 0);
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + TEXT))
				{
					CubeText = PlayerPrefsObf.GetString(PREFIX + TEXT, string.Empty);
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + WALL_TEXT))
				{
					WallText = PlayerPrefsObf.GetString(PREFIX + WALL_TEXT, string.Empty);
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + PERSONALISED_TEXT))
				{
					PersonalisedText = PlayerPrefsObf.GetString(PREFIX + PERSONALISED_TEXT, string.Empty);
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + NET_SHARDS))
				{
					NetShards = PlayerPrefsObf.GetLong(PREFIX + NET_SHARDS, 0);
				}

				if (PlayerPrefsObf.HasKey(PREFIX + REGISTERED_DEVICE_EARNT_SHARDS))
				{
					RegisteredDeviceEarntShards = PlayerPrefsObf.GetLong(PREFIX + REGISTERED_DEVICE_EARNT_SHARDS, 0);
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + INITIAL_TAPS_PER_CHAIN))
				{
					initialTapsPerChain = PlayerPrefsObf.GetInt(PREFIX + INITIAL_TAPS_PER_CHAIN, 0);
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + MAX_TAP_INTERVAL))
				{
					maxTapInterval = PlayerPrefsObf.GetFloat(PREFIX + MAX_TAP_INTERVAL, 0f);
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + MAX_TAP_INTERVAL_CAMERA_ADJUST))
				{
					maxTapIntervalCameraAdjust = PlayerPrefsObf.GetFloat(PREFIX + MAX_TAP_INTERVAL_CAMERA_ADJUST, 0f);
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + INITIAL_TAP_MULTIPLIER))
				{
					initialTapMultiplier = PlayerPrefsObf.GetFloat(PREFIX + INITIAL_TAP_MULTIPLIER, 0f);
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + INITIAL_V_MULTIPLIER))
				{
					initialVMultiplier = PlayerPrefsObf.GetFloat(PREFIX + INITIAL_V_MULTIPLIER, 0f);
				}
				
				if (PlayerPrefsObf.HasKey(PREFIX + CLEAR_SCREEN_BONUS))
				{
					clearScreenBonus = PlayerPrefsObf.GetFloat(PREFIX + CLEAR_SCREEN_BONUS, 0f);
				}

                if (PlayerPrefsObf.HasKey(PREFIX + PLACEABLE_TOOL_BONUS))
                {
                    PlaceableToolBonus = PlayerPrefsObf.GetInt(PREFIX + PLACEABLE_TOOL_BONUS, 0);
                }

                if (PlayerPrefsObf.HasKey(PREFIX + PAINT_TOOL_BONUS))
                {
                    PaintBonus = PlayerPrefsObf.GetInt(PREFIX + PAINT_TOOL_BONUS, 0);
                }

                if (PlayerPrefsObf.HasKey(PREFIX + WITNESS_LAYER_CHANGE_BONUS_VALUE))
                {
                    WitnessLayerChangeBonusValue = PlayerPrefsObf.GetInt(PREFIX + WITNESS_LAYER_CHANGE_BONUS_VALUE, 0);
                }

				// Raises low values to their minimums; the returned flag is not used here.
				CheckForOutofBoundsParameters();

				return true;
			}
			// Fill in some defaults
			else 
			{
				// With nothing saved, the size comes from Cube.MAX_CUBE_DIMEN and the return is
				// false; every other field keeps its Reset value and no clamping is done.
				Dimen = Cube.MAX_CUBE_DIMEN;
                return false;
			}		
		}
		
		/// <summary>
		/// Writes each field unconditionally under the same keys the loader reads, so a later load
		/// sees this exact state. Colours are saved in their stored encoded form, which is already
		/// the default if an invalid string was set.
		/// </summary>
		public void SaveToPlayerPrefs()
		{
			PlayerPrefsObf.SetInt(PREFIX + DIMEN, Dimen);
			
			for (int i = 0; i < 6; ++i)
			{
				PlayerPrefsObf.SetInt(PREFIX + TOP_TEXTURE + i, TopTextures[i]);
				PlayerPrefsObf.SetInt(PREFIX + BOTTOM_TEXTURE + i, BottomTextures[i]);
				PlayerPrefsObf.SetInt(PREFIX + BELOW_BOTTOM_TEXTURE + i, BelowBottomTextures[i]);
			}
			
			PlayerPrefsObf.SetString(PREFIX + ENCODED_TOP_COLOUR, EncodedTopColour);
			PlayerPrefsObf.SetString(PREFIX + ENCODED_BOTTOM_COLOUR, EncodedBottomColour);
			PlayerPrefsObf.SetString(PREFIX + ENCODED_BELOW_BOTTOM_COLOUR, EncodedBelowBottomColour);

			PlayerPrefsObf.SetInt(PREFIX + LAST_LAYER, LastLayer?1:0);
			PlayerPrefsObf.SetInt(PREFIX + SHOP_ID, ShopId);
			PlayerPrefsObf.SetInt(PREFIX + SHOP_SPEC_ASSET_ID, ShopSpecAssetId);

			PlayerPrefsObf.SetString(PREFIX + TEXT, CubeText);
			PlayerPrefsObf.SetString(PREFIX + WALL_TEXT, WallText);
			PlayerPrefsObf.SetString(PREFIX + PERSONALISED_TEXT, PersonalisedText);

			PlayerPrefsObf.SetLong(PREFIX + NET_SHARDS, NetShards);
			PlayerPrefsObf.SetLong(PREFIX + REGISTERED_DEVICE_EARNT_SHARDS, RegisteredDeviceEarntShards);
			
			PlayerPrefsObf.SetInt(PREFIX + INITIAL_TAPS_PER_CHAIN, initialTapsPerChain);
			PlayerPrefsObf.SetFloat(PREFIX + MAX_TAP_INTERVAL, maxTapInterval);
			PlayerPrefsObf.SetFloat(PREFIX + MAX_TAP_INTERVAL_CAMERA_ADJUST, maxTapIntervalCameraAdjust);
			PlayerPrefsObf.SetFloat(PREFIX + INITIAL_TAP_MULTIPLIER, initialTapMultiplier);
			PlayerPrefsObf.SetFloat(PREFIX + INITIAL_V_MULTIPLIER, initialVMultiplier);
			PlayerPrefsObf.SetFloat(PREFIX + CLEAR_SCREEN_BONUS, clearScreenBonus);
            PlayerPrefsObf.SetInt(PREFIX + WITNESS_LAYER_CHANGE_BONUS_VALUE, WitnessLayerChangeBonusValue);
            PlayerPrefsObf.SetInt(PREFIX + PLACEABLE_TOOL_BONUS, PlaceableToolBonus);
            PlayerPrefsObf.SetInt(PREFIX + PAINT_TOOL_BONUS, PaintBonus);
		}
		
		/// <summary>
		/// Static because it only removes stored keys and touches no instance. Once the DIMEN key
		/// is gone, LoadFromPlayerPrefs takes its no-data branch and returns false.
		/// </summary>
		public static void ClearCachedInformation()
		{
			PlayerPrefsObf.DeleteKey(PREFIX + DIMEN);
			for (int i = 0; i < 6; ++i)
			{
				PlayerPrefsObf.DeleteKey(PREFIX + TOP_TEXTURE + i);
				PlayerPrefsObf.DeleteKey(PREFIX + BOTTOM_TEXTURE + i);
				PlayerPrefsObf.DeleteKey(PREFIX + BELOW_BOTTOM_TEXTURE + i);
			}
			PlayerPrefsObf.DeleteKey(PREFIX + ENCODED_TOP_COLOUR);
			PlayerPrefsObf.DeleteKey(PREFIX + ENCODED_BOTTOM_COLOUR);
			PlayerPrefsObf.DeleteKey(PREFIX + ENCODED_BELOW_BOTTOM_COLOUR);
			PlayerPrefsObf.DeleteKey(PREFIX + LAST_LAYER);
			PlayerPrefsObf.DeleteKey(PREFIX + TEXT);
			PlayerPrefsObf.DeleteKey(PREFIX + WALL_TEXT);
			PlayerPrefsObf.DeleteKey(PREFIX + PERSONALISED_TEXT);
			PlayerPrefsObf.DeleteKey(PREFIX + SHOP_ID);
			PlayerPrefsObf.DeleteKey(PREFIX + SHOP_SPEC_ASSET_ID);

			PlayerPrefsObf.DeleteKey(PREFIX + NET_SHARDS);
			PlayerPrefsObf.DeleteKey(PREFIX + REGISTERED_DEVICE_EARNT_SHARDS);
			
			PlayerPrefsObf.DeleteKey(PREFIX + INITIAL_TAPS_PER_CHAIN);
			PlayerPrefsObf.DeleteKey(PREFIX + MAX_TAP_INTERVAL);
			PlayerPrefsObf.DeleteKey(PREFIX + MAX_TAP_INTERVAL_CAMERA_ADJUST);
			PlayerPrefsObf.DeleteKey(PREFIX + INITIAL_TAP_MULTIPLIER);
			PlayerPrefsObf.DeleteKey(PREFIX + INITIAL_V_MULTIPLIER);
			PlayerPrefsObf.DeleteKey(PREFIX + REGISTERED_DEVICE_EARNT_SHARDS);
            PlayerPrefsObf.DeleteKey(PREFIX + WITNESS_LAYER_CHANGE_BONUS_VALUE);
            PlayerPrefsObf.DeleteKey(PREFIX + PLACEABLE_TOOL_BONUS);
		}
		
		/// <summary>
		/// True as soon as any face holds something other than -1; after Reset or ResetAllTextures
		/// it is false.
		/// </summary>
		public bool TopHasTextures
		{
			get
			{
				for (int i = 0; i < TopTextures.Length; ++i)
				{
					if (TopTextures[i] != -1)
					{
						return true;
					}
				}
				return false;				
			}
		}
		
		public bool BottomHasTextures
		{
			get
			{
				for (int i = 0; i < BottomTextures.Length; ++i)
				{
					if (BottomTextures[i] != -1)
					{
						return true;
					}
				}
				return false;				
			}
		}
		
		/// <summary>
		/// The id arrives as text and is parsed by SetEncodedTextureId: "12" stores 12, while null,
		/// "" or "abc" store -1. faceIndex must be 0 to 5 or the array index throws.
		/// </summary>
		public void SetTopTexture(int faceIndex, string encodedTextureId)
		{
			SetEncodedTextureId(ref TopTextures, faceIndex, encodedTextureId);
		}
		
		public void SetBottomTexture(int faceIndex, string encodedTextureId)
		{
			SetEncodedTextureId(ref BottomTextures, faceIndex, encodedTextureId);
		}
		
		public void SetBelowBottomTexture(int faceIndex, string encodedTextureId)
		{
			SetEncodedTextureId(ref BelowBottomTextures, faceIndex, encodedTextureId);
		}
		
		/// <summary>
		/// The getter returns the stored string, which the setter has already validated; for
		/// example setting "#400000" keeps that string, and setting "red" stores "#000000" and
		/// black.
		/// </summary>
		public string EncodedTopColour
		{
			get
			{
				return m_encodedTopColour;
			}
			set
			{
				SetEncodedColour(ref m_encodedTopColour, ref m_topColour, "#000000", Color.black, value);
			}
		}
		
		public string EncodedBottomColour
		{
			get
			{
				return m_encodedBottomColour;
			}
			set
			{
				// Lower layers default to "#FFFFFF" and white, where the top defaults to "#000000"
				// and black.
				SetEncodedColour(ref m_encodedBottomColour, ref m_bottomColour, "#FFFFFF", Color.white, value);
			}
		}
		
		public string EncodedBelowBottomColour
		{
			get
			{
				return m_encodedBelowBottomColour;
			}
			set
			{
				SetEncodedColour(ref m_encodedBelowBottomColour, ref m_belowBottomColour, "#FFFFFF", Color.white, value);
			}
		}
		
		public Color TopColour
		{
			get
			{
				return m_topColour;
			}
		}
		
		public Color BottomColour
		{
			get
			{
				return m_bottomColour;
			}
		}
		
		#endregion // Interface
		
		//================================================================
		#region Cube conveniences
		
		public void ResetBottomTextures()
		{
			for (int i = 0; i < BottomTextures.Length; ++i)
			{
				BottomTextures[i] = -1;
			}
		}
		
		/// <summary>
		/// Sets every face of all three layers to -1, leaving colours, size and text alone.
		/// </summary>
		public void ResetAllTextures()
		{
			ResetBottomTextures();
			for (int i = 0; i < TopTextures.Length; ++i)
			{
				TopTextures[i] = -1;
			}
			for (int i = 0; i < BelowBottomTextures.Length; ++i)
			{
				BelowBottomTextures[i] = -1;
			}
		}
		
		/// <summary>
		/// Order matters: each slot copies from the one below before that one is overwritten, and
		/// the lowest slot is then cleared. Setting the below-bottom colour to null gives it the
		/// "#FFFFFF" white default. For example, a size of 100 becomes 98, and a bottom face id of
		/// 7 becomes the top face id.
		/// </summary>
		public void ShiftToLowerLayer()
		{
			EncodedTopColour = EncodedBottomColour;
			EncodedBottomColour = EncodedBelowBottomColour;
			EncodedBelowBottomColour = null;
			
			Dimen -= 2;
			
			for (int i = 0; i < 6; ++i)
			{
				TopTextures[i] = BottomTextures[i];
				BottomTextures[i] = BelowBottomTextures[i];	
				BelowBottomTextures[i] = -1;
			}
		}
		
		#endregion
		
		//================================================================
		#region Private
		
		public void Reset()
		{
			// Null goes through the setters, which store the defaults: black for the top, white
			// for the two lower layers.
			EncodedTopColour = null;
			EncodedBottomColour = null;
			EncodedBelowBottomColour = null;
			
			Dimen = 0;
			
			for (int i = 0; i < TopTextures.Length; ++i)
			{
				TopTextures[i] = -1;
			}
			for (int i = 0; i < BelowBottomTextures.Length; ++i)
			{
				BelowBottomTextures[i] = -1;
			}
			
			ResetBottomTextures();
			
			LastLayer = false;
			ShopId = 0;
			ShopSpecAssetId = 0;
			CubeText = string.Empty;
			WallText = string.Empty;
			PersonalisedText = string.Empty;
			
			NetShards = 0;
			RegisteredDeviceEarntShards = 0;
			
			initialTapsPerChain = 0;
			maxTapInterval = 0f;
			maxTapIntervalCameraAdjust = 0f;
			initialTapMultiplier = 0f;
			initialVMultiplier = 0f;
			clearScreenBonus = 0f;
			WitnessLayerChangeBonusValue = 0;
            PlaceableToolBonus = 0;
            PaintBonus = 0;

        }
		
		/// <summary>
		/// Raises any field below its minimum and returns true if at least one was changed. For
		/// example a loaded Dimen of 60 becomes 90 and the result is true; a Dimen of 120 with
		/// every other field in range leaves everything as it is and returns false.
		/// </summary>
		public bool CheckForOutofBoundsParameters()
		{
			bool warningFound = false;
			
			if (Dimen < 90)
			{
                Dimen = 90;
                warningFound = true;
			}
			
			if (NetShards < 0)
			{
				NetShards = 0;
				warningFound = true;
			}
			
			if (initialTapsPerChain < 1)
			{
				initialTapsPerChain = 1;
				warningFound = true;
			}
			
			if (maxTapInterval < 0.5f)
			{
				maxTapInterval = 0.5f;
				warningFound = true;
			}
			
			if (maxTapIntervalCameraAdjust < 0.5f)
			{
				maxTapIntervalCameraAdjust = 0.5f;
				warningFound = true;
			}
			
			if (initialTapMultiplier < 1.0f)
			{
				initialTapMultiplier = 1.0f;
				warningFound = true;
			}
			
			if (clearScreenBonus < 0.0f)
			{
				clearScreenBonus = 1.0f;
				warningFound = true;
			}
			
			if (initialVMultiplier < 1.0f)
			{
				initialVMultiplier = 1.0f;
				warningFound = true;
			}
			
			if (WitnessLayerChangeBonusValue < 0)
			{
				WitnessLayerChangeBonusValue = 0;
				warningFound = true;
			}
            if (PlaceableToolBonus < 0)
            {
                PlaceableToolBonus = 0;
                warningFound = true;
            }
            if (PaintBonus < 0)
            {
                PaintBonus = 0;
                warningFound = true;
            }
            return warningFound;
		}
		
		private static void SetEncodedTextureId(ref int[] faces, int faceIndex, string encodedTextureId)
		{
			int textureId;
			// Null or empty text means no texture, stored as -1.
			if (string.IsNullOrEmpty(encodedTextureId))
			{
				textureId = -1;
			}
			else if (!int.TryParse(encodedTextureId, out textureId))
			{
				// int.TryParse sets textureId to 0 when it fails, so -1 has to be written
				// explicitly to keep "no texture" apart from texture 0.
				textureId = -1;
			}
			
			faces[faceIndex] = textureId;
		}
		
		/// <summary>
		/// Every path writes both the string and the Color, so they never disagree: empty and
		/// unparsable input both give the passed defaults, and only valid "#RRGGBB" text is kept as
		/// it was given.
		/// </summary>
		private static void SetEncodedColour(ref string encoded, ref Color colour, string defaultEncoded, Color defaultColour, string value)
		{
			// Must be initialised because it is passed by ref to TryGetColor.
			Color c = default(Color);
			if (string.IsNullOrEmpty(value))
			{
				encoded = defaultEncoded;
				colour = defaultColour;
			}
			else if (TryGetColor(value, ref c))
			{
				encoded = value;
				colour = c;
			}
			else 
			{
				encoded = defaultEncoded;
				colour = defaultColour;
			}
		}
		
		/// <summary>
		/// Accepts only a '#' followed by exactly six characters; on failure the ref colour is left
		/// unchanged and false is returned.
		/// </summary>
		private static bool TryGetColor(string inputColorString, ref Color color)
		{
			if (inputColorString == null)
			{
				return false;
			}
			
			if (!inputColorString.StartsWith("#") || inputColorString.Length != 7)
			{
				return false;
			}
			
			try
			{
				const int index = 1;
				const int stride = 2;
				
				const float iMax = 256f;
				
				Color parsed = new Color();
				
				// Each two-digit hex pair is parsed and divided by 256; for "#804020" this gives r
				// = 128/256 = 0.5, g = 64/256 = 0.25 and b = 32/256 = 0.125, with alpha fixed at
				// 1.
				parsed.r = (float)Int32.Parse(inputColorString.Substring(index, stride), System.Globalization.NumberStyles.HexNumber) / iMax;
				parsed.g = (float)Int32.Parse(inputColorString.Substring(index + stride, stride), System.Globalization.NumberStyles.HexNumber) / iMax;
				parsed.b = (float)Int32.Parse(inputColorString.Substring(index + stride*2, stride), System.Globalization.NumberStyles.HexNumber) / iMax;
				parsed.a = 1f;
				
				color = parsed;
			}
			catch(Exception)
			{
				// Int32.Parse throws on non-hex characters, as in "#GG0000", and that is turned
				// into a false result here.
				return false;
			}
			 
			return true;
		}
        #endregion // Private
    }
}
