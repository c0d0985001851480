/*
 * Starts the viewer: the camera's address is the first argument, and a second argument
 * "showerrors" makes ImageStream draw its error messages on the frames it cannot show.
 */
using System;
using System.Windows.Forms;

namespace SDCardView
{
    static class Program
    {
        public static bool bShowErrors;

        [STAThread]
        static void Main(string[] args)
        {
            // With no address the form's own address check reports it.
            string address = args.Length > 0 ? args[0] : string.Empty;
            bShowErrors = args.Length > 1 && args[1] == "showerrors";

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ArchiveViewForm(address, false));
        }
    }
}
