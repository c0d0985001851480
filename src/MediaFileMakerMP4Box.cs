/*
 * Builds the final MP4 by running MP4Box on the intermediate video kept by the base
 * MediaFileMaker. The frame rate is computed first. MP4Box is then started with no window and
 * awaited. A failure to start it becomes a message naming the working directory.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SDCardView
{
    class MediaFileMakerMP4Box : MediaFileMaker
    {
        public MediaFileMakerMP4Box(string fileName, TimeSpan maxSpan, bool bH264) : base(fileName, maxSpan, bH264)
        {
        }

        public override void GenerateIsoMP4File()
        {
            double fps = ValidateTimestampsAndComputeFPS();
            string inputVideo = fsIntermediateVideo.Name;

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName =  @"MP4Box.exe";
            // The rate is written with three decimals, so 29.97 becomes 29.970. Both paths are
            // quoted so that spaces in them survive.
            info.Arguments = string.Format(" -fps {0} -add \"{1}\" \"{2}\"", fps.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), inputVideo, isoFileName);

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
                    string errMsg = string.Format("MP4Box.exe and/or libgpac.dll are/is missing from the path: '{0}'. Make sure these files aren't misplaced.", Directory.GetCurrentDirectory());
                    // The intermediate stream is closed before throwing, so it is not left open
                    // when generation stops.
                    fsIntermediateVideo.Close();
                    throw new Exception(errMsg);
                }
            }
        }
    }
}
