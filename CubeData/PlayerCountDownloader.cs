/*
 * Fetches the player count through the fixed FacebookRegistration entry, which needs no manifest,
 * and asks only while Manager.RegisteredPlayer() is false.
 */
using UnityEngine;

namespace CubeData 
{
    public class PlayerCountDownloader : AsyncDownloaderBase
{
    /// <summary>
    /// Stays -1 until a reply is processed; afterwards it holds user_count, or 0 when that is
    /// missing or unparsable. BuildRequest asks again only while it is negative.
    /// </summary>
    private int m_count = -1;

    public PlayerCountDownloader(CubeManager cubeManager)
        : base(cubeManager, "PLAYERCOUNTDOWNLOADER", NetworkAccess.Api.FacebookRegistration, "get_player_count") // any always available API
    {
        PollPeriod = 60000;
    }

    public int PlayerCount 
    {
        get
        {
            return m_count;
        }
    }

    protected override void ProcessResponse(NetworkAccess.ServerResponse response)
    {
        if (!response.TryGetInt32("user_count", out m_count))
        {
            m_count = 0;
        }

    }

    protected override bool BuildRequest(WWWForm form)
    {
        if (m_count >= 0)
        {
            return false;
        }

        if (Manager.RegisteredPlayer())
        {
            return false;
        }

        return true;
        
    }
}
}
