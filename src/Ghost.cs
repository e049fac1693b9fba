/*
 * Defines a small fixed-layout form with one autosized label at (2, 20) that starts as
 * "0000000000"; the label is public so callers can change its text.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace _valmeTia
{
    public class Ghost : Form
    {
        private IContainer components = null;
        public Label label1;

        public Ghost()
        {
            InitializeComponent();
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
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(2, 20);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(67, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "0000000000";
            // 
            // Ghost
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(183, 54);
            this.Controls.Add(this.label1);
            this.Name = "Ghost";
            this.Text = "Ghost";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
