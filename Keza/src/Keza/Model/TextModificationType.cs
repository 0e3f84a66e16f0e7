/*
 * Tells what kind of change was made to a line.
 */
namespace Keza.Model
{
    public enum TextModificationType
	{
		LineModified = 1,
		LineInserted = 2,
		LineRemoved = 3,
		LineRefresh = 4,
	}
}
