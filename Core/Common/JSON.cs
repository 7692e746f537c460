using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Reflection;

namespace Core.Common
{
	/// <summary>
	/// JSON text of objects, as the local store keeps them. Public fields and properties are
	/// written; members marked [JSON.Ignore] are skipped.
	/// </summary>
	public static class JSON
	{
		[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
		public class IgnoreAttribute : Attribute
		{
		}

		private class IgnoreResolver : DefaultContractResolver
		{
			protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
			{
				JsonProperty property = base.CreateProperty(member, memberSerialization);
				if (member.GetCustomAttribute<IgnoreAttribute>(true) != null)
				{
					property.Ignored = true;
				}
				return property;
			}
		}

		private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
		{
			ContractResolver = new IgnoreResolver(),
			// Lists made by a constructor are replaced, not appended to, so an object reads back
			// as it was written.
			ObjectCreationHandling = ObjectCreationHandling.Replace
		};

		public static string Serialize(object obj)
		{
			return JsonConvert.SerializeObject(obj, Settings);
		}

		public static object Deserialize(string json, Type type)
		{
			return JsonConvert.DeserializeObject(json, type, Settings);
		}
	}
}
