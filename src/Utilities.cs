/*
 * Register selectors passed to the cal pot calls, plus inclusive range checks that return true
 * when the value lies between min and max, both ends included.
 */
namespace CalibrationCommon
{
    static class Utilities
    {
        public const uint WIPER_ARM = 0xFFFFFFFF;
        public const uint USER_CAL_REG = 0x00000000;
        public const uint FACTORY_CAL_REG = 0x00000001;
        public const uint WIPER_CACHE = 0x00000002;

        public static bool InRange(this double value, double min, double max)
        {
            return (value >= min && value <= max);
        }

        public static bool InRange(this float value, double min, double max)
        {
            return (value >= min && value <= max);
        }
    }
}
