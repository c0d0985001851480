/*
 * Plays back and exports video recorded on a network camera's SD card, with the camera reached by
 * IP address. When the form is shown, it first makes sure the program has a firewall exception. It
 * then checks the camera by ping and an HTTP query, confirms the card holds stamped data, sets the
 * camera clock, loads the time slider, creates an ImageStream and starts a timer. On each timer
 * tick, frames are pulled either for on-screen playback, paced by the gap between queued frame
 * times, or into a media file maker for export. The slider's minimum and maximum show the whole
 * card span, and its segment shows the playback interval stored in the camera.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace SDCardView
{
    public class ArchiveViewForm : Form
    {
        private string ipAddress;
        /// <summary>
        /// Frames fetched during playback. GetFramePlayback needs two entries to measure the gap
        /// between them, so one frame normally stays queued between ticks; the queue is drained
        /// fully once a frame marked last arrives.
        /// </summary>
        private Queue<ImageAndExtras> queueFrames = new Queue<ImageAndExtras>();
        /// <summary>
        /// Created at the end of ArchiveViewForm_Shown, which is also the first place the timer is
        /// started.
        /// </summary>
        private ImageStream imageStream;
        /// <summary>
        /// Step in the three-click range selection; changed only by buttonResetPlaybackSpan_Click.
        /// </summary>
        private SetPlaybackSpanMode mode;
        /// <summary>
        /// Range endpoints captured from the slider and converted to UTC before being sent to the
        /// camera.
        /// </summary>
        private DateTime playbackStart;
        private DateTime playbackEnd;
        /// <summary>
        /// Chooses which handler timerGetFrame_Tick runs: export when true, playback when false.
        /// </summary>
        private bool bExporting;
        /// <summary>
        /// Keeps InitializeNtpTime from reconfiguring the camera more than once per form instance.
        /// </summary>
        private bool ntpTimeInitialized;
        /// <summary>
        /// Non-null while an export is running; buttonExport_Click ignores clicks until
        /// GetFrameExport finishes the file and clears it.
        /// </summary>
        private MediaFileMaker mp4Maker;

        private IContainer components;
        private PictureBox pictureBoxFrame;
        private System.Windows.Forms.Timer timerGetFrame;
        private BC.Controls.TimeSlider timeSliderPlayback;
        private Button buttonPlay;
        private Button buttonPause;
        private Button buttonResetPlaybackSpan;
        private Button buttonResetFullRange;
        private TextBox textBoxStatus;
        private Label lblCurrentTime;
        private Button buttonExport;
        private ToolTip toolTipExport;

        /// <summary>
        /// Only stores the address here; all network work waits for the Shown event.
        /// </summary>
        public ArchiveViewForm(string ipAddress, bool viewAndRecord)
        {
            this.ipAddress = ipAddress;
            InitializeComponent();
        }

        /// <summary>
        /// Returns true only if the address parses, a ping succeeds, and the camera answers the
        /// model query with text beginning "model". Each failure path restores the default cursor,
        /// shows a message and returns false.
        /// </summary>
        private bool TestIPAddress(string ipAddress)
        {
            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
            IPAddress ip;
            try
            {
                ip = IPAddress.Parse(ipAddress);
            }
            catch (Exception)
            {
                System.Windows.Forms.Cursor.Current = Cursors.Default;
                MessageBox.Show("IP Address improperly formatted", "IP Address", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            Ping pingSender = new Ping();

            PingReply reply;
            try
            {
                // Ping with default timeout and payload
                reply = pingSender.Send(ip);
            }
            catch (Exception)
            {
                System.Windows.Forms.Cursor.Current = Cursors.Default;
                MessageBox.Show("Ping Exception!", "Ping", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            if (reply.Status != IPStatus.Success)
            {
                System.Windows.Forms.Cursor.Current = Cursors.Default;
                MessageBox.Show("No device responding from specified address!", "IP Address", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            WebExceptionStatus status;
            // The query's status, not the response text, decides whether credentials are needed.
            string strResponse = CameraCommander.SendCommandToCamera(ipAddress, "get?model=releasename", out status);
            System.Windows.Forms.Cursor.Current = Cursors.Default;
            switch (status)
            {
                case WebExceptionStatus.Success:
                    break;
                // This status is treated as a request for credentials: the user is prompted once,
                // the credentials are stored on CameraCommander for later commands, and the query
                // is retried a single time.
                case WebExceptionStatus.ServerProtocolViolation:
                    AuthenticationForm dlg = new AuthenticationForm();
                    dlg.ShowDialog();

                    CameraCommander.Username = dlg.Username;
                    CameraCommander.Password = dlg.Password;

                    System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
                    strResponse = CameraCommander.SendCommandToCamera(ipAddress, "get?model=releasename", out status);
                    System.Windows.Forms.Cursor.Current = Cursors.Default;
                    if (status != WebExceptionStatus.Success)
                    {
                        MessageBox.Show("Authentication failed!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                    break;

                default:
                    MessageBox.Show("HTTP communication error", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
            }
            // The length test comes first so that Substring cannot throw on a reply shorter than
            // five characters.
            if (strResponse.Length < 5 || strResponse.Substring(0, 5) != "model")
            {
                MessageBox.Show("Camera not responding properly", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }


        // Initialize time in camera
        void InitializeNtpTime(string ipAddress)
        {
            // Both the time server assignment and the clock push happen at most once, even if this
            // method is called again.
            if (!ntpTimeInitialized)
            {
                // Assign the time server IP address
                CameraGatewaySubnetMask timeSrvr = new CameraGatewaySubnetMask(ipAddress);
                timeSrvr.Set();

                // Reset time in camera
                SDRecordPlayback play = new SDRecordPlayback(ipAddress);
                // The camera is set from UTC, so times read back from it are turned into local
                // time only for display.
                play.SetNtpTime(DateTimeUtility.GetNTPFromTime(DateTime.UtcNow));

                ntpTimeInitialized = true;
            }
        }

        private void ArchiveViewForm_Load(object sender, EventArgs e)
        {
            toolTipExport.SetToolTip(buttonExport, "Rather than play, exports the currently selected play range to a file");
        }

        /// <summary>
        /// Runs the startup checks in order: firewall, reachability, card contents, clock, slider,
        /// stream. The first failing check closes the form and returns, so later steps run only
        /// against a reachable camera with data.
        /// </summary>
        private void ArchiveViewForm_Shown(object sender, EventArgs e)
        {
            string exeloc = System.Reflection.Assembly.GetExecutingAssembly().Location;

            try
            {
                // Only a missing or disabled entry triggers authorization; any other status falls
                // through to the IP test.
                switch (FirewallManager.GetProgramStatus(exeloc))
                {
                    case FirewallManager.AuthAppStatus.NotListed:
                    case FirewallManager.AuthAppStatus.ListedButDisabled:
                        // Request authorization for application
                        bool ret = FirewallManager.AuthorizeProgram("SD Card Viewer", exeloc,
                                                                    NetFwTypeLib.NET_FW_SCOPE_.NET_FW_SCOPE_ALL, NetFwTypeLib.NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);
                        if (ret == false)
                        {
                            MessageBox.Show("Failed to create firewall exception. Initial launch of app must be as administrator.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            Close();
                            return;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the firewall calls is shown to the user and ends the form.
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            if (!TestIPAddress(ipAddress))
            {
                Close();
                return;
            }

            // Do we have any data on the card yet?
            SDRecordPlayback play = new SDRecordPlayback(ipAddress);
            NTPTime first, last;
            play.GetStampSpan(out first, out last);
            // The card counts as empty if either end stamp has zero seconds and a zero fraction.
            if ((first.timeSeconds == 0 && first.timeSecFractional == 0) ||
                (last.timeSeconds == 0 && last.timeSecFractional == 0))
            {
                MessageBox.Show("SD Card is empty. Nothing to view.");
                Close();
                return;
            }

            // Setup time display
            InitializeNtpTime(ipAddress);

            // Now initialize the time slider
            RefreshTimeSlider();

            // init stream
            CameraSensorDimensions resolution = new CameraSensorDimensions(ipAddress);
            IPAddress addressCamera = IPAddress.Parse(ipAddress);
            bExporting = false;
            imageStream = new ImageStream(addressCamera, (ushort)resolution.Width, (ushort)resolution.Height);
            // Starting the timer here begins playback at once; the tick handlers stop the timer
            // while they work and restart it themselves.
            timerGetFrame.Start();
        }

        /// <summary>
        /// Reads two ranges from the card: the full stamp span becomes the slider's minimum and
        /// maximum, and the stored playback interval becomes the segment and the start value. NTP
        /// values are converted to local time for the control. Called again whenever the interval
        /// changes so the slider matches the camera.
        /// </summary>
        private void RefreshTimeSlider()
        {
            // Get the start and end playback times from the SD card
            NTPTime timeStart;
            NTPTime timeEnd;

            SDRecordPlayback play = new SDRecordPlayback(ipAddress);
            NTPTime first, last;
            play.GetStampSpan(out first, out last);
            play.GetPlaybackInterval(out timeStart, out timeEnd);

            timeSliderPlayback.SuspendLayout();
            timeSliderPlayback.Minimum = DateTimeUtility.GetTimeFromNTP(first).ToLocalTime();
            timeSliderPlayback.Maximum = DateTimeUtility.GetTimeFromNTP(last).ToLocalTime();
            timeSliderPlayback.SegmentStart = DateTimeUtility.GetTimeFromNTP(timeStart).ToLocalTime();
            timeSliderPlayback.SegmentEnd = DateTimeUtility.GetTimeFromNTP(timeEnd).ToLocalTime();
            timeSliderPlayback.Value = DateTimeUtility.GetTimeFromNTP(timeStart).ToLocalTime();
            // Replaces the one-second tick spacing set in the designer.
            timeSliderPlayback.TickFrequency = new TimeSpan(0, 0, 5);
            timeSliderPlayback.ResumeLayout();
        }

        private void timerGetFrame_Tick(object sender, EventArgs e)
        {
            if (bExporting)
            {
                GetFrameExport();
            }
            else
            {
                GetFramePlayback();
            }
        }

        /// <summary>
        /// Sends one frame to the media file maker on each tick. The timer is stopped first and
        /// restarted only when more frames remain, so frames are handled one at a time. Moving
        /// SegmentStart to each frame's time makes the remaining range shrink on the slider as
        /// export advances.
        /// </summary>
        private void GetFrameExport()
        {
            timerGetFrame.Stop();

            // Check for more frames
            Bitmap image;
            DateTime frameTime;
            bool bAtEnd = imageStream.GetNext(false, out image, out frameTime, mp4Maker);
            timeSliderPlayback.SuspendLayout();
            timeSliderPlayback.Value = frameTime.ToLocalTime();
            timeSliderPlayback.SegmentStart = frameTime.ToLocalTime();
            timeSliderPlayback.ResumeLayout();

            // At the end the file is written and export state is cleared. The timer is stopped at
            // this point, so EnableButtons enables Play and disables Pause.
            if (bAtEnd)
            {
                mp4Maker.GenerateIsoMP4File();
                mp4Maker = null;
                bExporting = false;
                textBoxStatus.Text = string.Empty;
                textBoxStatus.Visible = false;
                EnableButtons(true);
            }
            else
            {
                timerGetFrame.Start();
            }
        }

        /// <summary>
        /// Fetches one frame per tick and queues it with its time. If GetNext gives no time
        /// (DateTime.MinValue), the frame reuses the newest queued time, or the slider minimum in
        /// UTC if the queue is empty. The first call only queues a frame and restarts the timer,
        /// because pacing needs two frames.
        /// </summary>
        private void GetFramePlayback()
        {
            timerGetFrame.Stop();

            // Check for more frames
            Bitmap image;
            DateTime frameTime;
            bool bAtEnd = imageStream.GetNext(true, out image, out frameTime, null);
            if (frameTime == DateTime.MinValue)     // not an image
            {
                // Get last time stamped on an image, or current time out of slider
                ImageAndExtras[] images = queueFrames.ToArray();
                if (images.Length > 0)
                {
                    frameTime = images[images.Length - 1].TheTime;
                }
                else
                {
                    frameTime = timeSliderPlayback.Minimum.ToUniversalTime();
                }
            }

            // Add it to the queue
            queueFrames.Enqueue(new ImageAndExtras(image, frameTime, bAtEnd));

            if (queueFrames.Count < 2)
            {
                timerGetFrame.Start();
                return;
            }

            // we have at least two images and metadata in the queue...find first two
            int index = 0;
            ImageAndExtras first = null;
            ImageAndExtras second = null;
            bool bLast = false;
            // Walks the whole queue to find the first two entries and to learn whether any entry
            // carries the end flag.
            foreach (ImageAndExtras elem in queueFrames)
            {
                switch (index)
                {
                    case 0:
                        first = elem;
                        break;
                    case 1:
                        second = elem;
                        break;
                }

                if (elem.IsLast)
                {
                    bLast = true;
                }

                ++index;
            }

            // Subtract the playback times to get the delay...
            TimeSpan delay = second.TheTime - first.TheTime;

            // Now dequeue each item up to the second item, displaying them, and pause to keep real time display
            // unless at end of video
            for (bool bContinue = true; bLast ? queueFrames.Count > 0 : bContinue; bContinue = false)
            {
                ImageAndExtras item = queueFrames.Dequeue();
                timeSliderPlayback.SuspendLayout();
                timeSliderPlayback.Value = item.TheTime.ToLocalTime();
                timeSliderPlayback.SegmentStart = item.TheTime.ToLocalTime();
                timeSliderPlayback.ResumeLayout();
                pictureBoxFrame.Image = item.TheImage;
                pictureBoxFrame.Show();

                // Delay by the difference in time. Don't delay if it's too big.
                int delayms = 0;
                // Only gaps above 0 and under 6000 ms are honoured, less 50 ms. Example: 200 ms
                // sleeps 150, 30 ms sleeps 0, and 7000 ms sleeps 0.
                if (delay.TotalMilliseconds > 0 && delay.TotalMilliseconds < 6000)   // six seconds
                {
                    delayms = (int)delay.TotalMilliseconds;
                    delayms = (delayms < 50) ? 0 : delayms - 50;
                }
                Thread.Sleep(delayms);
            }

            // After the last frame the timer stays stopped, so refreshing the buttons enables Play
            // and disables Pause.
            if (!bLast)
            {
                timerGetFrame.Start();
            }
            else
            {
                RefreshPlayPauseButtons();
            }
        }

        private void buttonPlay_Click(object sender, EventArgs e)
        {
            // The timer is started before the refresh so the buttons reflect its new Enabled
            // state.
            timerGetFrame.Start();
            RefreshPlayPauseButtons();
        }

        private void buttonPause_Click(object sender, EventArgs e)
        {
            timerGetFrame.Stop();
            RefreshPlayPauseButtons();
        }

        /// <summary>
        /// When enabling, Play and Pause follow the timer state just as in RefreshPlayPauseButtons;
        /// when disabling, every control button is turned off regardless of that state.
        /// </summary>
        private void EnableButtons(bool bEnable)
        {
            buttonPlay.Enabled = bEnable ? !timerGetFrame.Enabled : false;
            buttonPause.Enabled = bEnable ? timerGetFrame.Enabled : false;
            buttonExport.Enabled = bEnable;
            buttonResetFullRange.Enabled = bEnable;
            buttonResetPlaybackSpan.Enabled = bEnable;
        }

        private void RefreshPlayPauseButtons()
        {
            buttonPlay.Enabled = !timerGetFrame.Enabled;
            buttonPause.Enabled = timerGetFrame.Enabled;
        }

        /// <summary>
        /// Each click advances one step: the first shows instructions, the second records the start
        /// from the slider, and the third records the end, writes the interval to the camera,
        /// reloads the slider and returns to Nothing. Slider values are local time and are
        /// converted to UTC before the NTP conversion.
        /// </summary>
        private void buttonResetPlaybackSpan_Click(object sender, EventArgs e)
        {
            switch (mode)
            {
                case SetPlaybackSpanMode.Nothing:
                    mode = SetPlaybackSpanMode.SelectStart;
                    textBoxStatus.Visible = true;
                    textBoxStatus.Text = "Select starting time for playback and click the 'Set playback range' button";
                    break;

                case SetPlaybackSpanMode.SelectStart:
                    playbackStart = timeSliderPlayback.Value.ToUniversalTime();
                    mode = SetPlaybackSpanMode.SelectEnd;
                    textBoxStatus.Text = "Select end time for playback and click the 'Set playback range' button";
                    break;

                case SetPlaybackSpanMode.SelectEnd:
                    playbackEnd = timeSliderPlayback.Value.ToUniversalTime();
                    SDRecordPlayback play = new SDRecordPlayback(ipAddress);
                    play.SetPlaybackInterval(DateTimeUtility.GetNTPFromTime(playbackStart), DateTimeUtility.GetNTPFromTime(playbackEnd));
                    RefreshTimeSlider();
                    mode = SetPlaybackSpanMode.Nothing;
                    textBoxStatus.Text = string.Empty;
                    textBoxStatus.Visible = false;
                    break;

                default:
                    // Reached only if mode holds a value outside the three handled steps.
                    throw new Exception("Unexpected SetPlaybackSpanMode state");
            }
        }

        /// <summary>
        /// Copies the card's full stamp span into the camera's playback interval, then reloads the
        /// slider to show it.
        /// </summary>
        private void buttonResetFullRange_Click(object sender, EventArgs e)
        {
            SDRecordPlayback play = new SDRecordPlayback(ipAddress);
            NTPTime first, last;
            play.GetStampSpan(out first, out last);
            play.SetPlaybackInterval(first, last);
            RefreshTimeSlider();
        }

        private void timeSliderPlayback_ValueChanged(object sender, EventArgs e)
        {
            // Uses the same pattern as the slider's CustomFormat, so the label and the slider
            // labels match.
            lblCurrentTime.Text = timeSliderPlayback.Value.ToString("MM/dd/yy hh:mm:ss tt");
        }

        /// <summary>
        /// Starts an export only when none is running and the user confirms a file name. The stream
        /// request is made before the timer starts, so it is in place before the first export
        /// GetNext call. The buttons are disabled for the duration, and GetFrameExport re-enables
        /// them when the file is done.
        /// </summary>
        private void buttonExport_Click(object sender, EventArgs e)
        {
            if (mp4Maker == null)
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Title = "SD Card Export Filename";
                dlg.Filter = "AVI files (*.avi)|*.avi|All files (*.*)|*.*";
                dlg.FileName = "SDCardVideoExport";
                dlg.DefaultExt = "avi";
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                dlg.OverwritePrompt = true;
                dlg.CheckPathExists = true;
                dlg.AddExtension = true;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // Once the maker exists and bExporting is set, every tick goes to
                    // GetFrameExport instead of playback.
                    mp4Maker = new MediaFileMakerFFmpeg(dlg.FileName, new TimeSpan(0, 0, 5), true);
                    imageStream.RequestIFrameNext();
                    bExporting = true;
                    textBoxStatus.Text = "Exporting selected play range of SD Card data. Please wait...";
                    textBoxStatus.Visible = true;
                    EnableButtons(false);
                    timerGetFrame.Start();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. The timer interval is 1 ms, and the slider's design-time dates are
        /// replaced by RefreshTimeSlider once the camera has been queried.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ArchiveViewForm));
            this.pictureBoxFrame = new PictureBox();
            this.timerGetFrame = new System.Windows.Forms.Timer(this.components);
            this.buttonPlay = new Button();
            this.buttonPause = new Button();
            this.buttonResetPlaybackSpan = new Button();
            this.timeSliderPlayback = new BC.Controls.TimeSlider();
            this.buttonResetFullRange = new Button();
            this.textBoxStatus = new TextBox();
            this.lblCurrentTime = new Label();
            this.buttonExport = new Button();
            this.toolTipExport = new ToolTip(this.components);
            ((ISupportInitialize)(this.pictureBoxFrame)).BeginInit();
            ((ISupportInitialize)(this.timeSliderPlayback)).BeginInit();
            this.SuspendLayout();
            //
            // pictureBoxFrame
            //
            this.pictureBoxFrame.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pictureBoxFrame.Location = new Point(26, 23);
            this.pictureBoxFrame.Margin = new Padding(2);
            this.pictureBoxFrame.Name = "pictureBoxFrame";
            this.pictureBoxFrame.Size = new Size(554, 374);
            this.pictureBoxFrame.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pictureBoxFrame.TabIndex = 0;
            this.pictureBoxFrame.TabStop = false;
            //
            // timerGetFrame
            //
            this.timerGetFrame.Interval = 1;
            this.timerGetFrame.Tick += new EventHandler(this.timerGetFrame_Tick);
            //
            // buttonPlay
            //
            this.buttonPlay.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonPlay.Image = (Image)resources.GetObject("buttonPlay.Image");
            this.buttonPlay.Location = new Point(215, 518);
            this.buttonPlay.Margin = new Padding(2);
            this.buttonPlay.Name = "buttonPlay";
            this.buttonPlay.Size = new Size(40, 23);
            this.buttonPlay.TabIndex = 2;
            this.buttonPlay.UseVisualStyleBackColor = true;
            this.buttonPlay.Click += new EventHandler(this.buttonPlay_Click);
            //
            // buttonPause
            //
            this.buttonPause.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonPause.Image = (Image)resources.GetObject("buttonPause.Image");
            this.buttonPause.Location = new Point(260, 518);
            this.buttonPause.Margin = new Padding(2);
            this.buttonPause.Name = "buttonPause";
            this.buttonPause.Size = new Size(50, 23);
            this.buttonPause.TabIndex = 3;
            this.buttonPause.UseVisualStyleBackColor = true;
            this.buttonPause.Click += new EventHandler(this.buttonPause_Click);
            //
            // buttonResetPlaybackSpan
            //
            this.buttonResetPlaybackSpan.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonResetPlaybackSpan.Location = new Point(487, 518);
            this.buttonResetPlaybackSpan.Margin = new Padding(2);
            this.buttonResetPlaybackSpan.Name = "buttonResetPlaybackSpan";
            this.buttonResetPlaybackSpan.Size = new Size(107, 23);
            this.buttonResetPlaybackSpan.TabIndex = 4;
            this.buttonResetPlaybackSpan.Text = "Set playback range";
            this.buttonResetPlaybackSpan.UseVisualStyleBackColor = true;
            this.buttonResetPlaybackSpan.Click += new EventHandler(this.buttonResetPlaybackSpan_Click);
            //
            // timeSliderPlayback
            //
            this.timeSliderPlayback.AllowSlidingMaximum = false;
            this.timeSliderPlayback.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.timeSliderPlayback.CustomFormat = "MM/dd/yy hh:mm:ss tt";
            this.timeSliderPlayback.Format = default(BC.Controls.DateFormatEnum);
            this.timeSliderPlayback.LargeChange = TimeSpan.Parse("01:00:00");
            this.timeSliderPlayback.Location = new Point(26, 411);
            this.timeSliderPlayback.Margin = new Padding(2);
            this.timeSliderPlayback.Maximum = new DateTime(2014, 6, 10, 16, 5, 43, 879);
            this.timeSliderPlayback.Minimum = new DateTime(2013, 6, 14, 16, 45, 29, 29);
            this.timeSliderPlayback.Name = "timeSliderPlayback";
            this.timeSliderPlayback.SegmentColor = Color.FromArgb(127, 0, 255, 127);
            this.timeSliderPlayback.SegmentEnd = new DateTime(0L);
            this.timeSliderPlayback.SegmentStart = new DateTime(0L);
            this.timeSliderPlayback.ShowLabelsAsDuration = false;
            this.timeSliderPlayback.ShowMaximumLabel = true;
            this.timeSliderPlayback.ShowMinimumLabel = true;
            this.timeSliderPlayback.ShowSegment = true;
            this.timeSliderPlayback.ShowValueLabel = false;
            this.timeSliderPlayback.Size = new Size(554, 45);
            this.timeSliderPlayback.SmallChange = TimeSpan.Parse("00:00:10");
            this.timeSliderPlayback.TabIndex = 1;
            this.timeSliderPlayback.TickFrequency = TimeSpan.Parse("00:00:01");
            this.timeSliderPlayback.Value = new DateTime(2013, 6, 14, 16, 45, 29, 29);
            this.timeSliderPlayback.ValueChanged += new EventHandler(this.timeSliderPlayback_ValueChanged);
            //
            // buttonResetFullRange
            //
            this.buttonResetFullRange.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonResetFullRange.Location = new Point(331, 518);
            this.buttonResetFullRange.Margin = new Padding(2);
            this.buttonResetFullRange.Name = "buttonResetFullRange";
            this.buttonResetFullRange.Size = new Size(143, 23);
            this.buttonResetFullRange.TabIndex = 5;
            this.buttonResetFullRange.Text = "Set play range to full span";
            this.buttonResetFullRange.UseVisualStyleBackColor = true;
            this.buttonResetFullRange.Click += new EventHandler(this.buttonResetFullRange_Click);
            //
            // textBoxStatus
            //
            this.textBoxStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.textBoxStatus.Font = new Font("Microsoft Sans Serif", 7.2F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.textBoxStatus.Location = new Point(26, 479);
            this.textBoxStatus.Margin = new Padding(2);
            this.textBoxStatus.Multiline = true;
            this.textBoxStatus.Name = "textBoxStatus";
            this.textBoxStatus.ReadOnly = true;
            this.textBoxStatus.Size = new Size(176, 60);
            this.textBoxStatus.TabIndex = 6;
            this.textBoxStatus.Visible = false;
            //
            // lblCurrentTime
            //
            this.lblCurrentTime.Anchor = AnchorStyles.Bottom;
            this.lblCurrentTime.AutoSize = true;
            this.lblCurrentTime.Location = new Point(265, 459);
            this.lblCurrentTime.Margin = new Padding(2, 0, 2, 0);
            this.lblCurrentTime.Name = "lblCurrentTime";
            this.lblCurrentTime.Size = new Size(0, 13);
            this.lblCurrentTime.TabIndex = 7;
            //
            // buttonExport
            //
            this.buttonExport.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonExport.Location = new Point(215, 488);
            this.buttonExport.Margin = new Padding(2);
            this.buttonExport.Name = "buttonExport";
            this.buttonExport.Size = new Size(95, 25);
            this.buttonExport.TabIndex = 8;
            this.buttonExport.Text = "Export play range";
            this.buttonExport.UseVisualStyleBackColor = true;
            this.buttonExport.Click += new EventHandler(this.buttonExport_Click);
            //
            // ArchiveViewForm
            //
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(608, 548);
            this.Controls.Add(this.buttonExport);
            this.Controls.Add(this.lblCurrentTime);
            this.Controls.Add(this.textBoxStatus);
            this.Controls.Add(this.buttonResetFullRange);
            this.Controls.Add(this.buttonResetPlaybackSpan);
            this.Controls.Add(this.buttonPause);
            this.Controls.Add(this.buttonPlay);
            this.Controls.Add(this.timeSliderPlayback);
            this.Controls.Add(this.pictureBoxFrame);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Margin = new Padding(2);
            this.Name = "ArchiveViewForm";
            this.Text = "SD Card Archive Playback";
            this.Load += new EventHandler(this.ArchiveViewForm_Load);
            this.Shown += new EventHandler(this.ArchiveViewForm_Shown);
            ((ISupportInitialize)(this.pictureBoxFrame)).EndInit();
            ((ISupportInitialize)(this.timeSliderPlayback)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    /// <summary>
    /// Read-only bundle of a decoded frame, its UTC time and the end flag from GetNext, queued by
    /// GetFramePlayback so frames can be paced and shown in order.
    /// </summary>
    class ImageAndExtras
    {
        private Bitmap image;
        private DateTime tm;
        /// <summary>
        /// Set when GetNext reported the end of the range; GetFramePlayback uses it to drain the
        /// queue and stop.
        /// </summary>
        private bool bIsLast;
        public Bitmap TheImage
        {
            get
            {
                return image;
            }
        }

        public DateTime TheTime
        {
            get
            {
                return tm;
            }
        }

        public bool IsLast
        {
            get
            {
                return bIsLast;
            }
        }

        public ImageAndExtras(Bitmap image, DateTime tm, bool bIsLast)
        {
            this.image = image;
            this.tm = tm;
            this.bIsLast = bIsLast;
        }
    }
}
