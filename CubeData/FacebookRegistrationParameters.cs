/*
 * Carries what the client needs to start a Facebook login after the auth reply: either a forced
 * redirect URL, or a server-side URL with app id, scope and guest flag.
 */
namespace CubeData
{
	public class FacebookRegistrationParameters
	{
		bool m_forceRedirectToUrl;
		string m_serverSideUrl;
		string m_appId;
		string m_permissionsScope;
		bool m_guest;
		
		#region constructors
		/// <summary>
		/// Redirect form: app id and scope are empty and guest is false.
		/// </summary>
		public FacebookRegistrationParameters(string url)
		{
			m_forceRedirectToUrl = true;
			m_serverSideUrl = url;
			
			m_appId = string.Empty;
			m_permissionsScope = string.Empty;
			m_guest = false;
		}

		/// <summary>
		/// Normal form, built from the auth reply's fu, fbapid and fbscope and the attempt's guest
		/// flag.
		/// </summary>
		public FacebookRegistrationParameters(string serverSideUrl, string appId, string permissionsScope, bool guest)
		{
			m_forceRedirectToUrl = false;
			m_serverSideUrl = serverSideUrl;
			
			m_appId = appId;
			m_permissionsScope = permissionsScope;
			m_guest = guest;
		}
		#endregion
		
		#region public properties
		public string ServerSideURL
		{
			get{
				return m_serverSideUrl;
			}
		}
		
		public string AppId
		{
			get{
				return m_appId;
			}
		}
		
		public bool Guest
		{
			get{
				return m_guest;
			}
		}
		#endregion
	}
}
