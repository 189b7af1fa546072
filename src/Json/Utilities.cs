/*
 * Helpers for building Json.NET containers and reading loosely typed tokens. The Fill methods
 * create their container on first use through a ref argument, so callers can start from null. Each
 * Parse method resets its result to null and returns whether a value was found. Boolean, integer
 * and float parsing all go through ParseDouble, so numeric strings are accepted wherever numbers
 * are.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace CalveVia.Client.Json
{
    public static class Utilities
    {
        public static void FillObject(ref JObject jObject, string key, JToken token)
        {
            if (jObject == null) { jObject = new JObject(); }
            // Assigning by key replaces any token already stored under that key.
            jObject[key] = token;
        }

        public static void FillArray(ref JArray array, JToken token)
        {
            if (array == null) { array = new JArray(); }
            array.Add(token);
        }

        public static bool ParseString(JToken token, ref string result)
        {
         result = null; 
         switch (token.Type)
            {
                case JTokenType.Boolean:
                case JTokenType.Integer:
                case JTokenType.TimeSpan:
                case JTokenType.Date:
                case JTokenType.Float:
                case JTokenType.Guid:
                case JTokenType.Bytes:
                case JTokenType.Uri:
                    { result = token.ToString(); return true; }
                case JTokenType.String:
                    { result = token.Value<string>(); return true; }
            }
            return false; 
        }

        public static bool ParseBoolean(JToken token, ref bool? result)
        {
            result = null;
            switch (token.Type)
            {
                case JTokenType.String:
                    {
                        string val = token.Value<string>();
                        // An empty string returns false at once, without the integer fallback.
                        if (string.IsNullOrEmpty(val)) { return false; }
                        bool b;
                        // Accepts "true" or "false" in any letter case; any other string falls
                        // through to the integer check.
                        if (bool.TryParse(val, out b))
                        {
                            result = b;
                            return true;
                        }
                    } break;
                case JTokenType.Boolean:
                    {
                        result = (bool?)token;
                        return true;
                    }
                default: break;
            }
            // Any other token is read as a number and counts as true only when it is positive: "1"
            // gives true, "0" and "-2" give false, and 0.9 floors to 0 and gives false.
            int? i = null; if (ParseInteger(token, ref i)) { result = i > 0; return true; }
            return false;
        }

        public static bool ParseInteger(JToken token, ref int? result)
        {
            result = null;
            // Math.Floor rounds down, not toward zero: 2.7 gives 2 and -2.3 gives -3.
            double? d = null; if (ParseDouble(token, ref d)) { result = (int)Math.Floor(d.Value); return true; }
            return false;
        }

        public static bool ParseDateTime(JToken token, ref DateTime? result)
        {
            // The default format is day.month.year followed by 24-hour time with seconds, read
            // with the invariant culture and assumed to be local time.
            return ParseDateTime(token, "dd.MM.yyyy HH:mm:ss", ref result);
        }

        public static bool ParseDateTime(JToken token, string format, ref DateTime? result)
        {
            return ParseDateTime(token, format, DateTimeStyles.AssumeLocal, ref result);
        }

        public static bool ParseDateTime(JToken token, string format, DateTimeStyles dateTimeStyles, ref DateTime? result)
        {
            result = null;
            switch (token.Type)
            {
                case JTokenType.String:
                    {
                        string val = token.Value<string>();
                        if (string.IsNullOrEmpty(val)) { return false; }
                        DateTime dt;
                        // The whole string must match the format; on a mismatch the method falls
                        // through and returns false.
                        if (DateTime.TryParseExact(val, format, CultureInfo.InvariantCulture, dateTimeStyles, out dt))
                        {
                            result = dt;
                            return true;
                        }
                    }
                    break;
                case JTokenType.Date:
                    {
                        // A token that is already a date is returned without the format being
                        // applied.
                        result = (DateTime?)token;
                        return true;
                    }
                default:
                    break;
            }
            return false;
        }

        public static bool ParseDouble(JToken token, ref double? result)
        {
            result = null;
            switch (token.Type)
            {
                case JTokenType.Integer:
                    { result = (double?)token; return true; }
                case JTokenType.Null:
                    { return false; }
                case JTokenType.Float:
                    { result = (double?)token; return true; }
                case JTokenType.String:
                    {
                        string val = token.Value<string>();
                        if (string.IsNullOrEmpty(val)) { return false; }
                        double d;
                        // Cultures are tried in order and the first success wins; NumberStyles.Any
                        // also allows signs, group separators, currency symbols and exponents, so
                        // "1,234.5" gives 1234.5 under the invariant culture.
                        if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ||
                           double.TryParse(val, NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out d) ||
                           double.TryParse(val, NumberStyles.Any, CultureInfo.DefaultThreadCurrentCulture, out d))
                        {
                            result = d;
                            return true;
                        }
                    }
                    break;
                default:
                    break;
            }
            return false;
        }

        public static bool ParseFloat(JToken token, ref float? result)
        {
            result = null;
            // Narrowing from double drops precision beyond what a float holds.
            double? d = null; if (ParseDouble(token, ref d)) { result = Convert.ToSingle(d.Value); return true; }
            return false;
        }

        public static string SerializeObject(object obj, NullValueHandling nullValueHandling = NullValueHandling.Include)
        {
            // A new serializer is built on each call; enums are written as names, and nulls are
            // kept unless the caller passes Ignore.
            JsonSerializer serializer = new JsonSerializer();
            serializer.Converters.Add(new StringEnumConverter());
            serializer.NullValueHandling = nullValueHandling;
            serializer.Formatting = Formatting.Indented;
            using (StringWriter sw = new StringWriter())
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                serializer.Serialize(writer, obj);
                return sw.ToString();
            }
        }

    }
}
