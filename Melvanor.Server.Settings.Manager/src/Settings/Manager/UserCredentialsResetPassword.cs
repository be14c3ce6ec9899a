/*
 * Modal dialog that collects and checks a new password for a user whose name the caller supplies.
 * The caller sets UserName before showing the form, because the Load handler copies it into the
 * disabled name box. Save reads both password boxes and runs validatePassword. Only when that
 * check passes does it set DialogResult to OK, which closes the dialog, and the caller then reads
 * NewPassword and PasswordChanged. Cancel closes the form with DialogResult.Cancel and never runs
 * the check.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Melvanor.Common;

namespace Melvanor.Server.Settings.Manager
{
    public class UserCredentialsResetPassword : System.Windows.Forms.Form
    {
        private string _userName;
        private string _newPassword;
        /// <summary>
        /// Stays false until a save passes validation, and every save attempt clears it first.
        /// </summary>
        private bool _passwordChanged = false;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.TextBox textBoxConfirmPassword;
        private System.Windows.Forms.TextBox textBoxNewPassword;
        private System.Windows.Forms.TextBox textBoxUserName;
        private System.Windows.Forms.Label labelConfirmPassword;
        private System.Windows.Forms.Label labelNewPassword;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button buttonSavePwd;
        private System.Windows.Forms.Button buttonCancelPwd;
        private System.Windows.Forms.Label labelErrorMessage;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.textBoxConfirmPassword = new System.Windows.Forms.TextBox();
            this.textBoxNewPassword = new System.Windows.Forms.TextBox();
            this.textBoxUserName = new System.Windows.Forms.TextBox();
            this.labelConfirmPassword = new System.Windows.Forms.Label();
            this.labelNewPassword = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.buttonSavePwd = new System.Windows.Forms.Button();
            this.buttonCancelPwd = new System.Windows.Forms.Button();
            this.labelErrorMessage = new System.Windows.Forms.Label();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.textBoxConfirmPassword);
            this.groupBox2.Controls.Add(this.textBoxNewPassword);
            this.groupBox2.Controls.Add(this.textBoxUserName);
            this.groupBox2.Controls.Add(this.labelConfirmPassword);
            this.groupBox2.Controls.Add(this.labelNewPassword);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Location = new System.Drawing.Point(12, 2);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(405, 120);
            this.groupBox2.TabIndex = 8;
            this.groupBox2.TabStop = false;
            // 
            // textBoxConfirmPassword
            // 
            this.textBoxConfirmPassword.Location = new System.Drawing.Point(134, 84);
            this.textBoxConfirmPassword.MaxLength = 127;
            this.textBoxConfirmPassword.Name = "textBoxConfirmPassword";
            this.textBoxConfirmPassword.PasswordChar = '*';
            this.textBoxConfirmPassword.Size = new System.Drawing.Size(254, 20);
            this.textBoxConfirmPassword.TabIndex = 6;
            // 
            // textBoxNewPassword
            // 
            this.textBoxNewPassword.Location = new System.Drawing.Point(134, 51);
            this.textBoxNewPassword.MaxLength = 127;
            this.textBoxNewPassword.Name = "textBoxNewPassword";
            this.textBoxNewPassword.PasswordChar = '*';
            this.textBoxNewPassword.Size = new System.Drawing.Size(254, 20);
            this.textBoxNewPassword.TabIndex = 5;
            // 
            // textBoxUserName
            // 
            this.textBoxUserName.Enabled = false;
            this.textBoxUserName.Location = new System.Drawing.Point(134, 21);
            this.textBoxUserName.MaxLength = 50;
            this.textBoxUserName.Name = "textBoxUserName";
            this.textBoxUserName.Size = new System.Drawing.Size(254, 20);
            this.textBoxUserName.TabIndex = 4;
            // 
            // labelConfirmPassword
            // 
            this.labelConfirmPassword.AutoSize = true;
            this.labelConfirmPassword.Location = new System.Drawing.Point(18, 87);
            this.labelConfirmPassword.Name = "labelConfirmPassword";
            this.labelConfirmPassword.Size = new System.Drawing.Size(94, 13);
            this.labelConfirmPassword.TabIndex = 2;
            this.labelConfirmPassword.Text = "Confirm Password:";
            // 
            // labelNewPassword
            // 
            this.labelNewPassword.AutoSize = true;
            this.labelNewPassword.Location = new System.Drawing.Point(18, 55);
            this.labelNewPassword.Name = "labelNewPassword";
            this.labelNewPassword.Size = new System.Drawing.Size(81, 13);
            this.labelNewPassword.TabIndex = 1;
            this.labelNewPassword.Text = "New Password:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(18, 24);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(38, 13);
            this.label4.TabIndex = 0;
            this.label4.Text = "Name:";
            // 
            // buttonSavePwd
            // 
            this.buttonSavePwd.Location = new System.Drawing.Point(276, 132);
            this.buttonSavePwd.Name = "buttonSavePwd";
            this.buttonSavePwd.Size = new System.Drawing.Size(68, 25);
            this.buttonSavePwd.TabIndex = 11;
            this.buttonSavePwd.Text = "Save";
            this.buttonSavePwd.UseVisualStyleBackColor = true;
            this.buttonSavePwd.Click += new System.EventHandler(this.buttonSavePwd_Click);
            // 
            // buttonCancelPwd
            // 
            this.buttonCancelPwd.CausesValidation = false;
            this.buttonCancelPwd.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancelPwd.Location = new System.Drawing.Point(349, 132);
            this.buttonCancelPwd.Name = "buttonCancelPwd";
            this.buttonCancelPwd.Size = new System.Drawing.Size(68, 25);
            this.buttonCancelPwd.TabIndex = 10;
            this.buttonCancelPwd.Text = "Cancel";
            this.buttonCancelPwd.UseVisualStyleBackColor = true;
            // 
            // labelErrorMessage
            // 
            this.labelErrorMessage.ForeColor = System.Drawing.Color.Red;
            this.labelErrorMessage.Location = new System.Drawing.Point(12, 132);
            this.labelErrorMessage.Name = "labelErrorMessage";
            this.labelErrorMessage.Size = new System.Drawing.Size(229, 28);
            this.labelErrorMessage.TabIndex = 12;
            // 
            // UserCredentialsResetPassword
            // 
            this.AcceptButton = this.buttonSavePwd;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(425, 164);
            this.Controls.Add(this.labelErrorMessage);
            this.Controls.Add(this.buttonSavePwd);
            this.Controls.Add(this.buttonCancelPwd);
            this.Controls.Add(this.groupBox2);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UserCredentialsResetPassword";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "User Credentials Reset Password";
            this.Load += new System.EventHandler(this.UserCredentialsResetPassword_Load);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }
        public string NewPassword
        {
            get { return _newPassword; }
            set { _newPassword = value; }
        }
        public bool PasswordChanged
        {
            get { return _passwordChanged; }
            set { _passwordChanged = value; }
        }

        public UserCredentialsResetPassword()
        {
            InitializeComponent();
        }

        private void UserCredentialsResetPassword_Load(object sender, EventArgs e)
        {
            textBoxUserName.Text = _userName;
        }

        private void buttonSavePwd_Click(object sender, EventArgs e)
        {
            _passwordChanged = false;
            // NewPassword is assigned before checking, so after a failed attempt it still holds
            // the rejected text. Only PasswordChanged tells a failed attempt apart from a good
            // one.
            _newPassword = textBoxNewPassword.Text;
            string confirm = textBoxConfirmPassword.Text;

            _passwordChanged = validatePassword(_newPassword, confirm);
            if (_passwordChanged)
                DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Checks run in the order empty, length, then match, and the first failure wins. Each call
        /// first resets the label colours and the message so that only the current error shows. For
        /// example, "abc" fails the length rule because 3 &lt; 6, before matching is ever checked.
        /// </summary>
        private bool validatePassword(string newPassword, string confirm)
        {
            labelNewPassword.ForeColor = Color.Black;
            labelConfirmPassword.ForeColor = Color.Black;
            labelErrorMessage.Text = "";

            if (newPassword == "")
            {
                labelNewPassword.ForeColor = Color.Red;
                labelErrorMessage.Text = "New password cannot be empty.";
                return false;
            }

            if (newPassword.Length < 6)
            {
                labelNewPassword.ForeColor = Color.Red;
                labelErrorMessage.Text = "Password must be at least 6 characters long.";
                return false;
            }

            if (newPassword != confirm)
            {
                labelConfirmPassword.ForeColor = Color.Red;
                labelErrorMessage.Text = "Passwords do not match.";
                return false;
            }
            return true;
        }
    }
}
