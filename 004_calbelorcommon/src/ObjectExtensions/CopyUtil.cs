/*
 * Copies objects in two ways. One copies public properties by name between unrelated types,
 * optionally renaming through a converter. The other deep-clones by a JSON round trip. Thin
 * wrappers over Json.NET also serialize to and from strings and streams.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace calbelor.common.ObjectExtensions
{
    public static class CopyUtil
    {
        /// <summary>
        /// Creates a new D and fills it from the source's public properties, by name or by
        /// converted name.
        /// </summary>
        public static D CopyProperty<D>(this Object source, System.Func<string, string> propNameConverter = null) where D : new()
        {
            D ret = new D();
            var destType = ret.GetType();
            foreach (var eachProp in source.GetType().GetProperties())
            {
                string propName = null;
                if(propNameConverter != null)
                {
                    propName = propNameConverter(eachProp.Name);
                    // A converter that returns null means this source property is skipped.
                    if (propName == null){ continue; } // コンバートは必須
                }else{
                    propName = eachProp.Name;
                }
                var destProp = destType.GetProperty(propName);
                if (destProp == null) { continue; }
                // Types must match exactly. A property of type int is not copied into a long or
                // int? property.
                if (destProp.PropertyType != eachProp.PropertyType) { continue; }
                // GetSetMethod() without arguments returns only a public setter. Properties with
                // private or no setters are skipped.
                if (destProp.GetSetMethod() == null) { continue; }
                destProp.SetValue(ret, eachProp.GetValue(source));
            }
            return ret;
        }

        /// <summary>
        /// Same copy rules as above, but it writes into an existing target instead of creating a
        /// new object.
        /// </summary>
        public static void CopyProperty(this Object target, object source, System.Func<string, string> propNameConverter = null)
        {
            var destType = target.GetType();
            foreach (var eachProp in source.GetType().GetProperties())
            {
                string propName = null;
                if (propNameConverter != null)
                {
                    propName = propNameConverter(eachProp.Name);
                    if (propName == null) { continue; } // コンバートは必須
                }
                else
                {
                    propName = eachProp.Name;
                }
                var destProp = destType.GetProperty(propName);
                if (destProp == null) { continue; }
                if (destProp.PropertyType != eachProp.PropertyType) { continue; }
                if (destProp.GetSetMethod() == null) { continue; }
                destProp.SetValue(target, eachProp.GetValue(source));
            }
        }

        // https://stackoverflow.com/questions/78536/cloning-objects-in-c-sharp
        public static T SDClone<T>(this T target)
	    {
		    // A null target yields default(T) without serializing.
		    if (target == null) { return default(T); }
		    T copy;
            var ms = new calbelor.common.StreamExtensions.StickyMemoryStream(65536);
            try
            {
                // Serialization and deserialization share the same default serializer settings.
                // Members that Json.NET does not serialize by default, such as private fields, are
                // missing from the copy.
                var js = JsonSerializer.Create();
                js.Formatting = Formatting.None;
                using (var sw = new StreamWriter(ms, calbelor.common.StringExtensions.UsefulEncoding.UTF8, 16384))
                {
                    js.Serialize(sw, target);
                    sw.Flush();
                }
                using (var sr = new StreamReader(ms, calbelor.common.StringExtensions.UsefulEncoding.UTF8, false, 16384))
                {
                    using (JsonReader jsonReader = new JsonTextReader(sr))
                    {
                        copy = js.Deserialize<T>(jsonReader);
                    }
                }
            }
            finally
            {
                // Runs in finally, so the stream is released even when serialization or
                // deserialization throws.
                ms?.ManualDispose();
            }
            return copy;
	    }

        public static string ToJSONString<T>(this T target)
        {
            // Formatting.None produces compact single-line JSON.
            return JsonConvert.SerializeObject(target, Formatting.None);
        }
        public static void ToJSON<T>(this T target, StreamWriter stream)
        {
            var js = JsonSerializer.Create();
            js.Formatting = Formatting.None;
            // Writes into the caller's writer without flushing or disposing it. The caller must
            // flush before reading the output.
            js.Serialize(stream, target);
        }

        public static T FromJSONString<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
        public static T FromJSON<T>(StreamReader stream)
        {
            var js = JsonSerializer.Create();
            using (JsonReader jsonReader = new JsonTextReader(stream))
            {
                // Disposing the JsonTextReader also closes the given StreamReader, because
                // Json.NET's CloseInput defaults to true.
                return js.Deserialize<T>(jsonReader);
            }
        }
    }
}
