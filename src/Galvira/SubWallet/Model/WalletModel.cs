namespace Galvira.SubWallet.Model
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// The model shared by every wallet that is created or opened: it knows the app's data folder.
	/// The other arguments (a host context, icon and schema sources) are not used by this app.
	/// </summary>
	public class WalletModel
	{
		private string m_sAppDataPath;

		//------------------------------------------------------------------------------------------------------
		public WalletModel(object aContext, string sAppDataPath, object aIcons, object aSchemas)
		{
			m_sAppDataPath = sAppDataPath;
		}

		//------------------------------------------------------------------------------------------------------
		public string AppDataPath { get { return m_sAppDataPath; } }
	}

	//------------------------------------------------------------------------------------------------------
	public enum WalletObjectType
	{
		Folder,
		Table
	}

	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// Fixed object ids: the root folder, the folder of the categories, and the first category id
	/// (categories are Category_Start + 1, + 2, ...).
	/// </summary>
	public enum WalletObjectID
	{
		RootFolder = 1,
		CategoriesFolder = 2,
		Category_Start = 1000
	}
}
