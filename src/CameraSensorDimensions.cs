/*
 * Reads the camera's sensor window (left, top, width, height) once, at construction, with four
 * separate get requests, and exposes the values read-only. Any value whose request fails or whose
 * reply has no digits is int.MinValue, so callers must check each one before use.
 */
namespace SDCardView
{
    class CameraSensorDimensions
    {
        protected int left;
        protected int top;
        protected int width;
        protected int height;

        public int Left { get { return left; } }
        public int Top { get { return top; } }
        public int Width { get { return width; } }
        public int Height { get { return height; } }

        public CameraSensorDimensions(string ipAddress)
        {
            left = CameraCommander.GetIntValue(CameraCommander.SendCommandToCamera(ipAddress, "get?sensorleft"));
            top = CameraCommander.GetIntValue(CameraCommander.SendCommandToCamera(ipAddress, "get?sensortop"));
            width = CameraCommander.GetIntValue(CameraCommander.SendCommandToCamera(ipAddress, "get?sensorwidth"));
            height = CameraCommander.GetIntValue(CameraCommander.SendCommandToCamera(ipAddress, "get?sensorheight"));
        }


    }
}
