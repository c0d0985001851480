/*
 * Holds the codec choice (H.264 rather than JPEG) and the resolution choice (full or half) for an
 * ImageStream, which requests a new I-frame whenever either changes through its properties.
 */
namespace SDCardView
{
    class CodingAndResolution
    {
        private bool bMPEG4;
        private bool bIsFullRes;

        public bool IsMPEG4 { get { return bMPEG4; } set { bMPEG4 = value; } }
        public bool IsFullRes { get { return bIsFullRes; } set { bIsFullRes = value; } }

        public CodingAndResolution(bool bMPEG4, bool bIsFullRes)
        {
            this.bMPEG4 = bMPEG4;
            this.bIsFullRes = bIsFullRes;
        }
    }
}
