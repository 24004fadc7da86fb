/*
 * Holds one Login table row as a name and value pair.
 */
namespace milaVan.Configuration
{
	public struct ConfigItems 
	{
		public string ItemName;
		public string ItemValue;

		public ConfigItems (string s) 
		{
			ItemName = "";
			ItemValue = "";
		}
	}
}
