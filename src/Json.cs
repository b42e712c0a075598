/*
 * Wraps one shared JavaScriptSerializer to turn settings, cache and secret payloads into JSON text
 * and back.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace AlriLin
{
    public static class Json
    {
        public static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static string Stringify(object value)
        {
            return Serializer.Serialize(value);
        }

        public static Dictionary<string, object> Object(string text)
        {
            object o = Serializer.DeserializeObject(text);
            // A top-level array or scalar does not deserialize to a dictionary, so it is rejected
            // with InvalidDataException.
            Dictionary<string, object> result = o as Dictionary<string, object>;
            if (result == null) throw new System.IO.InvalidDataException("JSON 格式不正确");
            return result;
        }

        // 泛型反序列化到设置/缓存这类已知结构
        public static T Parse<T>(string text)
        {
            return Serializer.Deserialize<T>(text);
        }
    }
}
