using System.Net;

namespace SDCardView
{
    class CameraGatewaySubnetMask
    {
        protected string ipAddress;

        public CameraGatewaySubnetMask(string ipAddress)
        {
            this.ipAddress = ipAddress;
        }

        public bool Set()
        {
            IPAddress ip = IPAddress.Parse(ipAddress);
            byte[] addr = ip.GetAddressBytes();
            addr[3] = 1;
            IPAddress gw = new IPAddress(addr);
 
            string gwCommand = string.Format("set?gateway={0}", gw.ToString());
            string nmCommand = "set?subnetmask=255.255.255.0";

            CameraCommander.SendCommandToCamera(ipAddress, gwCommand);
            CameraCommander.SendCommandToCamera(ipAddress, nmCommand);

            // Returns true whatever the camera replied, since both reply strings are discarded.
            return true;
        }
    }
}
