namespace ZenriLio.Core
{
    public class FenmetixCore
    {
        public static FenmetixCore Singleton { get; } = new();
        public FenmetixSettings Settings { get; }
        public FenmetixHttpClient HttpClient { get; }

        private FenmetixCore()
        {
            Settings = new FenmetixSettings();
            HttpClient = new FenmetixHttpClient(this);
        }
    }
}
