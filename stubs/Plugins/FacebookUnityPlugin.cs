// Stand-in for the native Facebook sign-in plugin: there is no sign-in service; the session is valid once the host has
// signed in with HostLogin, and a login attempt waits for the host's sign-in or cancel; guest play is the normal path.
public static class FacebookUnityPlugin
{
    static string s_token;
    static int s_duration;
    static bool s_cancelled;

    // Host: the user signs in (the session is valid until the game logs out), or with no token cancels the login.
    public static void HostLogin(string token, int duration)
    {
        s_token = token ?? s_token;
        s_duration = duration;
        s_cancelled = token == null;
    }

    public static void FacebookPluginLogin(string scope)
    {
        s_cancelled = false;
        UIBinding.Show("[sign-in] login (" + scope + "): " + (s_token == null ? "waiting for the player (login <token>, or login to cancel)" : "session valid"));
    }

    public static void FacebookPluginStartFacebook(string appId) { }
    public static void FacebookPluginLogout() { s_token = null; }
    public static bool FacebookPluginIsSessionValid() { return s_token != null; }
    public static bool FacebookPluginLoginCancelled() { return s_cancelled; }
    public static string FacebookPluginGetFacebookTokenString() { return s_token ?? string.Empty; }
    public static int FacebookPluginGetFacebookTokenDuration() { return s_token != null ? s_duration : 0; }
    public static void FacebookPluginSendMessage(string message) { UIBinding.Show("[sign-in] invite: " + message); }
    public static void OnApplicationFocus(bool focus) { }
}
