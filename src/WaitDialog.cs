/*
 * Modal wait form that stays open until the external application broadcasts a window message or
 * the user clicks Cancel, and records which of the two closed it. The message id comes from
 * RegisterWindowMessage on a fixed string, which returns the same id to every process registering
 * that string, so both sides agree on it. WndProc watches for that id and calls OnOkay. Callers
 * show the form with ShowDialog and then read WasOK or WasCancel.
 */
namespace AddTorbeRioMusic
{
    // Specify the namespace imports.
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.InteropServices;   // Required for DLL access functions.
    using System.Windows.Forms;

    /// <summary>
    /// Plug-in modal "cancel dialog" written for Vegas, that lets
    /// the user know they need to close SFP in order to continue
    /// with Vegas.
    /// </summary>
    public class WaitDialog : Form
    {
        // This results in RegisterWindowMessage, below, getting the id of an existing message rather than
        // registering a new one. This message is registered by SonicfirePro.exe.
        private static String sMsgStr = "SFP: Close Vegas dialog";
        /// <summary>
        /// Static readonly, so the id is looked up once, when the class is first used.
        /// </summary>
        private static readonly uint uiMsg = RegisterWindowMessage(sMsgStr);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint RegisterWindowMessage(string lpString);

        // Keep track of whether user clicked Cancel or OK
        private DialogResult m_result;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Label message;
        private System.Windows.Forms.PictureBox pictureBox1;

        /// <summary>
        /// Check whether the user canceled this modal dialog
        /// manually (via a cancel or close event).
        /// </summary>
        public bool WasCancel()
        {
            // Before any button click or message, m_result holds the default None, so WasCancel
            // and WasOK both return false.
            return m_result == DialogResult.Cancel;
        }

        /// <summary>
        /// Check whether the user clicked OK manually.
        /// </summary>
        public bool WasOK()
        {
            return m_result == DialogResult.OK;
        }

        /// <summary>
        /// Initializes a new instance of the WaitDialog class
        /// </summary>
        public WaitDialog()
        {
            InitializeComponent();
        }


        public void SetText(String theText)
        {
            message.Text = theText;
        }

        public void SetTitle(String theTitle)
        {
            Text = theTitle;
        }


        private void cancelButton_Click(object sender, EventArgs e)
        {
            m_result = DialogResult.Cancel;
            // Closing ends the caller's ShowDialog loop, with Cancel recorded first.
            Close();
        }

        public void OnOkay()
        {
            m_result = DialogResult.OK;
            Close();
        }

        // Override WndProc so that we can monitor a specific Windows broadcast message that
        // signals that SFP has exported media and is ready for us to import it.
        protected override void WndProc(ref Message m)
        {
            // The base handler runs first so normal form messages are processed; only the
            // registered id then closes the form with OK.
            base.WndProc(ref m);
            if (m.Msg == uiMsg)
            {
                OnOkay();
            }
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing && (components != null) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }



        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WaitDialog));
            this.cancelButton = new System.Windows.Forms.Button();
            this.message = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(362, 76);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 0;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // message
            // 
            this.message.Location = new System.Drawing.Point(107, 25);
            this.message.Name = "message";
            this.message.Size = new System.Drawing.Size(330, 46);
            this.message.TabIndex = 1;
            this.message.Text = "Text goes here...\r\nline 2\r\nline 3";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(27, 25);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(49, 49);
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            // 
            // WaitDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(449, 111);
            this.ControlBox = false;
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.message);
            this.Controls.Add(this.cancelButton);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WaitDialog";
            this.Text = "Please Wait...";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

    }
}
