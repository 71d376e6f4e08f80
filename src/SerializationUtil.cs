/*
 * Serializes an object to JSON using only the properties of the declared type T, ignoring any
 * extra properties of its runtime type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace ArtifactTool
{
    internal static class SerializationUtils
    {
        public static string SerializeExactly<T>(T obj)
        {
            return JsonConvert.SerializeObject(obj, new JsonSerializerSettings
            {
                ContractResolver = new SerializeAsTypeResolver<T>()
            });
        }
    }

    internal class SerializeAsTypeResolver<T> : DefaultContractResolver
    {
        protected override System.Collections.Generic.IList<JsonProperty> CreateProperties(System.Type originalType, MemberSerialization memberSerialization)
        {
            // Any type assignable to T, nested objects included, is described by T's properties.
            // For example, a Derived passed as Base loses its Derived-only properties, while
            // unrelated types keep their own.
            var expectedType = typeof (T).IsAssignableFrom(originalType) ? typeof (T) : originalType;
            return base.CreateProperties(expectedType, memberSerialization);
        }
    }
}
