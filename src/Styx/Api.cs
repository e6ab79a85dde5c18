using System;
using System.Net;
using System.Text;
using Seltalia.Util.LogSystem;

namespace Styx
{
	/// <summary>
	/// Reports failures to the back end at the URL in the environment variable STYX_API_URL.
	/// </summary>
	internal static class Api
	{
		/// <summary>
		/// Posts a form with a "code" field and one "value" field per element, in order. With no
		/// URL set it returns; a failed post is logged, never thrown.
		/// </summary>
		internal static void ApiLog(string code, string[] values)
		{
			string url = Environment.GetEnvironmentVariable("STYX_API_URL");
			if (string.IsNullOrEmpty(url))
				return;

			try
			{
				StringBuilder form = new StringBuilder("code=").Append(WebUtility.UrlEncode(code));
				foreach (string value in values)
				{
					form.Append("&value=").Append(WebUtility.UrlEncode(value));
				}
				using (WebClient client = new WebClient())
				{
					client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
					client.UploadString(url, form.ToString());
				}
			}
			catch (Exception E)
			{
				Logging.Warn(E, "ApiLog: could not post '" + code + "'");
			}
		}
	}
}
