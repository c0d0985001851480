/*
 * Holds an NTP timestamp as whole seconds since 1900 plus a fraction of a second. ToString writes
 * the seconds alone when the fraction is zero, so (5, 0) gives "5" and (5, 3) gives "5.3".
 */
using System.Linq;
using System.Text;

namespace SDCardView
{
    struct NTPTime
    {
        public uint timeSeconds;
        public uint timeSecFractional;

        public NTPTime(uint timeSeconds, uint timeSecFractional)
        {
            this.timeSeconds = timeSeconds;
            this.timeSecFractional = timeSecFractional;
        }

        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            str.Append(timeSeconds.ToString());
            if (timeSecFractional != 0)
            {
                str.Append(".");
                str.Append(timeSecFractional.ToString());
            }
            return str.ToString();
        }
    }
}
