/*
 * Data carriers for update handling: a check result holding parsed and raw current and latest
 * versions with success and error fields, and download progress holding bytes, optional total,
 * percentage and speed.
 */
using System;


namespace WelvoVan.Services
{
	public class UpdateCheckResult
	{
		public Boolean IsUpdateAvailable { get; set; }
		public Version CurrentVersion { get; set; }
		public Version LatestVersion { get; set; }
		public String CurrentVersionRaw { get; set; }
		public String LatestVersionRaw { get; set; }
		public Boolean Success { get; set; }
		public String ErrorMessage { get; set; }
	}


	public class UpdateDownloadProgress
	{
		public Int64 BytesDownloaded { get; set; }
		public Int64? TotalBytes { get; set; }
		public Double ProgressPercent { get; set; }
		public Double SpeedKbps { get; set; }
	}
}
