/*
 * Stand-in for the SharpJSON library: the org.json-style JSONObject and JSONArray that the code
 * calls, with only the members it uses, handing on to Newtonsoft.Json. A missing key gives null
 * from GetString and the *Default getters; the typed getters throw.
 */
using System.Collections;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace SharpJSON
{
    public class JSONObject
    {
        private readonly JObject _object;

        public JSONObject(string json)
            : this(JObject.Parse(json))
        {
        }

        internal JSONObject(JObject jsonObject)
        {
            _object = jsonObject;
        }

        public object Get(string key)
        {
            return JSON.Wrap(_object[key]);
        }

        public JSONObject GetJSONObject(string key)
        {
            return new JSONObject((JObject)_object[key]);
        }

        public JSONObject GetJSONObjectDefault(string key)
        {
            var value = _object[key] as JObject;
            return value == null ? null : new JSONObject(value);
        }

        public JSONArray GetJSONArray(string key)
        {
            return new JSONArray((JArray)_object[key]);
        }

        public string GetString(string key)
        {
            return GetStringDefault(key, null);
        }

        public string GetStringDefault(string key, string defaultValue)
        {
            return JSON.AsString(_object[key]) ?? defaultValue;
        }

        public int GetInt(string key)
        {
            return _object[key].Value<int>();
        }

        public override string ToString()
        {
            return _object.ToString();
        }
    }

    public class JSONArray
    {
        private readonly JArray _array;

        public JSONArray(string json)
            : this(JArray.Parse(json))
        {
        }

        internal JSONArray(JArray array)
        {
            _array = array;
        }

        public int Length
        {
            get { return _array.Count; }
        }

        public object Get(int index)
        {
            return JSON.Wrap(_array[index]);
        }

        public JSONObject GetJSONObject(int index)
        {
            return new JSONObject((JObject)_array[index]);
        }

        public JSONArray GetJSONArray(int index)
        {
            return new JSONArray((JArray)_array[index]);
        }

        public string GetStringDefault(int index)
        {
            return index < _array.Count ? JSON.AsString(_array[index]) : null;
        }

        public ArrayList ToArray()
        {
            var list = new ArrayList();
            foreach (var item in _array)
            {
                list.Add(JSON.Wrap(item));
            }
            return list;
        }

        public override string ToString()
        {
            return _array.ToString();
        }
    }

    internal static class JSON
    {
        public static object Wrap(JToken token)
        {
            if (token is JObject)
            {
                return new JSONObject((JObject)token);
            }
            if (token is JArray)
            {
                return new JSONArray((JArray)token);
            }
            var value = token as JValue;
            return value == null ? null : value.Value;
        }

        public static string AsString(JToken token)
        {
            var value = token as JValue;
            if (value == null)
            {
                return token == null ? null : token.ToString();
            }
            return value.Value == null ? null : System.Convert.ToString(value.Value, CultureInfo.InvariantCulture);
        }
    }
}
