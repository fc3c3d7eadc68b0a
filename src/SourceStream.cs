/*
 * Holds one source's URL, target and bitrate as public fields set by the constructor.
 */
namespace Restreamer
{
    public class SourceStream
    {
        public string url;
        public string target;
        public int bitrate;

        public SourceStream(string url, string target, int bitrate)
        {
            this.url = url;
            this.target = target;
            this.bitrate = bitrate;
        }
    }
}
