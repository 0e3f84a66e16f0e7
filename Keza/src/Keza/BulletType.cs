/*
 * Lists the kinds of bullet a line can carry, with None meaning no bullet.
 */
namespace Keza
{
    public enum BulletType
    {
		None = 0,
		Unordered = 1,
		Ordered = 2,
		Todo = 3,
		Done = 4,
	}
}
