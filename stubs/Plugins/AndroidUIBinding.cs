// Stand-in for the Android side of the native UI bridge: Update delivers, once a frame, the callbacks the device's
// views and services queued, by GameObject and method name as UnitySendMessage does.
using System.Collections.Generic;
using UnityEngine;

public static class AndroidUIBinding
{
    static readonly Queue<string[]> s_messages = new Queue<string[]>();

    internal static void Post(string goName, string method, string arg)
    {
        s_messages.Enqueue(new[] { goName, method, arg });
    }

    public static void Update()
    {
        for (int n = s_messages.Count; n > 0; n--)
        {
            string[] m = s_messages.Dequeue();
            GameObject go = GameObject.Find(m[0]);
            if (go != null)
            {
                go.SendMessage(m[1], m[2]);
            }
        }
    }
}
