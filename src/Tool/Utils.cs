using System;
using Newtonsoft.Json;

namespace NReco.PivotData.Tool
{
	internal static class Utils
	{
		/// <summary>
		/// Deserializes JSON options; null or empty text gives null.
		/// </summary>
		internal static T ParseJsonConfig<T>(string json) where T : class
		{
			if (String.IsNullOrEmpty(json))
				return null;
			return JsonConvert.DeserializeObject<T>(json);
		}
	}
}
