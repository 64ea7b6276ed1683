/*
 * Helpers for classes that implement INotifyPropertyChanged. SetProperty assigns a backing field
 * and, only when the value changed, raises the event through OnPropertyChanged. OnPropertyChanged
 * reuses one PropertyChangedEventArgs per property name from a static cache shared by all callers.
 * Callers pass their own event delegate, because an extension method cannot raise another class's
 * event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace calbelor.common.INotifyPropertyChangedExtensions
{
    /// <summary>
    /// INotifyPropertyChangedがらみの拡張メソッド
    /// 
    /// データクラスを実装する際、プロパティの更新に際してこれらのメソッドを使用する。
    /// 例：
    /// public partial class ExClass : INotifyPropertyChanged
    /// {
    ///     public FilterData ExValue
    ///     {
    ///         get{ return _exValue; }
    ///         set 
    ///         {
    ///             this.SetProperty(PropertyChanged, ref _exValue, value);
    ///         }
    ///     }
    ///
    ///     private FilterData _exValue;
    /// }
    /// </summary>
    public static class INotifyPropertyChangedExtension
    {
        /// <summary>
        /// Shared by every sender and every class. An args object holds only the property name, so
        /// one instance per name can be reused.
        /// </summary>
        static System.Collections.Concurrent.ConcurrentDictionary<string, System.ComponentModel.PropertyChangedEventArgs> __EventArgCache = 
            new System.Collections.Concurrent.ConcurrentDictionary<string, System.ComponentModel.PropertyChangedEventArgs>();
        
        /// <summary>
        /// Once the cache holds more than this many names, the whole dictionary is replaced with an
        /// empty one rather than trimmed.
        /// </summary>
        const int maxCache = 40000;

        /// <summary>
        /// プロパティに値をセットした後、INotifyPropertyChangedのPropertyChangedを呼び出す
        /// </summary>
        public static bool SetProperty<T>(this INotifyPropertyChanged sender, PropertyChangedEventHandler handler, ref T storage, T value, 
            [CallerMemberName] string propertyName = "")
        {
            // An equal value returns false without assigning or notifying. Listeners therefore see
            // only real changes.
            if (EqualityComparer<T>.Default.Equals(storage, value)) { return false; }
            storage = value;
            sender.OnPropertyChanged(handler, propertyName);
            return true;
        }

        /// <summary>
        ///  INotifyPropertyChangedインターフェースを持ったオブジェクトが、
        ///  PropertyChangedイベント通知するための拡張メソッド
        ///  
        ///  delegate対象をキャッシュしてPropertyChangedイベントで指定する処理を省略
        /// </summary>
        public static void OnPropertyChanged(this INotifyPropertyChanged sender, PropertyChangedEventHandler handler, 
            [CallerMemberName] string propertyName="")
        {
            System.ComponentModel.PropertyChangedEventArgs e;
            PropertyChangedEventArgs cache;
            if (__EventArgCache.TryGetValue(propertyName, out cache))
            {
                e = cache;
            }
            else
            {
                e = new PropertyChangedEventArgs(propertyName);
                // check if we need to clear cache
                if (__EventArgCache.Count > maxCache)
                {
                    // Reassigns the static field. Threads still holding the old dictionary just
                    // add to it, and those entries are then lost.
                    __EventArgCache = new ConcurrentDictionary<string, System.ComponentModel.PropertyChangedEventArgs>();
                }
                __EventArgCache.TryAdd(propertyName, e);
            }
            // The handler may be null when nothing is subscribed. The args are still cached in
            // that case.
            if (handler != null) { handler(sender, e); }
        }
    }
}
