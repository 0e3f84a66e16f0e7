/*
 * Sort orders for thoughts. Five forward sorts take 1 to 5 and their reverses take 6 to 10. Every
 * value is explicit, and no member has 0, so the default names no sort.
 */
using System.Reflection;

namespace WelreLio.Core.Model
{
    public enum SortMethod
    {
        [Obfuscation(Exclude=true)]
        Name = 1,

        [Obfuscation(Exclude=true)]
        Type = 2,

        [Obfuscation(Exclude=true)]
        Modified = 3,

        [Obfuscation(Exclude=true)]
        Created = 4,

        [Obfuscation(Exclude=true)]
        Activated = 5,

        /// <summary>
        /// No fixed offset links a sort to its reverse: Modified 3 pairs with 6, Created 4 with 7,
        /// Activated 5 with 8, Name 1 with 9 and Type 2 with 10.
        /// </summary>
        [Obfuscation(Exclude=true)]
        ModifiedReverse = 6,

        [Obfuscation(Exclude=true)]
        CreatedReverse = 7,

        [Obfuscation(Exclude=true)]
        ActivatedReverse = 8,

        [Obfuscation(Exclude=true)]
        NameReverse = 9,

        [Obfuscation(Exclude=true)]
        TypeReverse = 10,
    }
}
