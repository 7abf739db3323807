using UnityEngine;
using System;

namespace CubeData
{
    /// <summary>
    /// Wraps one Java post handle; m_request of -1 means no post exists, and most members check
    /// that first.
    /// </summary>
    public class NetworkOperation : IDisposable
    {
        public class NetworkOperationException : Exception
        {
            public NetworkOperationException(string message) : base(message) { }
        }

        #region Public Methods
        // Send a request to a URL
        public NetworkOperation(string url, WWWForm form)
        {
            m_serverURL = url;
            m_form = form;

            string keyContentType = "Content-Type";
            // The Java call needs the content type, so a form without this header is rejected
            // before any post starts.
            if (!form.headers.ContainsKey(keyContentType))
            {
                throw new NetworkOperationException("NetworkOperation: Unable to extract content type from WWWForm");
            }

            // extract the post data and info
            string contentType = m_form.headers[keyContentType].ToString();
            byte[] postData = m_form.data;

            // initialize network interface
            Init();

            // start post request
            m_request = cls_AndroidWebServer.Call<int>("createPostWithUrl", url, contentType, postData);
        }

        // Property PostDataLength : int indicating the lenght of the post data
        public int PostDataLength
        {
            get { return m_postDataLength; }
        }

        // Property: Committed - Has the request been committed or is this "stub" object just waiting data to be packaged and set to send
        private bool Committed
        {
            get { return m_request != -1; }
        }

        // Property IsDone : Indicates if the post has been completed
        public bool IsDone
        {
			get 
			{ 
	            // With no post, this reports done so a polling loop ends; HasError then supplies
	            // the -1 code.
	            if (!Committed)
	            {
				    return true;
				}
				
			    // init if necessary
				Init();

                return (cls_AndroidWebServer.Call<int>("checkPostComplete", m_request) != 0); 
			}
        }

        // Method HasError : Indicates if there is an error (is a valid server response)
        public bool HasError(ref int errorCode, ref string errorDescription)
        {
            if (!Committed)
            {
                errorCode = -1;
                errorDescription = "Network operation was not successfully created";
                return true;
            }
            
            // init if necessary
            Init();
            
            errorCode = cls_AndroidWebServer.Call<int>("getPostErrorCode", m_request);
            errorDescription = cls_AndroidWebServer.Call<string>("getPostErrorString", m_request);
            // An error is judged only by a non-empty description; a nonzero code with an empty
            // description counts as no error.
            return !string.IsNullOrEmpty(errorDescription);
        }

        // Property ResponseData : byte array containing the server response (should be called after checking for errors)
        public byte[] ResponseData
        {
            get
            {
	            // verify the network operation has been committed
    	        if (!Committed)
    	        {
    	            return null;
    	        }

                // verify the request has completed without error
                if (!IsDone)
                {
                    return null;
                }

                // check if we have to extract the buffer. Please note that all next calls to
                // this property will use the cached version.
                if (m_cachedResponseData == null)
                {
                    Init();
                    // Fetched from Java once; every later read returns this same array.
                    m_cachedResponseData = cls_AndroidWebServer.Call<byte[]>("getPostResponseBytes", m_request);
                    int length = m_cachedResponseData.Length;       // you can use this line to debug the length of the response string
                }

                return m_cachedResponseData;
            }
        }
        #endregion

        #region Private Members
        private string m_serverURL = string.Empty;
        private WWWForm m_form;
        private int m_request = -1;
        private byte[] m_cachedResponseData;
        private int m_postDataLength = 0;
        #endregion

        #region Private Methods
        public static AndroidJavaObject cls_AndroidWebServer = null;
        private void Init()
        {
            // One Java helper is shared by every operation, created on first use; the thread is
            // attached to the JVM before the first JNI call.
            if (cls_AndroidWebServer == null)
            {
                Debug.Log("AndroidCubeData::Start()");
                AndroidJNI.AttachCurrentThread();
                cls_AndroidWebServer = new AndroidJavaObject("com.beltabex.curiosity.AndroidWebService", new object[] {} );
            }
        }
        #endregion

        #region Public Interface
        public string ServerURL
        {
            get { return m_serverURL; }
        }
        #endregion

        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~NetworkOperation()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose releases the Java post; the finalizer passes false and
            // makes no JNI call.
            if (!m_disposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing)
                {
					Init();
                    cls_AndroidWebServer.Call("destroyPost", m_request);
                    // With -1, Committed turns false, so IsDone reports true, ResponseData returns
                    // null and HasError reports -1.
                    m_request = -1;
                }
            }

            m_disposed = true;
        }

        private bool m_disposed = false;
        #endregion
    }
}
