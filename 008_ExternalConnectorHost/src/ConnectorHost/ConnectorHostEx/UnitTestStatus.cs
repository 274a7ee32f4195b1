namespace CyviRel.ExternalConnectorHost
{
    /// <summary>
    /// Status flags for the unit tests
    /// </summary>
    public static class UnitTestStatus
    {
        public static bool Testing { get; private set; }

        public static bool NotTesting { get { return !Testing; } }

        /// <summary>
        /// One-way switch, since nothing in this class resets Testing. From then on,
        /// ProviderErrorReporting.Report throws instead of logging.
        /// </summary>
        public static void SetUnitTesting()
        {
            Testing = true;
        }
    }
}
