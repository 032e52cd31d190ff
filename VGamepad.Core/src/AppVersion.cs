namespace VGamepad.Core {
	/// <summary>
	/// Versión de la aplicación VGamepad.Linux (mostrar en UI y en paquetes binarios).
	/// </summary>
	public static class AppVersion {
		public const string Number = "1.2";
		public const string ProductLabel = "VGamepad-Server.Linux";
		public const string Display = "VGamepad-Server.Linux V1.2";
		public const string ReleasesUrl = "https://github.com/GarvaRix/VGamepad";
	}
}
