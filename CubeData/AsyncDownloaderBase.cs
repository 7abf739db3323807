using UnityEngine;
using System;

namespace CubeData
{
    /// <summary>
    /// Base class for periodic polling requests: at most one request is in flight, and each new
    /// request waits until PollPeriod seconds have passed since the last one was sent.
    /// </summary>
    public abstract class AsyncDownloaderBase : NetworkAccess
    {
        NetworkOperation m_www;
        NetworkAccess.Api m_api;
        string m_script;
        public float PollPeriod = 300; //in seconds (5 minutes)
        /// <summary>
        /// The large negative value makes the first Update poll at once; TriggerNow resets it the
        /// same way.
        /// </summary>
        float m_lastTime = -1000000;
        protected AsyncDownloaderBase(CubeManager cubeManager, string category, NetworkAccess.Api api, string script)
            : base(cubeManager, category) {
            m_api = api;
            m_script = script;
        }
        /// <summary>
        /// When your EXE launched
        /// </summary>
        public static DateTime TimeOrigin = DateTime.Now;
        public void TriggerNow() {
            m_lastTime = -1000000;
        }
        protected abstract void ProcessResponse(NetworkAccess.ServerResponse response);
        protected virtual void HandleServerErrorCode(int code) { }
        protected virtual void HandleBadServerResponse(NetworkAccess.BadServerResponseException ex) { }

        //Called each frame. If a request is done, we want to process it.
        void CarefulProcessResponse() {
            if (m_www == null || !m_www.IsDone)
                return;
            
            try {
                var response = SafeExtractResponse(m_www);
                ProcessResponse(response);
            }
            catch (ServerSpecifiedError ex) {
                HandleServerErrorCode(ex.ErrorCode);
            }
            catch (BadServerResponseException ex) {
                HandleBadServerResponse(ex);
            }
            finally {
                // Runs on every path, including any other exception from ProcessResponse.
                m_www.Dispose();
                m_www = null;
            }
        }
        /// <summary>
        /// Rounded; returns a whole number of seconds since the app started.
        /// </summary>
        /// <returns>Seconds since the start of the app</returns>
        public static float Time() {
            // The value is truncated, so PollPeriod has whole-second resolution.
            int _time = (int)DateTime.Now.Subtract(TimeOrigin).TotalSeconds;
            return _time;
        }
        //Called each frame. If we are idle and enough time has passed, we should plan our next request!
        public void Update() {
            CarefulProcessResponse();

            if (m_www == null && NetworkEnabled && ((Time() - m_lastTime) > PollPeriod)) {
                //We need to build another poll, and it should look like this:
                WWWForm form = new WWWForm(); //BuildRequest fills in the form
                try {
                    // Returning false means there is nothing to send; m_lastTime is left alone so
                    // the next frame checks again.
                    if (BuildRequest(form)) {
                        if (m_www != null) {
                            m_www.Dispose();
                            m_www = null;
                        }
                        m_www = GetWWW(m_api, m_script, form);
                        m_lastTime = Time();
                    }
                }
                catch (ApiInvalidException) {
                    // Delays the next try by two poll periods, since m_lastTime is pushed
                    // PollPeriod into the future.
                    m_lastTime = Time() + PollPeriod;
                    Manager.Logout();
                }
                catch (Exception) {
                    m_lastTime = Time() + PollPeriod;
                }
            }
        }

        protected abstract bool BuildRequest(WWWForm form);
    }
}
