/*
 * Re-encodes the intermediate video kept by the base MediaFileMaker into the final MP4 by running
 * ffmpeg. The frame rate is computed first. ffmpeg is then started with no window and awaited. A
 * failure to start it becomes a message naming the working directory.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SDCardView
{
    class MediaFileMakerFFmpeg : MediaFileMaker
    {
        public MediaFileMakerFFmpeg(string fileName, TimeSpan maxSpan, bool bH264) : base(fileName, maxSpan, bH264)
        {
        }

        public override void GenerateIsoMP4File()
        {
            double fps = ValidateTimestampsAndComputeFPS();
            string inputVideo = fsIntermediateVideo.Name;

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName =  @"ffmpeg.exe";
            // Placing -r before -i sets the rate for the input stream. Ultrafast with crf 18
            // trades file size for speed, yuv420p gives the widely supported pixel format, and -y
            // overwrites an existing output file.
            info.Arguments = string.Format(" -r {0} -i \"{1}\" -preset ultrafast -crf 18 -pix_fmt yuv420p -y \"{2}\"", fps.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), inputVideo, isoFileName);

            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            try
            {
                using (Process proc = Process.Start(info))
                {
                    // Blocking here means the tool has exited before the method returns.
                    proc.WaitForExit();
                }
            }
            catch (Exception e)
            {
                if (e is InvalidOperationException || e is FileNotFoundException || e is System.ComponentModel.Win32Exception)
                {
                    string errMsg = string.Format("ffmpeg.exe and/or ffmpeg dlls are/is missing from the path: '{0}'. Make sure these files aren't misplaced.", Directory.GetCurrentDirectory());
                    // The intermediate stream is closed before throwing, so it is not left open
                    // when generation stops.
                    fsIntermediateVideo.Close();
                    throw new Exception(errMsg);
                }
            }
        }
    }
}
