/*
 * ProcessResponse keeps each reply's parameters and acts on some of them at once: the server
 * instance check, a new message, a changed end time and the tap time period. The layer fields wait
 * until the game calls CheckForNewMetaData, which copies them into its CubeLayerMetaData.
 * m_newData hands each reply over at most once, and that handover is what sets Active. The server
 * instance identifier persists in PlayerPrefs across runs.
 */
using System;
using UnityEngine;

namespace CubeData
{
    /// <summary>
    /// Polls the layer's meta data (get_cube_meta). The first reply taken into the meta data
    /// makes the client Active, which the other registered requests wait for.
    /// </summary>
    public class CubeMetaDataDownloader : ParameterDownloaderBase
    {
        private const string SERVER_INSTANCE_PLAYER_PREFS_KEY = "CUBE_DATA_SERVER_INSTANCE_IDENTIFIER";
        private static readonly DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private bool m_active;
        /// <summary>
        /// Set by each reply and cleared by the next CheckForNewMetaData, so a reply is copied once
        /// however often the game asks.
        /// </summary>
        private bool m_newData;
        private string m_lastMessage = string.Empty;
        /// <summary>
        /// The last message and end time seen, so repeats in later polls are not passed on again;
        /// -1 lets the first end_time through, including 0.
        /// </summary>
        private long m_lastEndTime = -1;

        public CubeMetaDataDownloader(CubeManager cubeManager)
            : base(cubeManager, "CUBE_META_DOWNLOADER", NetworkAccess.Api.CubeMetaGet, "get_cube_meta")
        {
        }

        public bool Active
        {
            get { return m_active; }
        }

        /// <summary>
        /// Active stays false until a further reply is taken in by CheckForNewMetaData; a reply
        /// that was already consumed does not count.
        /// </summary>
        public void ResetActiveFlag()
        {
            m_active = false;
        }

        /// <summary>
        /// A server instance other than the one stored means the server was reset: the cache is
        /// wiped on the next start.
        /// </summary>
        public void ProcessServerInstanceIdentifier(string serverInstanceIdentifier)
        {
            string stored = PlayerPrefs.GetString(SERVER_INSTANCE_PLAYER_PREFS_KEY, string.Empty);
            // The first identifier ever seen is only stored, because stored is still empty then.
            // The new identifier is stored before the cache is invalidated, so later replies
            // carrying it return here.
            if (stored == serverInstanceIdentifier)
            {
                return;
            }
            PlayerPrefs.SetString(SERVER_INSTANCE_PLAYER_PREFS_KEY, serverInstanceIdentifier);
            if (stored != string.Empty)
            {
                Manager.InvalidateCacheOnInit("Server instance changed");
            }
        }

        protected override bool BuildRequest(WWWForm form)
        {
            return Manager.RegisteredPlayer();
        }

        protected override void ProcessResponse(NetworkAccess.ServerResponse response)
        {
            m_responseParameters = response.Parameters;
            m_newData = true;

            string text = string.Empty;
            if (ExtractStringParameter("si", ref text))
            {
                ProcessServerInstanceIdentifier(text);
            }
            if (ExtractStringParameter("message", ref text))
            {
                text = DecodeHtmlChars(text);
                // An empty message or a repeat of the last one is not sent, but m_lastMessage
                // still takes it, so the sequence "A", "", "A" sends A twice.
                if (text.Length > 0 && text != m_lastMessage)
                {
                    Manager.SendMessageFromServer(text);
                }
                m_lastMessage = text;
            }
            long endTime = 0;
            // Applied only when end_time differs from the last one applied. A value of 0 becomes
            // DateTime.MinValue; any other value counts seconds after the Unix epoch in UTC.
            if (ExtractInt64Parameter("end_time", ref endTime) && endTime != m_lastEndTime)
            {
                int adjust = 0;
                ExtractInt32Parameter("end_time_adjust", ref adjust);
                // A negative or missing adjust becomes 0 before the cast to uint, so it cannot
                // wrap to a huge value.
                Manager.ProjectedEndTime.UpdateEndTimeFromServer(endTime == 0 ? DateTime.MinValue : UNIX_EPOCH.AddSeconds(endTime), (uint)Math.Max(adjust, 0));
                m_lastEndTime = endTime;
            }
            double period = 0;
            if (ExtractDoubleParameter("tp_time_period", ref period))
            {
                Manager.TapPacketiser.SetTimePeriod(period);
            }
        }

        /// <summary>
        /// Copies the last reply into metaData once; keys the reply lacks leave their fields, but
        /// a missing texture key means no texture.
        /// </summary>
        public bool CheckForNewMetaData(ref CubeLayerMetaData metaData)
        {
            if (!m_newData)
            {
                return false;
            }
            m_newData = false;
            // Active is set here, on handover, not when the reply arrives.
            m_active = true;

            int lastLayer = 0;
            string text = string.Empty;
            ExtractInt32Parameter("dimen", ref metaData.Dimen);
            if (ExtractInt32Parameter("last_layer", ref lastLayer))
            {
                // last_layer arrives as a number, and any positive value counts as true.
                metaData.LastLayer = lastLayer > 0;
            }
            ExtractInt32Parameter("last_layer_int", ref metaData.LastLayerInt);
            for (int i = 0; i < 6; i++)
            {
                metaData.SetTopTexture(i, GetLayerState("top_texture_" + i));
                metaData.SetBottomTexture(i, GetLayerState("bottom_texture_" + i));
                metaData.SetBelowBottomTexture(i, GetLayerState("below_bottom_texture_" + i));
            }
            if (ExtractStringParameter("encoded_top_colour", ref text))
            {
                metaData.EncodedTopColour = text;
            }
            if (ExtractStringParameter("encoded_bottom_colour", ref text))
            {
                metaData.EncodedBottomColour = text;
            }
            if (ExtractStringParameter("encoded_below_bottom_colour", ref text))
            {
                metaData.EncodedBelowBottomColour = text;
            }
            if (ExtractStringParameter("text", ref text))
            {
                // Display text is HTML-decoded like the server message, while the encoded colours
                // are stored as they arrive.
                metaData.CubeText = DecodeHtmlChars(text);
            }
            if (ExtractStringParameter("wall_text", ref text))
            {
                metaData.WallText = DecodeHtmlChars(text);
            }
            ExtractInt32Parameter("shop_id", ref metaData.ShopId);
            ExtractInt32Parameter("shop_spec_asset_id", ref metaData.ShopSpecAssetId);
            ExtractInt32Parameter("initial_taps_per_chain", ref metaData.initialTapsPerChain);
            ExtractFloatParameter("max_tap_interval", ref metaData.maxTapInterval);
            ExtractFloatParameter("max_tap_interval_camera_adjust", ref metaData.maxTapIntervalCameraAdjust);
            ExtractFloatParameter("initial_tap_multiplier", ref metaData.initialTapMultiplier);
            ExtractFloatParameter("initial_v_multiplier", ref metaData.initialVMultiplier);
            ExtractFloatParameter("clear_screen_bonus", ref metaData.clearScreenBonus);
            ExtractInt32Parameter("witness_layer_change_bonus_value", ref metaData.WitnessLayerChangeBonusValue);
            ExtractInt32Parameter("placeable_tool_bonus", ref metaData.PlaceableToolBonus);
            ExtractInt32Parameter("paint_tool_bonus", ref metaData.PaintBonus);
            return true;
        }
    }
}
