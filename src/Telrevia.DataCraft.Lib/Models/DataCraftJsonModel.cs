/*
 * Base type for values stored as JSON text. Parse<T> deserializes through DCLib's shared
 * deserializer and returns null on empty text or any error. ToString serializes the instance back
 * with DCLib's shared serializer.
 */
using System;
using Telrevia.DataCraft.Api.Models;

namespace Telrevia.DataCraft.Lib.Models
{
    public class DataCraftJsonModel
    {
        public static DataCraftJsonModel? Parse<T>(NodeField? value) where T : DataCraftJsonModel
        {
            try
            {
                if(String.IsNullOrEmpty(value.Value))
                    return null;
                return (T?)DCLib.Instance.DCJsonDeserializer(typeof(T), value.Value);
            }
            catch
            {
                return null;
            }
        }

        public override string ToString()
        {
            return DCLib.Instance.DCJsonSerializer(this);
        }
    }

}
