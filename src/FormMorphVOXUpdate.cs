/*
 * A fixed-size, always-on-top dialog tells the user that an add-on needs a given MorphVOX version
 * and offers a link to open in the default browser. The constructor fills in the add-on name and
 * version. The control box is hidden, so the OK button, whose DialogResult is OK, is the normal
 * way to close it.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ZalriDor.PluginInstaller
{
    /// <summary>
    /// Form. Provide user info as to why they can't install. Provide a link to the download page.
    /// </summary>
    public class FormMorphVOXUpdate : Form
    {
        private IContainer components;
        private Button buttonOK;
        private Label labelDescription;
        private Label labelAddon;
        private Label labelRequiresLbl;
        private Label labelMorphVOX;
        private Label labelNavigateTo;
        private LinkLabel linkToMorpVOX;

        /// <summary>
        /// c'tor
        /// </summary>
        /// <param name="addOnName">Name of Add on (ex ZalriDor Collection)</param>
        /// <param name="mvVersion">Version number of MorhpVOX required by Add on.</param>
        public FormMorphVOXUpdate(string addOnName, string mvVersion)
        {
            // InitializeComponent must run first, because it creates the labels that the next two
            // lines overwrite.
            InitializeComponent();
            labelAddon.Text = addOnName;
            labelMorphVOX.Text = "MorphVOX Version " + mvVersion;
        }

        /// <summary>
        /// Launch the default internet browser.
        /// </summary>
        private void linkToMorpVOX_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            // The link's own text is the URL that gets opened, so changing the displayed text also
            // changes where the browser goes.
            MorphCheckUtil.LaunchBrowser(this, linkToMorpVOX.Text);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.buttonOK = new Button();
            this.labelDescription = new Label();
            this.labelAddon = new Label();
            this.labelRequiresLbl = new Label();
            this.labelMorphVOX = new Label();
            this.labelNavigateTo = new Label();
            this.linkToMorpVOX = new LinkLabel();
            this.SuspendLayout();
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonOK.DialogResult = DialogResult.OK;
            this.buttonOK.Location = new Point(278, 186);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(75, 23);
            this.buttonOK.TabIndex = 0;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // labelDescription
            // 
            this.labelDescription.AutoSize = true;
            this.labelDescription.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.labelDescription.Location = new Point(24, 27);
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new Size(79, 13);
            this.labelDescription.TabIndex = 1;
            this.labelDescription.Text = "The Add On:";
            // 
            // labelAddon
            // 
            this.labelAddon.AutoSize = true;
            this.labelAddon.Location = new Point(109, 27);
            this.labelAddon.Name = "labelAddon";
            this.labelAddon.Size = new Size(47, 13);
            this.labelAddon.TabIndex = 2;
            this.labelAddon.Text = "[Add-on]";
            // 
            // labelRequiresLbl
            // 
            this.labelRequiresLbl.AutoSize = true;
            this.labelRequiresLbl.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.labelRequiresLbl.Location = new Point(24, 50);
            this.labelRequiresLbl.Name = "labelRequiresLbl";
            this.labelRequiresLbl.Size = new Size(61, 13);
            this.labelRequiresLbl.TabIndex = 3;
            this.labelRequiresLbl.Text = "Requires:";
            // 
            // labelMorphVOX
            // 
            this.labelMorphVOX.AutoSize = true;
            this.labelMorphVOX.Location = new Point(109, 50);
            this.labelMorphVOX.Name = "labelMorphVOX";
            this.labelMorphVOX.Size = new Size(97, 13);
            this.labelMorphVOX.TabIndex = 4;
            this.labelMorphVOX.Text = "MorphVOX Version";
            // 
            // labelNavigateTo
            // 
            this.labelNavigateTo.Location = new Point(24, 89);
            this.labelNavigateTo.Name = "labelNavigateTo";
            this.labelNavigateTo.Size = new Size(319, 35);
            this.labelNavigateTo.TabIndex = 5;
            this.labelNavigateTo.Text = "Please Navigate to this link to download the latest version of MorphVOX Pro:";
            // 
            // linkToMorpVOX
            // 
            this.linkToMorpVOX.AutoSize = true;
            this.linkToMorpVOX.Location = new Point(24, 136);
            this.linkToMorpVOX.Name = "linkToMorpVOX";
            this.linkToMorpVOX.Size = new Size(277, 13);
            this.linkToMorpVOX.TabIndex = 6;
            this.linkToMorpVOX.TabStop = true;
            this.linkToMorpVOX.Text = "http://www.vendor.example/product/MorphVOX.aspx";
            this.linkToMorpVOX.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkToMorpVOX_LinkClicked);
            // 
            // FormMorphVOXUpdate
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(365, 221);
            this.ControlBox = false;
            this.Controls.Add(this.linkToMorpVOX);
            this.Controls.Add(this.labelNavigateTo);
            this.Controls.Add(this.labelMorphVOX);
            this.Controls.Add(this.labelRequiresLbl);
            this.Controls.Add(this.labelAddon);
            this.Controls.Add(this.labelDescription);
            this.Controls.Add(this.buttonOK);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormMorphVOXUpdate";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "MorphVOX Version Upgrade Needed";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
