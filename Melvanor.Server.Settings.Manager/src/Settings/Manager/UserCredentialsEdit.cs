/*
 * Edits an existing user's code and can mark a locked account for unlocking. Load copies the
 * preset name and code into the boxes, resets the change flag, remembers the starting code and
 * enables the unlock box only for a locked user. Save reads the code and rejects it when empty.
 * Otherwise it checks the code for duplicates, skipping the lookup when the code is unchanged,
 * before closing with OK. The name box is disabled, so the name is shown but cannot be edited.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

using Melvanor.Common.SQLite;

namespace Melvanor.Server.Settings.Manager
{
    /// <summary>
    /// Dialog that edits a user's code and, for a locked account, offers an unlock box. The caller
    /// sets UserName, MelvanorCode and UserLocked before showing it. Afterwards it reads
    /// MelvanorCode, MelvanorCodeChanged and UserLockedChanged.
    /// </summary>
    public class UserCredentialsEdit : System.Windows.Forms.Form
    {
        private string _userName;
        private string _melvanorCode;
        /// <summary>
        /// Reset at Load and recomputed on every Save attempt, so a flag from an earlier showing of
        /// the same instance does not carry over.
        /// </summary>
        private bool _melvanorCodeChanged;
        /// <summary>
        /// Captured at Load; a null or empty value sends every entered code to the database lookup.
        /// </summary>
        private string _origMelvanorCode;
        private bool _userLocked;
        private bool _userLockedChanged;

        private M9SQLiteInterface m_m9SQLiteInterface;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button buttonSaveM911Code;
        private System.Windows.Forms.Button buttonCancelM911Code;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox textboxMelvanorCode;
        private System.Windows.Forms.TextBox textboxUserName;
        private System.Windows.Forms.Label labelMelvanorCode;
        private System.Windows.Forms.Label labelUserName;
        private System.Windows.Forms.Label labelErrorMessage;
        private System.Windows.Forms.CheckBox UnlockUser;
        private System.Windows.Forms.Label labelUnlockUser;

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        public string MelvanorCode
        {
            get { return _melvanorCode; }
            set { _melvanorCode = value; }
        }

        public bool MelvanorCodeChanged
        {
            get { return _melvanorCodeChanged; }
            set { _melvanorCodeChanged = value; }
        }

        /// <summary>
        /// Read only by Load, to color the unlock label and enable the unlock box; the dialog never
        /// changes it.
        /// </summary>
        public bool UserLocked
        {
            get { return _userLocked; }
            set { _userLocked = value; }
        }

        public bool UserLockedChanged
        {
            get { return _userLockedChanged; }
            set { _userLockedChanged = value; }
        }

        /// <summary>
        /// The interface is kept for the duplicate lookup done on Save.
        /// </summary>
        public UserCredentialsEdit(M9SQLiteInterface m9SQLiteInterface)
        {
            m_m9SQLiteInterface = m9SQLiteInterface;
            InitializeComponent();
        }

        private void UserCredentialsEdit_Load(object sender, EventArgs e)
        {
            textboxUserName.Text = _userName;
            textboxMelvanorCode.Text = _melvanorCode;
            _melvanorCodeChanged = false;
            textboxMelvanorCode.Select();
            // The original code is kept so that saving the unchanged code is not reported as a
            // duplicate of itself.
            _origMelvanorCode = _melvanorCode;

            // Red marks a locked account at a glance; black otherwise.
            labelUnlockUser.ForeColor = _userLocked ? Color.Red : Color.Black;
            // The unlock box is enabled only for locked users.
            UnlockUser.Enabled = _userLocked;
        }

        private void buttonSaveM911Code_Click(object sender, EventArgs e)
        {
            // The field takes the typed text even when the dialog then stays open.
            _melvanorCode = textboxMelvanorCode.Text;

            // This is true for any non-empty code, including one equal to the original.
            _melvanorCodeChanged = validateMelvanorCode(_melvanorCode);
            // Example: original "A1" and entered "A1" skip the lookup and close with OK; entered
            // "B2" is looked up, and if another user has it the message box appears and the dialog
            // stays open.
            if (_melvanorCodeChanged)
            {
                // A duplicate shows a message box and returns before DialogResult is set, so the
                // dialog stays open for correction.
                if (UserMelvanorCodeExists(_melvanorCode))
                {
                    System.Windows.MessageBox.Show("Mobile-911 Code already assigned. Enter a different code.", "Edit User", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                // Setting DialogResult on a modal form closes it once this handler returns.
                DialogResult = DialogResult.OK;
            }

            // Save unlock changes; an empty code keeps the dialog open with its error.
            if (UnlockUser.Checked == true && _melvanorCode != "")
            {
                // The same duplicate check runs on the unlock path, so ticking unlock cannot close
                // the dialog with a code assigned elsewhere.
                if (UserMelvanorCodeExists(_melvanorCode))
                {
                    System.Windows.MessageBox.Show("Mobile-911 Code already assigned. Enter a different code.", "Edit User", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                DialogResult = DialogResult.OK;
            }
        }

        private bool validateMelvanorCode(string melvanorCode)
        {
            // An empty code turns the label red and shows the message; the unlock block in Save
            // also requires a non-empty code, so Save does nothing more.
            if (melvanorCode == "")
            {
                labelMelvanorCode.ForeColor = Color.Red;
                labelErrorMessage.Text = "Mobile-911 Code cannot be empty.";
                return false;
            }
            labelMelvanorCode.ForeColor = Color.Black;
            return true;
        }

        /// <summary>
        /// The database is queried only when there is no original code or the entered code differs
        /// from it. The comparison uses the field _melvanorCode, not the parameter. Both callers
        /// pass that field.
        /// </summary>
        private bool UserMelvanorCodeExists(string MelvanorCode)
        {
            // Example: original "A1" and field "a1" differ under this ordinal, case-sensitive
            // comparison, so "a1" is looked up.
            if (string.IsNullOrEmpty(_origMelvanorCode) || !string.Equals(_origMelvanorCode, _melvanorCode))
            {
                if (m_m9SQLiteInterface.UserMelvanorCodeExists(MelvanorCode))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Follows the box, so checking and then unchecking leaves UserLockedChanged false.
        /// </summary>
        private void UnlockUser_CheckedChanged(object sender, EventArgs e)
        {
            _userLockedChanged = UnlockUser.Checked;
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Releases the designer container only on an explicit dispose, then lets the base form
        /// free its controls.
        /// </summary>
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
            buttonSaveM911Code = new System.Windows.Forms.Button();
            buttonCancelM911Code = new System.Windows.Forms.Button();
            groupBox1 = new System.Windows.Forms.GroupBox();
            UnlockUser = new System.Windows.Forms.CheckBox();
            labelUnlockUser = new System.Windows.Forms.Label();
            textboxMelvanorCode = new System.Windows.Forms.TextBox();
            textboxUserName = new System.Windows.Forms.TextBox();
            labelMelvanorCode = new System.Windows.Forms.Label();
            labelUserName = new System.Windows.Forms.Label();
            labelErrorMessage = new System.Windows.Forms.Label();
            groupBox1.SuspendLayout();
            SuspendLayout();
            // 
            // buttonSaveM911Code
            // 
            buttonSaveM911Code.Location = new System.Drawing.Point(268, 136);
            buttonSaveM911Code.Name = "buttonSaveM911Code";
            buttonSaveM911Code.Size = new System.Drawing.Size(68, 25);
            buttonSaveM911Code.TabIndex = 11;
            buttonSaveM911Code.Text = "Save";
            buttonSaveM911Code.UseVisualStyleBackColor = true;
            buttonSaveM911Code.Click += new System.EventHandler(buttonSaveM911Code_Click);
            // 
            // buttonCancelM911Code
            // 
            buttonCancelM911Code.CausesValidation = false;
            buttonCancelM911Code.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            buttonCancelM911Code.Location = new System.Drawing.Point(342, 136);
            buttonCancelM911Code.Name = "buttonCancelM911Code";
            buttonCancelM911Code.Size = new System.Drawing.Size(68, 25);
            buttonCancelM911Code.TabIndex = 10;
            buttonCancelM911Code.Text = "Cancel";
            buttonCancelM911Code.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(UnlockUser);
            groupBox1.Controls.Add(labelUnlockUser);
            groupBox1.Controls.Add(textboxMelvanorCode);
            groupBox1.Controls.Add(textboxUserName);
            groupBox1.Controls.Add(labelMelvanorCode);
            groupBox1.Controls.Add(labelUserName);
            groupBox1.Location = new System.Drawing.Point(10, 1);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(400, 116);
            groupBox1.TabIndex = 9;
            groupBox1.TabStop = false;
            // 
            // UnlockUser
            // 
            UnlockUser.AutoSize = true;
            UnlockUser.Location = new System.Drawing.Point(134, 90);
            UnlockUser.Name = "UnlockUser";
            UnlockUser.Size = new System.Drawing.Size(15, 14);
            UnlockUser.TabIndex = 9;
            UnlockUser.UseVisualStyleBackColor = true;
            UnlockUser.CheckedChanged += new System.EventHandler(UnlockUser_CheckedChanged);
            // 
            // labelUnlockUser
            // 
            labelUnlockUser.AutoSize = true;
            labelUnlockUser.Location = new System.Drawing.Point(21, 91);
            labelUnlockUser.Name = "labelUnlockUser";
            labelUnlockUser.Size = new System.Drawing.Size(69, 13);
            labelUnlockUser.TabIndex = 8;
            labelUnlockUser.Text = "Unlock User:";
            // 
            // textboxMelvanorCode
            // 
            textboxMelvanorCode.Location = new System.Drawing.Point(134, 54);
            textboxMelvanorCode.MaxLength = 255;
            textboxMelvanorCode.Name = "textboxMelvanorCode";
            textboxMelvanorCode.Size = new System.Drawing.Size(254, 20);
            textboxMelvanorCode.TabIndex = 7;
            // 
            // textboxUserName
            // 
            textboxUserName.Enabled = false;
            textboxUserName.Location = new System.Drawing.Point(134, 21);
            textboxUserName.MaxLength = 50;
            textboxUserName.Name = "textboxUserName";
            textboxUserName.Size = new System.Drawing.Size(254, 20);
            textboxUserName.TabIndex = 4;
            // 
            // labelMelvanorCode
            // 
            labelMelvanorCode.AutoSize = true;
            labelMelvanorCode.Location = new System.Drawing.Point(21, 57);
            labelMelvanorCode.Name = "labelMelvanorCode";
            labelMelvanorCode.Size = new System.Drawing.Size(90, 13);
            labelMelvanorCode.TabIndex = 3;
            labelMelvanorCode.Text = "Mobile-911 Code:";
            // 
            // labelUserName
            // 
            labelUserName.AutoSize = true;
            labelUserName.Location = new System.Drawing.Point(21, 24);
            labelUserName.Name = "labelUserName";
            labelUserName.Size = new System.Drawing.Size(38, 13);
            labelUserName.TabIndex = 0;
            labelUserName.Text = "Name:";
            // 
            // labelErrorMessage
            // 
            labelErrorMessage.ForeColor = System.Drawing.Color.Red;
            labelErrorMessage.Location = new System.Drawing.Point(7, 129);
            labelErrorMessage.Name = "labelErrorMessage";
            labelErrorMessage.Size = new System.Drawing.Size(229, 32);
            labelErrorMessage.TabIndex = 13;
            // 
            // UserCredentialsEdit
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(421, 171);
            Controls.Add(labelErrorMessage);
            Controls.Add(buttonSaveM911Code);
            Controls.Add(buttonCancelM911Code);
            Controls.Add(groupBox1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "UserCredentialsEdit";
            SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Edit User";
            Load += new System.EventHandler(this.UserCredentialsEdit_Load);
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ResumeLayout(false);

        }

        #endregion
    }
}
