namespace SOLNOTEC.Device.Lutron
{
	/// <summary>
	/// Protocol texts of the shade controller: where its XML database is served, the names in
	/// that XML, and the telnet prompts and commands.
	/// </summary>
	internal static class Constants
	{
		public const string ControllerPort = ":80";
		public const string XmlImportPath = "/" + SOLNOTECLutron.cDatabase;
		public const string XmlImportAuthorizationHeader = "Authorization";
		public const string XmlImportAuthorizationValue = "Basic bHV0cm9uOmludGVncmF0aW9u";

		public const string XmlDeviceCategory = "Controller";
		public const string XmlDevices = "Devices";
		public const string XmlDevice = "Device";
		public const string XmlDeviceType = "DeviceType";
		public const string XmlDeviceIdKey = "IntegrationID";
		public const string XmlName = "Name";
		public const string XmlAreas = "Areas";
		public const string XmlArea = "Area";
		public const string XmlAreaMember = XmlDevice;

		public const string separator = ",";
		public const string CRLF = "\r\n";
		public const string cUserInput = "login:";
		public const string cPassInput = "password:";
		public const string cError = "~ERROR";
		public const string cMonitoringOutput = "#MONITORING,5,1";
		public const string cMonitoringGroup = "#MONITORING,6,1";
		public const string cHeartbeat = "?SYSTEM,1";
	}
}
