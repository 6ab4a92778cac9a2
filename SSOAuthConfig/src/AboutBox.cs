/*
 * A fixed-size dialog that shows the running assembly's name and version, built entirely in the
 * constructor in the same layout style the Windows Forms designer produces. Its OK button carries
 * DialogResult.OK and is also the form's accept button, so either a click or the Enter key closes
 * a dialog opened with ShowDialog.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace SSOAuthConfig
{
    /// <summary>
    /// Shows the program's name and version.
    /// </summary>
    public class AboutBox : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label m_labelProduct;
        private System.Windows.Forms.Button m_btnOK;

        public AboutBox()
        {
            // The executing assembly is the one that holds AboutBox, so the name and version shown
            // are the configuration tool's own.
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();

            this.m_labelProduct = new System.Windows.Forms.Label();
            this.m_btnOK = new System.Windows.Forms.Button();
            // Layout is suspended while the controls are set up. ResumeLayout(false) then applies
            // the changes without forcing an immediate layout pass.
            this.SuspendLayout();
            // 
            // m_labelProduct
            // 
            this.m_labelProduct.Location = new System.Drawing.Point(12, 15);
            this.m_labelProduct.Name = "m_labelProduct";
            this.m_labelProduct.Size = new System.Drawing.Size(260, 40);
            // The "\n" splits the label into two lines: the name, then the version in its
            // four-part major.minor.build.revision form.
            this.m_labelProduct.Text = name.Name + "\nVersion " + name.Version;
            // 
            // m_btnOK
            // 
            this.m_btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.m_btnOK.Location = new System.Drawing.Point(197, 65);
            this.m_btnOK.Name = "m_btnOK";
            this.m_btnOK.Size = new System.Drawing.Size(75, 23);
            this.m_btnOK.Text = "OK";
            // 
            // AboutBox
            // 
            this.AcceptButton = this.m_btnOK;
            this.ClientSize = new System.Drawing.Size(284, 100);
            this.Controls.Add(this.m_labelProduct);
            this.Controls.Add(this.m_btnOK);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            // CenterParent takes effect when the dialog is opened with ShowDialog and has an owner
            // form.
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "About " + name.Name;
            this.ResumeLayout(false);
        }
    }
}
