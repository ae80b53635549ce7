namespace Obvilin.RemoteStatus.Client {

	using System;
	using System.Collections.Generic;
	using System.Configuration;


	internal static class Constants {

		/// <summary>App.config's appSettings values, when set; these addresses otherwise.</summary>
		public static readonly string ServerEndpoint = Setting("ServerEndpoint", "https://s.backend.example/");
		public static readonly string RelaySelectorServerEndpoint = Setting("RelaySelectorServerEndpoint", "https://r.rs.backend.example/");
		public const string RemoteStatusConsoleProduct = "Obvilin.RemoteStatus.Console";
		public const string RemoteStatusConsoleVersion = "1.0.1";
		public const string FriendlyProductName = "Obvilin Remote Status Console";
		public const string ObvilinServiceVersionInfoProduct = "Obvilin.Client";
		public const int ABOUT_COPYRIGHT_STARTYEAR = 2018;
		public const string ABOUT_EXTRAINFO = "";
		/// <summary>
		/// Mutable static list; code that changes it changes the about-box contents for the whole
		/// process.
		/// </summary>
		public static List<string> ABOUT_CONTRIBUTORS = new List<string> { "Alex Example", "Sam Sample" };

		public const string AppDataFolderName = "Obvilin.RemoteStatus";


		/// <summary>
		/// Evaluated once at type initialization from ServerEndpoint; a value that is not an
		/// absolute URL leaves url null, and the exception on reading Authority surfaces as a type
		/// initialization failure of Constants.
		/// </summary>
		public static readonly string ServerEndpointUrlAuthority = CalculateServerEndpointUrlAuthority(ServerEndpoint);
		private static string CalculateServerEndpointUrlAuthority(string urlString) {
			Uri url;
			Uri.TryCreate(urlString, UriKind.Absolute, out url);
			return url.Authority;
		}

		private static string Setting(string key, string defaultValue) {
			var value = ConfigurationManager.AppSettings[key];
			return string.IsNullOrEmpty(value) ? defaultValue : value;
		}
	}
}
