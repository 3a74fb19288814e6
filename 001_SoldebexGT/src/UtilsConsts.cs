/*
 * Defines two integer constants: 60, and 3600 computed as 60 times 60.
 */
namespace Soldebex.GT
{
    public sealed class UtilsConsts
    {
        #region Métier

        public const int MINUTES_IN_SECONDS = 60;
        public const int HOUR_IN_SECONDS = MINUTES_IN_SECONDS * 60;

        #endregion
    }
}
