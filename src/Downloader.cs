namespace Restreamer
{
    /// <summary>
    /// One source being restreamed: StreamsPage starts and stops it and shows its status text.
    /// </summary>
    interface Downloader
    {
        void Start();
        void Stop();
        string GetStatus();
    }
}
