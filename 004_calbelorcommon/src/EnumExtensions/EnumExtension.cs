/*
 * Looks up the text of a DescriptionAttribute placed on an enum member and returns it. Each value
 * that has the attribute is cached in a thread-safe dictionary keyed by the enum value. Later
 * calls for that value skip reflection.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;

namespace calbelor.common.EnumExtensions
{
    public static class EnumExtension
    {
        static System.Collections.Concurrent.ConcurrentDictionary<Enum, string> cache = new System.Collections.Concurrent.ConcurrentDictionary<Enum, string>();

        public static string GetDescription(this Enum value)
        {
            string description;
            // On a cache miss the out parameter is set to null. So the method returns null when
            // the value has no named member, or when the member has no DescriptionAttribute. Such
            // misses are never cached, so the reflection runs again on every call.
            if (!cache.TryGetValue(value, out description))
            {
                var type = value.GetType();
                var name = Enum.GetName(type, value);
                if (name != null)
                {
                    var field = type.GetField(name);
                    if (field != null)
                    {
                        var attr = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
                        if (attr != null)
                        {
                            // Interning makes equal description strings share one instance, both
                            // across enum values and with any other interned literal.
                            description = string.Intern(attr.Description);
                            cache.TryAdd(value, description);
                        }
                    }
                }
            }
            return description;
        }
    }
}
