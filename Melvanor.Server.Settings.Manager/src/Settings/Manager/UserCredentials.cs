/*
 * Collects a new user's name, password and code in a modal form and reports them through
 * properties. The constructor stores the database interface before building the controls, and Load
 * copies any preset UserName and MelvanorCode into the boxes. Save runs the local checks in order
 * (name, password with its confirmation, code), and each one colors its label and writes to the
 * shared error label. Only when all of them pass are the name and the code looked up in the
 * database. Cancel closes through its preset DialogResult without running any check.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

using Melvanor.Common;
using Melvanor.Common.SQLite;

namespace Melvanor.Server.Settings.Manager
{
    /// <summary>
    /// Add-user dialog. It closes with OK only after the local field checks and both database
    /// duplicate lookups pass. The properties then hold the entered values.
    /// </summary>
    public class UserCredentials : System.Windows.Forms.Form
    {
        /// <summary>
        /// Holds the name the caller sets before showing the dialog, and is overwritten with the
        /// typed name on every Save attempt.
        /// </summary>
        private string _userName;
        /// <summary>
        /// Output only: Load never copies it into a box, so the password fields always start empty.
        /// </summary>
        private string _password;
        private string _melvanorCode;

        // input limits
        const int MIN_NAME_LEN = 1;
        /// <summary>
        /// Also applied as the name box's MaxLength, so the typing limit and the validation limit
        /// are the same 50 characters.
        /// </summary>
        const int MAX_NAME_LEN = 50;

        // interface to the sqlite database
        private M9SQLiteInterface m_m9SQLiteInterface;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label labelMelvanorCode;
        private System.Windows.Forms.Label labelConfirmPassword;
        private System.Windows.Forms.Label labelPassword;
        private System.Windows.Forms.Label labelUserName;
        private System.Windows.Forms.TextBox textboxUserMelvanorCode;
        private System.Windows.Forms.TextBox textboxUserConfirmPassword;
        private System.Windows.Forms.TextBox textboxUserPassword;
        private System.Windows.Forms.TextBox textboxUserName;
        /// <summary>
        /// One shared message line: each check overwrites it, so only the first failing rule's text
        /// is shown.
        /// </summary>
        private System.Windows.Forms.Label labelErrorMessage;

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            buttonSave = new System.Windows.Forms.Button();
            buttonCancel = new System.Windows.Forms.Button();
            groupBox1 = new System.Windows.Forms.GroupBox();
            textboxUserMelvanorCode = new System.Windows.Forms.TextBox();
            textboxUserConfirmPassword = new System.Windows.Forms.TextBox();
            textboxUserPassword = new System.Windows.Forms.TextBox();
            textboxUserName = new System.Windows.Forms.TextBox();
            labelMelvanorCode = new System.Windows.Forms.Label();
            labelConfirmPassword = new System.Windows.Forms.Label();
            labelPassword = new System.Windows.Forms.Label();
            labelUserName = new System.Windows.Forms.Label();
            labelErrorMessage = new System.Windows.Forms.Label();
            groupBox1.SuspendLayout();
            SuspendLayout();
            // 
            // buttonSave
            // 
            buttonSave.Location = new System.Drawing.Point(275, 164);
            buttonSave.Name = "buttonSave";
            buttonSave.Size = new System.Drawing.Size(68, 25);
            buttonSave.TabIndex = 4;
            buttonSave.Text = "Save";
            buttonSave.UseVisualStyleBackColor = true;
            buttonSave.Click += new System.EventHandler(buttonSave_Click);
            // 
            // buttonCancel
            // 
            buttonCancel.CausesValidation = false;
            buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            buttonCancel.Location = new System.Drawing.Point(348, 164);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new System.Drawing.Size(68, 25);
            buttonCancel.TabIndex = 3;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(textboxUserMelvanorCode);
            groupBox1.Controls.Add(textboxUserConfirmPassword);
            groupBox1.Controls.Add(textboxUserPassword);
            groupBox1.Controls.Add(textboxUserName);
            groupBox1.Controls.Add(labelMelvanorCode);
            groupBox1.Controls.Add(labelConfirmPassword);
            groupBox1.Controls.Add(labelPassword);
            groupBox1.Controls.Add(labelUserName);
            groupBox1.Location = new System.Drawing.Point(11, 1);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(405, 150);
            groupBox1.TabIndex = 5;
            groupBox1.TabStop = false;
            // 
            // textboxUserMelvanorCode
            // 
            textboxUserMelvanorCode.Location = new System.Drawing.Point(134, 120);
            textboxUserMelvanorCode.MaxLength = 255;
            textboxUserMelvanorCode.Name = "textboxUserMelvanorCode";
            textboxUserMelvanorCode.Size = new System.Drawing.Size(254, 20);
            textboxUserMelvanorCode.TabIndex = 7;
            // 
            // textboxUserConfirmPassword
            // 
            textboxUserConfirmPassword.Location = new System.Drawing.Point(134, 87);
            textboxUserConfirmPassword.MaxLength = 127;
            textboxUserConfirmPassword.Name = "textboxUserConfirmPassword";
            textboxUserConfirmPassword.PasswordChar = '*';
            textboxUserConfirmPassword.Size = new System.Drawing.Size(254, 20);
            textboxUserConfirmPassword.TabIndex = 6;
            // 
            // textboxUserPassword
            // 
            textboxUserPassword.Location = new System.Drawing.Point(134, 54);
            textboxUserPassword.MaxLength = 127;
            textboxUserPassword.Name = "textboxUserPassword";
            textboxUserPassword.PasswordChar = '*';
            textboxUserPassword.Size = new System.Drawing.Size(254, 20);
            textboxUserPassword.TabIndex = 5;
            // 
            // textboxUserName
            // 
            textboxUserName.Location = new System.Drawing.Point(134, 21);
            textboxUserName.MaxLength = MAX_NAME_LEN;
            textboxUserName.Name = "textboxUserName";
            textboxUserName.Size = new System.Drawing.Size(254, 20);
            textboxUserName.TabIndex = 4;
            // 
            // labelMelvanorCode
            // 
            labelMelvanorCode.AutoSize = true;
            labelMelvanorCode.Location = new System.Drawing.Point(18, 123);
            labelMelvanorCode.Name = "labelMelvanorCode";
            labelMelvanorCode.Size = new System.Drawing.Size(90, 13);
            labelMelvanorCode.TabIndex = 3;
            labelMelvanorCode.Text = "Mobile-911 Code:";
            // 
            // labelConfirmPassword
            // 
            labelConfirmPassword.AutoSize = true;
            labelConfirmPassword.Location = new System.Drawing.Point(18, 90);
            labelConfirmPassword.Name = "labelConfirmPassword";
            labelConfirmPassword.Size = new System.Drawing.Size(94, 13);
            labelConfirmPassword.TabIndex = 2;
            labelConfirmPassword.Text = "Confirm Password:";
            // 
            // labelPassword
            // 
            labelPassword.AutoSize = true;
            labelPassword.Location = new System.Drawing.Point(18, 57);
            labelPassword.Name = "labelPassword";
            labelPassword.Size = new System.Drawing.Size(56, 13);
            labelPassword.TabIndex = 1;
            labelPassword.Text = "Password:";
            // 
            // labelUserName
            // 
            labelUserName.AutoSize = true;
            labelUserName.Location = new System.Drawing.Point(18, 24);
            labelUserName.Name = "labelUserName";
            labelUserName.Size = new System.Drawing.Size(38, 13);
            labelUserName.TabIndex = 0;
            labelUserName.Text = "Name:";
            // 
            // labelErrorMessage
            // 
            labelErrorMessage.ForeColor = System.Drawing.Color.Red;
            labelErrorMessage.Location = new System.Drawing.Point(12, 159);
            labelErrorMessage.Name = "labelErrorMessage";
            labelErrorMessage.Size = new System.Drawing.Size(229, 38);
            labelErrorMessage.TabIndex = 6;
            // 
            // UserCredentials
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(429, 199);
            Controls.Add(labelErrorMessage);
            Controls.Add(groupBox1);
            Controls.Add(buttonSave);
            Controls.Add(buttonCancel);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "UserCredentials";
            SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "User Credentials";
            Load += new System.EventHandler(this.UserCredentials_Load);
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Set before ShowDialog to prefill the name box; after an OK result it holds the validated
        /// name that was not found in the database.
        /// </summary>
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Prefills the code box like UserName; after OK it holds a non-empty code that was not
        /// found in the database.
        /// </summary>
        public string MelvanorCode
        {
            get { return _melvanorCode; }
            set { _melvanorCode = value; }
        }

        /// <summary>
        /// The interface is kept for the duplicate lookups that Save performs; nothing else in the
        /// dialog touches the database.
        /// </summary>
        public UserCredentials(M9SQLiteInterface m9SQLiteInterface)
        {
            m_m9SQLiteInterface = m9SQLiteInterface;
            InitializeComponent();
        }

        private void UserCredentials_Load(object sender, EventArgs e)
        {
            textboxUserName.Text = _userName;
            textboxUserMelvanorCode.Text = _melvanorCode;
            // Puts the caret in the name box so typing starts there.
            textboxUserName.Select();
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            // Short-circuit: the database lookups run only after the local checks succeed, so
            // invalid input never reaches the database.
            if (validateUserCredentials() && validateUserData())
                DialogResult = DialogResult.OK;
        }

        private bool validateUserCredentials()
        {
            // All fields are read before any check, so the properties hold the typed text even
            // when validation fails.
            _userName = textboxUserName.Text;
            // The confirmation stays local; only the password itself is exposed through a
            // property.
            string confirm = textboxUserConfirmPassword.Text;
            _password = textboxUserPassword.Text;
            _melvanorCode = textboxUserMelvanorCode.Text;

            // Cleared before the checks so a message from an earlier attempt does not linger once
            // all checks pass.
            labelErrorMessage.Text = "";
            // The first failing check stops the chain, so the labels of later fields keep whatever
            // color an earlier attempt gave them.
            if (!validateUserName(_userName))
                return false;

            if (!validatePassword(_password, confirm))
                return false;

            if (!validateMelvanorCode(_melvanorCode))
                return false;
            return true;
        }

        private bool validateUserName(string userName)
        {
            // Checked first so an empty box gets the specific prompt rather than the range
            // message.
            if (userName == "")
            {
                labelUserName.ForeColor = Color.Red;
                labelErrorMessage.Text = "Enter a user name.";
                return false;
            }

            // MaxLength limits typing but not text set in code. A UserName longer than 50 that is
            // loaded into the box is caught here. With MIN_NAME_LEN at 1, only the upper bound can
            // fail after the empty check.
            if (userName.Length < MIN_NAME_LEN || userName.Length > MAX_NAME_LEN)
            {
                labelUserName.ForeColor = Color.Red;
                labelErrorMessage.Text = "User Name must be between " + MIN_NAME_LEN + " and " + MAX_NAME_LEN + " characters.";
                return false;
            }

            // The label turns black only here, so a red name label clears once a valid name is
            // entered.
            labelUserName.ForeColor = Color.Black;
            return true;

        }

        /// <summary>
        /// Labels are reset, then the first failing rule reports: empty, then shorter than 6, then
        /// mismatch. Example: "secret" against "Secret" fails on mismatch, because the comparison
        /// is case-sensitive.
        /// </summary>
        private bool validatePassword(string password, string confirm)
        {
            // Unlike the name and code checks, both password labels are reset to black up front,
            // so only the label of the failing rule ends up red.
            labelPassword.ForeColor = Color.Black;
            labelConfirmPassword.ForeColor = Color.Black;
            labelErrorMessage.Text = "";

            if (password == "")
            {
                labelPassword.ForeColor = Color.Red;
                labelErrorMessage.Text = "Enter a password.";
                return false;
            }

            // Example: "abc12" (5 characters) stops here; "abc123" moves on to the comparison with
            // the confirmation.
            if (password.Length < 6)
            {
                labelPassword.ForeColor = Color.Red;
                labelErrorMessage.Text = "Password must be at least 6 characters long.";
                return false;
            }

            if (password != confirm)
            {
                labelConfirmPassword.ForeColor = Color.Red;
                labelErrorMessage.Text = "Passwords do not match.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only emptiness is checked here; the box's MaxLength of 255 bounds the length, and
        /// uniqueness is left to validateUserData.
        /// </summary>
        private bool validateMelvanorCode(string melvanorCode)
        {
            if (melvanorCode == "")
            {
                labelMelvanorCode.ForeColor = Color.Red;
                labelErrorMessage.Text = "Enter a Mobile-911 Code.";
                return false;
            }

            labelMelvanorCode.ForeColor = Color.Black;
            return true;
        }

        /// <summary>
        /// The name is checked before the code. The first duplicate shows a message box and returns
        /// false, so the dialog stays open.
        /// </summary>
        private bool validateUserData()
        {
            // does the user name already exist?
            if (UserNameExists(_userName))
            {
                // The WPF MessageBox is used here; returning false leaves DialogResult unset, so
                // the form stays open for another Save.
                System.Windows.MessageBox.Show("User name already assigned. Enter a different name.", "Add User", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            // does the mobile 911 code already exist?
            if (UserMelvanorCodeExists(_melvanorCode))
            {
                System.Windows.MessageBox.Show("Mobile-911 Code already assigned. Enter a different code.", "Add User", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Wraps the database interface's lookup and returns its answer unchanged.
        /// </summary>
        private bool UserNameExists(string userName)
        {
            if (m_m9SQLiteInterface.UserNameExists(userName))
                return true;

            return false;
        }

        /// <summary>
        /// Every entered code is looked up. Unlike the edit dialog, there is no exemption for an
        /// original value.
        /// </summary>
        private bool UserMelvanorCodeExists(string MelvanorCode)
        {
            if (m_m9SQLiteInterface.UserMelvanorCodeExists(MelvanorCode))
                return true;

            return false;
        }
    }
}
