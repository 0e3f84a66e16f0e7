/*
 * Relation of one thought to another; NoValue is 0 and the default.
 */
namespace WelreLio.Core.Model
{
    public enum LinkRelation
    {
        NoValue = 0,

        Child = 1,

        Parent = 2,

        Jump = 3,

        Sibling = 4
    }
}
