namespace EPiServer.Install
{
	/// <summary>
	/// Entry point for installation work; the managers of each kind of installation are created
	/// from it.
	/// </summary>
	public class InstallationManager
	{
		/// <summary>
		/// Creates an installation manager.
		/// </summary>
		/// <returns>A new installation manager</returns>
		public static InstallationManager Create()
		{
			return new InstallationManager();
		}
	}
}
