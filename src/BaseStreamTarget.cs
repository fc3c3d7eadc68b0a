using System.IO;

namespace Restreamer
{
    /// <summary>
    /// A place the Segmenter publishes a stream's segments and live playlist to: a folder, an SFTP
    /// server or an FTP server.
    /// </summary>
    public interface BaseStreamTarget
    {
        bool Start(string streamID, out string reason);
        int PublishM3U8(string m3u8Filename, string m3u8);
        Stream StartPublishFile(string filename, string relative);
        int PublishFile(string filename, string relative);
        int PublishSegment(string filename);
        void ExpireSegment(string filename);
        bool Stop();
        string GetM3U8Path();
        bool AlreadyHasPlayer();
    }
}
