/*
 * Holds the category, display name and row order that Display fills in.
 */
namespace CleanCombat;

internal sealed class ConfigurationManagerAttributes
{
	public string? Category;
	public string? DispName;
	public int?    Order;
}
