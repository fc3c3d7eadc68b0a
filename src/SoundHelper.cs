/*
 * Plays "disconnected.wav" from the application folder when it exists and logs the outcome either
 * way; the private constructor makes the class usable only through its static method.
 */
using System;

namespace Restreamer
{
    public class SoundHelper
    {
        private SoundHelper()
        {
        }

        static public void Disconnected()
        {
            string path = AppContext.BaseDirectory;
            if (!path.EndsWith("\\"))
                path += "\\";

            String disconnectedSound = path + "disconnected.wav";

            if (System.IO.File.Exists(disconnectedSound))
            {
                Logger.Debug("SoundHelper.Disconnected(" + disconnectedSound + ")");
                System.Media.SoundPlayer player = new System.Media.SoundPlayer(disconnectedSound);
                // Play does not wait for the sound to finish, so the caller is not blocked.
                player.Play();
            }
            else
            {
                Logger.Debug("SoundHelper.Disconnected(" + disconnectedSound + " not found)");
            }
        }
    }
}
