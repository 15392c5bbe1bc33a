/*
 * Declares two small option enums, one for swing effects and one for throw style.
 */
namespace Mjolnir
{
    internal enum SwingEffectsMode
    {
        Weapon,
        None,
        Sledgehammer,
    }

    internal enum ThrowStyle
    {
        Tumble,
        HeadFirst,
    }
}
