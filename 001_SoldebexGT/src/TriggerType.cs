/*
 * Enumerates trigger kinds; NONE is -1, so the default value 0 is ON_ANSWER.
 */
namespace Soldebex.GT
{
    public enum TriggerType
    {
        NONE = -1,
        ON_ANSWER = 0,
        ON_VALIDATION = 1,
        ON_INVALIDATION = 2,
        ON_ALL_ANSWER = 3,
        ON_ALL_VALIDATION = 4,
        ON_ALL_INVALIDATION = 5
    }
}
