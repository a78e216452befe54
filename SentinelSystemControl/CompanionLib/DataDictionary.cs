using System.Collections.Generic;
using Newtonsoft.Json;

namespace CompanionLib
{
    /// <summary>
    /// The data of a command and of its reply: names to values. Read from JSON, whole numbers
    /// come back as long and fractions as double.
    /// </summary>
    public class DataDictionary : Dictionary<string, object>
    {
        public static DataDictionary FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new DataDictionary();
            }
            return JsonConvert.DeserializeObject<DataDictionary>(json) ?? new DataDictionary();
        }
    }

    public static class Serialise
    {
        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
