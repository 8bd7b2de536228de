/*
 * Wraps Json.NET parsing, serialization and a recursive merge of JSON objects behind helpers that
 * log failures through CallbackLogManager instead of throwing. The static constructor runs once
 * before first use of the class. It stores the log source and adds a directory to AssemblyResolver
 * ahead of any Json.NET call.
 */
using System;
using EPNetAssemblyResolver;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValteTra.Helper
{
    public static class JsonHelper
    {
        static Type _source;

        static JsonHelper()
        {
            _source = typeof(JsonHelper);
            AssemblyResolver.AddDirectory(Paths.JsonNetLibraryPath);
        }

        public static bool TryParse(this string value, out JObject result)
        {
            // Null or empty input returns false without logging. JObject.Parse also fails on valid
            // JSON that is not an object, such as "[1]", which is logged and returns false.
            result = null;
            if (!string.IsNullOrEmpty(value))
            {
                try
                {
                    result = JObject.Parse(value);
                    return true;
                }
                catch (Exception e)
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "Unable to parse the string into JObject - Check the format of the string - ex={0}", e.ToString());
                    return false;
                }
            }
            return false;
        }

        public static bool TrySerialize(Object obj, out string result, bool indent = false)
        {
            Formatting indentation = indent ? Formatting.Indented : Formatting.None;
            result = null;
            if (obj != null)
            {
                try
                {
                    // Null-valued properties are left out of the text, so an object with A = null
                    // and B = 1 serializes as {"B":1}.
                    result = JsonConvert.SerializeObject(obj, indentation, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    return true;
                }
                catch (Exception e)
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "Could not serialize object {0} - exception={1}", obj.ToString(), e.ToString());
                }
            }
            return false;
        }

        /// <summary>
        /// Copy fields from JToken to JContainer: Support nested fields and update existing field with new value
        /// </summary>
        /// <param name="left">left JContainer</param>
        /// <param name="right">right JToken</param>
        public static JContainer Merge(this JContainer left, JToken right)
        {
            // Right is checked before left, so two nulls return null with only this warning.
            if (right == null)
            {
                CallbackLogManager.Instance.Warn(_source, "JToken is null: the merge will do nothing");
                return left;
            }

            if (left == null)
                throw new NullReferenceException("JContainer is null: unable to merge");

            // Example: left {"a":{"x":1},"b":2} merged with right {"a":{"y":3},"b":5,"c":6} gives
            // {"a":{"x":1,"y":3},"b":5,"c":6}. A right token that is not an object, such as an
            // array, has no properties and changes nothing.
            foreach (var rightChild in right.Children<JProperty>())
            {
                // SelectToken reads the name as a JSON path, so a name like "a.b" is looked up as
                // b inside a.
                var leftToken = left.SelectToken(rightChild.Name);
                if (leftToken == null)
                {
                    // no matching property, just add
                    left.Add(rightChild);
                }
                else
                {
                    var leftObject = leftToken as JObject;
                    // The value is replaced whenever either side is not an object, so an object
                    // can overwrite a number and a number can overwrite an object.
                    if (leftObject == null || !(rightChild.Value is JObject))
                    {
                        // replace the existing value
                        var parentProperty = (JProperty)leftToken.Parent;
                        parentProperty.Value = rightChild.Value;

                    }
                    else
                    {
                        // recurse object
                        Merge(leftObject, rightChild.Value);
                    }
                }
            }
            return left;
        }
    }
}
