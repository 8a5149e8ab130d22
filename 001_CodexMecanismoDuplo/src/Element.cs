/*
 * Defines five element kinds, each pinned to an explicit integer from zero to four.
 */
namespace CodexMecanismoDuplo
{
    internal enum Element
    {
        Fire = 0,
        Frost = 1,
        Electric = 2,
        Ethereal = 3,
        Decay = 4,
    }
}
