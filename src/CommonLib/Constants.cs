namespace CommonLib
{
    public static class Constants
    {
        /// <summary>How many times a failed step is tried.</summary>
        public const int RESTART_COUNT = 3;
    }
}
