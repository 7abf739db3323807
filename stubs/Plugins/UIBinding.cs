// Stand-in for the device's native UI bridge (web views, dialogs, shop view, reachability, store, auto-rotate):
// views and dialogs print what they show, the host answers them, and the callbacks go out through AndroidUIBinding;
// a page over the game takes the host's touches, and a closeable one other than the shop its Back key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

public static class UIBinding
{
    public static bool m_bIsTablet;
    public static TextWriter Output;

    class View { public string kind; public bool closeable = true; public Dictionary<string, string> vars = new Dictionary<string, string>(); }
    class Dialog { public string goName, method; public bool yesNo; }

    const string c_value = "\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^;\\s]+))";
    static readonly Regex s_var = new Regex("\\bvar\\s+(\\w+)" + c_value);
    static readonly Regex s_set = new Regex("^\\s*(\\w+)" + c_value + "\\s*;?\\s*$");
    static readonly Dictionary<int, View> s_views = new Dictionary<int, View>();
    static readonly List<Dialog> s_dialogs = new List<Dialog>();
    static int s_nextView = 1;

    internal static void Show(string line)
    {
        (Output ?? Console.Out).WriteLine(line);
    }

    static string Value(Match m)
    {
        return m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
    }

    static int OpenView(string kind, string shows)
    {
        int id = s_nextView++;
        s_views[id] = new View { kind = kind };
        Show("[web " + id + "] " + kind + ": " + shows);
        if (kind != "html")
        {
            AndroidUIBinding.Post("GameManager", "WebViewOpened", string.Empty);
        }
        return id;
    }

    static void EndView(int view, string how)
    {
        View v;
        if (!s_views.TryGetValue(view, out v))
        {
            return;
        }
        s_views.Remove(view);
        Show("[web " + view + "] " + how);
        AndroidUIBinding.Post("GameManager", "WebViewFinished", v.kind == "html" ? "html" : string.Empty);
    }

    // Host: the user closes a view (an HTML page closes as its own finish() would).
    public static bool CloseWebView(int view)
    {
        View v;
        if (!s_views.TryGetValue(view, out v))
        {
            return false;
        }
        if (v.kind != "html")
        {
            AndroidUIBinding.Post("GameManager", "WebViewClosed", v.kind == "shop" ? "shop" : string.Empty);
        }
        EndView(view, "closed by the user");
        return true;
    }

    // Host: a page over the game (shop, info, invite, sign-in) covers the screen and takes the touches.
    public static bool ScreenCovered()
    {
        return s_views.Values.Any(v => v.kind != "html");
    }

    // Host: the Back key goes to the newest view when it is a closeable page other than the shop (the game closes that).
    public static bool BackKey()
    {
        int top = s_views.Count == 0 ? 0 : s_views.Keys.Max();
        return top != 0 && s_views[top].kind != "shop" && s_views[top].closeable && CloseWebView(top);
    }

    // Host: the user answers the newest open dialog; a yes/no dialog calls back only on yes.
    public static bool AnswerDialog(bool yes)
    {
        if (s_dialogs.Count == 0)
        {
            return false;
        }
        Dialog d = s_dialogs[s_dialogs.Count - 1];
        s_dialogs.RemoveAt(s_dialogs.Count - 1);
        if (d.goName != null && (yes || !d.yesNo))
        {
            AndroidUIBinding.Post(d.goName, d.method, d.yesNo ? "1" : string.Empty);
        }
        return true;
    }

    static void OpenDialog(string title, string body, string goName, string method, bool yesNo)
    {
        s_dialogs.Add(new Dialog { goName = goName, method = method, yesNo = yesNo });
        Show("[dialog] " + title + ": " + body + (yesNo ? " [yes/no]" : " [ok]"));
    }

    public static int OpenWebViewWithHTMLString(string html, bool closeable)
    {
        string text = WebUtility.HtmlDecode(Regex.Replace(html, "<(script|style)\\b.*?</\\1>|<[^>]*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase));
        text = Regex.Replace(text, "\\s+", " ").Trim();
        int id = OpenView("html", text.Length > 100 ? text.Substring(0, 100) + "..." : text);
        s_views[id].closeable = closeable;
        foreach (Match m in s_var.Matches(html))
        {
            s_views[id].vars[m.Groups[1].Value] = Value(m);
        }
        return id;
    }

    // A page's globals (its "var" declarations, then assignments run here) are what reads return; finish() ends the page.
    public static string RunJavaScript(int view, string js)
    {
        View v;
        if (!s_views.TryGetValue(view, out v))
        {
            return string.Empty;
        }
        Match m = s_set.Match(js);
        if (m.Success)
        {
            return v.vars[m.Groups[1].Value] = Value(m);
        }
        string name = js.Trim().TrimEnd(';').Trim();
        if (name == "finish()")
        {
            EndView(view, "finished");
            return string.Empty;
        }
        string value;
        return v.vars.TryGetValue(name, out value) ? value : string.Empty;
    }

    public static void WebSlideDown(int view) { EndView(view, "closed"); }
    public static int ActivateShop(string url, long shards, bool allMuted, bool musicMuted, bool secondary) { return OpenView("shop", url); }
    public static void ShopSlideDown(int view) { EndView(view, "closed"); }
    public static void ShopSetCoins(int view, long shards) { }
    public static void ShopShowWaiting(int view, bool waiting) { }
    public static int ActivateRegistration(string url) { return OpenView("web", url); }
    public static void ActivateInviteFriends(string url) { OpenView("web", url); }
    public static void RestrictRegistrationView(int view, bool restrict) { }
    public static void ClearWebViewCookies() { }
    public static void ActivateDialog(string title, string body) { OpenDialog(title, body, null, null, false); }
    public static void ActivateOkDialog(string title, string body, string goName, string method) { OpenDialog(title, body, goName, method, false); }
    public static void UIOpenURLExternally(string url) { Show("[browser] " + url); }
    public static void SetAutoRotate(bool autoRotate) { }
    public static void FlagAppUpdate() { Show("[app] restart or quit requested"); }
    public static void IAPInitStore() { }
    public static void IAPUpdateStore() { }
    public static bool UIIsMusicPlaying() { return false; }

    public static int ActivateYesNoDialog(string title, string body, string goName, string method)
    {
        OpenDialog(title, body, goName, method, true);
        return 0;
    }

    public static void ShopLoadURL(int view, string url)
    {
        if (s_views.ContainsKey(view))
        {
            Show("[web " + view + "] shop: " + url);
        }
    }

    public static void ShopRunJavascript(int view, string js)
    {
        if (s_views.ContainsKey(view))
        {
            Show("[web " + view + "] js: " + js);
        }
    }

    public static void InitReachability(string host)
    {
        Uri uri;
        bool reachable = (Uri.TryCreate("http://" + host, UriKind.Absolute, out uri) && uri.IsLoopback) || NetworkInterface.GetIsNetworkAvailable();
        AndroidUIBinding.Post("GameManager", "NetworkStatusUpdate", reachable ? "11" : "00");
    }
}
