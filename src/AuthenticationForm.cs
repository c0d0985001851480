using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SDCardView
{
    /// <summary>
    /// Asks for the user name and password of a camera that wants credentials. The caller shows it
    /// with ShowDialog and then reads Username and Password.
    /// </summary>
    public class AuthenticationForm : Form
    {
        private IContainer components;
        private Label labelUsername;
        private TextBox textBoxUsername;
        private Label labelPassword;
        private TextBox textBoxPassword;
        private Button buttonOK;
        private Button buttonCancel;

        public AuthenticationForm()
        {
            InitializeComponent();
        }

        public string Username
        {
            get
            {
                return textBoxUsername.Text;
            }
        }

        public string Password
        {
            get
            {
                return textBoxPassword.Text;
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

        private void InitializeComponent()
        {
            this.components = new Container();
            this.labelUsername = new Label();
            this.textBoxUsername = new TextBox();
            this.labelPassword = new Label();
            this.textBoxPassword = new TextBox();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.SuspendLayout();
            //
            // labelUsername
            //
            this.labelUsername.AutoSize = true;
            this.labelUsername.Location = new Point(12, 15);
            this.labelUsername.Name = "labelUsername";
            this.labelUsername.Size = new Size(61, 13);
            this.labelUsername.TabIndex = 0;
            this.labelUsername.Text = "User name:";
            //
            // textBoxUsername
            //
            this.textBoxUsername.Location = new Point(82, 12);
            this.textBoxUsername.Name = "textBoxUsername";
            this.textBoxUsername.Size = new Size(170, 20);
            this.textBoxUsername.TabIndex = 1;
            //
            // labelPassword
            //
            this.labelPassword.AutoSize = true;
            this.labelPassword.Location = new Point(12, 41);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Size = new Size(56, 13);
            this.labelPassword.TabIndex = 2;
            this.labelPassword.Text = "Password:";
            //
            // textBoxPassword
            //
            this.textBoxPassword.Location = new Point(82, 38);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.PasswordChar = '*';
            this.textBoxPassword.Size = new Size(170, 20);
            this.textBoxPassword.TabIndex = 3;
            //
            // buttonOK
            //
            this.buttonOK.DialogResult = DialogResult.OK;
            this.buttonOK.Location = new Point(96, 72);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(75, 23);
            this.buttonOK.TabIndex = 4;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            //
            // buttonCancel
            //
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(177, 72);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.TabIndex = 5;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            //
            // AuthenticationForm
            //
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(264, 107);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.textBoxPassword);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.textBoxUsername);
            this.Controls.Add(this.labelUsername);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AuthenticationForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Camera Authentication";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
