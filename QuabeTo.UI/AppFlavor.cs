/*
 * Holds the edition switches: expert mode can be on only while SupportsExpertMode is true, and
 * since that is false, RuntimeExpertEnabled stays false and IsBasic stays true.
 */
namespace QuabeTo.UI
{
    public static class AppFlavor
    {
        public static bool SupportsExpertMode => false;

        public static bool RuntimeExpertEnabled
        {
            get => SupportsExpertMode && _runtimeExpertEnabled;
            set => _runtimeExpertEnabled = SupportsExpertMode && value;
        }
        public static bool IsBasic => !RuntimeExpertEnabled;
        public static bool IsExpert => RuntimeExpertEnabled;
        public static string ProductName => "PPO Basic";

        private static bool _runtimeExpertEnabled = SupportsExpertMode;
    }
}
