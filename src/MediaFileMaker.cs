/*
 * Collects the frames of an export: their encoded bytes go to an intermediate file in the
 * temporary folder and their stamps are kept, so that a subclass can write the final video file
 * at the frame rate that the stamps give.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SDCardView
{
    abstract class MediaFileMaker
    {
        protected string isoFileName;
        protected FileStream fsIntermediateVideo;
        protected TimeSpan maxSpan;
        protected List<DateTime> frameTimestamps = new List<DateTime>();

        /// <summary>
        /// The intermediate file's ending (.h264 or .mjpg) tells the tools its format.
        /// </summary>
        public MediaFileMaker(string fileName, TimeSpan maxSpan, bool bH264)
        {
            isoFileName = fileName;
            this.maxSpan = maxSpan;
            string intermediateName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + (bH264 ? ".h264" : ".mjpg"));
            fsIntermediateVideo = new FileStream(intermediateName, FileMode.CreateNew);
        }

        public Stream TheStream
        {
            get { return fsIntermediateVideo; }
        }

        public void AddFrameTimestamp(DateTime frameTime)
        {
            frameTimestamps.Add(frameTime);
        }

        /// <summary>
        /// Closes the intermediate file and returns the frame rate: the number of intervals
        /// between consecutive stamped frames that are above zero and at most maxSpan, over their
        /// total seconds. Frames without a stamp (MinValue) are left out.
        /// </summary>
        protected double ValidateTimestampsAndComputeFPS()
        {
            fsIntermediateVideo.Close();
            List<DateTime> stamps = frameTimestamps.Where(t => t != DateTime.MinValue).ToList();
            int intervals = 0;
            double seconds = 0;
            for (int i = 1; i < stamps.Count; ++i)
            {
                TimeSpan interval = stamps[i] - stamps[i - 1];
                if (interval > TimeSpan.Zero && interval <= maxSpan)
                {
                    ++intervals;
                    seconds += interval.TotalSeconds;
                }
            }
            if (intervals == 0)
            {
                throw new Exception("No frame rate could be found from the frame timestamps");
            }
            return intervals / seconds;
        }

        public abstract void GenerateIsoMP4File();
    }
}
