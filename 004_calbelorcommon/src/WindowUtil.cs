using System;
using System.Collections.Generic;
using System.Windows;

namespace calbelor.common
{
    public static class WindowUtil
    {
        // single Window utility - KEY単位で1つしかウインドウを持たないようにする
        private struct WK
        {
            public Type Type { get; set; }
            public string Key { get; set; }
            public WK(Type type,string key)
            {
                this.Type = type;
                this.Key = key;
            }
        }
        private static Dictionary<WK, Window> singlewins = new Dictionary<WK, Window>();

        public static Window GetSingleWindow(Type windowclass,string windowkey,Func<Window> creator,bool replace)
        {
            WK wk = new WK(windowclass, windowkey);
            Window win;
            // 既存のウィンドウを消して作りなおし
            if (   replace
                && singlewins.TryGetValue(wk,out win) )
            {
                win.Close();
            }
            if (singlewins.TryGetValue(wk, out win))
            {
                return win;
            }
            win = creator();
            singlewins.Add(wk, win);
            win.Closed += (s,e)=> 
            {
                singlewins.Remove(wk);
            };

            return win;
        }
    }
}
