/*
 * Keeps at most one window per pair of window type and key string in a static map, creating it on
 * demand and forgetting it when it closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace calbelor.common
{
    public static class WindowUtil
    {
        // single Window utility - KEY単位で1つしかウインドウを持たないようにする
        private struct WindowKey
        {
            public Type Type { get; set; }
            public string Key { get; set; }
            public WindowKey(Type type,string key)
            {
                this.Type = type;
                this.Key = key;
            }
        }
        private static Dictionary<WindowKey, Window> singlewins = new Dictionary<WindowKey, Window>();

        public static Window GetSingleWindow(Type windowclass,string windowkey,Func<Window> creator,bool replace)
        {
            WindowKey key = new WindowKey(windowclass, windowkey);
            Window win;
            // 既存のウィンドウを消して作りなおし
            if (   replace
                && singlewins.TryGetValue(key,out win) )
            {
                // The Closed handler below removes the entry, so the lookup that follows creates a
                // fresh window; if closing is cancelled, the old window stays and is returned.
                win.Close();
            }
            if (singlewins.TryGetValue(key, out win))
            {
                return win;
            }
            win = creator();
            singlewins.Add(key, win);
            // Removing the entry on Closed frees the key, so the next call creates a new window.
            win.Closed += (s,e)=> 
            {
                singlewins.Remove(key);
            };

            return win;
        }
    }
}
