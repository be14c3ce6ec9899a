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
    /// Add and edit report dialog. The caller sets ReportName (empty for a new report) and, when
    /// editing, ReportNumber before showing it. It closes with OK only after the field checks and the
    /// duplicate name lookup pass; ReportName and ReportNumber then hold the entered values.
    /// </summary>
    public class ReportDetails : System.Windows.Forms.Form
    {
        private string _reportName;
        private int _reportNumber;
        private string _origReportName;

        // input limits
        const int MIN_NAME_LEN = 1;
        const int MAX_NAME_LEN = 255;
        const int MIN_REPORT_NUMBER = 0;

        // interface to the sqlite database
        private M9SQLiteInterface m_m9SQLiteInterface;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label labelReportNumber;
        private System.Windows.Forms.Label labelReportName;
        private System.Windows.Forms.TextBox textboxReportNumber;
        private System.Windows.Forms.TextBox textboxReportName;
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
            textboxReportNumber = new System.Windows.Forms.TextBox();
            textboxReportName = new System.Windows.Forms.TextBox();
            labelReportNumber = new System.Windows.Forms.Label();
            labelReportName = new System.Windows.Forms.Label();
            labelErrorMessage = new System.Windows.Forms.Label();
            groupBox1.SuspendLayout();
            SuspendLayout();
            // 
            // buttonSave
            // 
            buttonSave.Location = new System.Drawing.Point(275, 98);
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
            buttonCancel.Location = new System.Drawing.Point(348, 98);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new System.Drawing.Size(68, 25);
            buttonCancel.TabIndex = 3;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(textboxReportNumber);
            groupBox1.Controls.Add(textboxReportName);
            groupBox1.Controls.Add(labelReportNumber);
            groupBox1.Controls.Add(labelReportName);
            groupBox1.Location = new System.Drawing.Point(11, 1);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(405, 84);
            groupBox1.TabIndex = 5;
            groupBox1.TabStop = false;
            // 
            // textboxReportNumber
            // 
            textboxReportNumber.Location = new System.Drawing.Point(134, 54);
            textboxReportNumber.MaxLength = 10;
            textboxReportNumber.Name = "textboxReportNumber";
            textboxReportNumber.Size = new System.Drawing.Size(80, 20);
            textboxReportNumber.TabIndex = 5;
            // 
            // textboxReportName
            // 
            textboxReportName.Location = new System.Drawing.Point(134, 21);
            textboxReportName.MaxLength = MAX_NAME_LEN;
            textboxReportName.Name = "textboxReportName";
            textboxReportName.Size = new System.Drawing.Size(254, 20);
            textboxReportName.TabIndex = 4;
            // 
            // labelReportNumber
            // 
            labelReportNumber.AutoSize = true;
            labelReportNumber.Location = new System.Drawing.Point(18, 57);
            labelReportNumber.Name = "labelReportNumber";
            labelReportNumber.Size = new System.Drawing.Size(82, 13);
            labelReportNumber.TabIndex = 1;
            labelReportNumber.Text = "Report Number:";
            // 
            // labelReportName
            // 
            labelReportName.AutoSize = true;
            labelReportName.Location = new System.Drawing.Point(18, 24);
            labelReportName.Name = "labelReportName";
            labelReportName.Size = new System.Drawing.Size(73, 13);
            labelReportName.TabIndex = 0;
            labelReportName.Text = "Report Name:";
            // 
            // labelErrorMessage
            // 
            labelErrorMessage.ForeColor = System.Drawing.Color.Red;
            labelErrorMessage.Location = new System.Drawing.Point(12, 93);
            labelErrorMessage.Name = "labelErrorMessage";
            labelErrorMessage.Size = new System.Drawing.Size(229, 38);
            labelErrorMessage.TabIndex = 6;
            // 
            // ReportDetails
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(429, 133);
            Controls.Add(labelErrorMessage);
            Controls.Add(groupBox1);
            Controls.Add(buttonSave);
            Controls.Add(buttonCancel);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ReportDetails";
            SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Report Details";
            Load += new System.EventHandler(this.ReportDetails_Load);
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ResumeLayout(false);

        }

        #endregion

        public string ReportName
        {
            get { return _reportName; }
            set { _reportName = value; }
        }

        public int ReportNumber
        {
            get { return _reportNumber; }
            set { _reportNumber = value; }
        }

        public ReportDetails(M9SQLiteInterface m9SQLiteInterface)
        {
            m_m9SQLiteInterface = m9SQLiteInterface;
            InitializeComponent();
        }

        private void ReportDetails_Load(object sender, EventArgs e)
        {
            textboxReportName.Text = _reportName;
            // A new report (empty name) starts with an empty number box.
            textboxReportNumber.Text = string.IsNullOrEmpty(_reportName) ? "" : _reportNumber.ToString();
            // The original name is kept so that saving an edited report under its own name is not
            // reported as a duplicate of itself.
            _origReportName = _reportName;
            textboxReportName.Select();
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            // Short-circuit: the database lookup runs only after the local checks succeed, so
            // invalid input never reaches the database.
            if (validateReportDetails() && validateReportData())
                DialogResult = DialogResult.OK;
        }

        private bool validateReportDetails()
        {
            string number = textboxReportNumber.Text.Trim();
            _reportName = textboxReportName.Text.Trim();

            labelErrorMessage.Text = "";
            if (!validateReportName(_reportName))
                return false;

            if (!validateReportNumber(number))
                return false;
            return true;
        }

        private bool validateReportName(string reportName)
        {
            if (reportName == "")
            {
                labelReportName.ForeColor = Color.Red;
                labelErrorMessage.Text = "Enter a report name.";
                return false;
            }

            if (reportName.Length < MIN_NAME_LEN || reportName.Length > MAX_NAME_LEN)
            {
                labelReportName.ForeColor = Color.Red;
                labelErrorMessage.Text = "Report Name must be between " + MIN_NAME_LEN + " and " + MAX_NAME_LEN + " characters.";
                return false;
            }

            labelReportName.ForeColor = Color.Black;
            return true;
        }

        /// <summary>
        /// The number is kept in ReportNumber only when it is a whole number of MIN_REPORT_NUMBER or
        /// more. Example: "12" is kept as 12; "twelve" and "-1" are refused.
        /// </summary>
        private bool validateReportNumber(string reportNumber)
        {
            int number;

            if (reportNumber == "")
            {
                labelReportNumber.ForeColor = Color.Red;
                labelErrorMessage.Text = "Enter a report number.";
                return false;
            }

            if (!int.TryParse(reportNumber, out number) || number < MIN_REPORT_NUMBER)
            {
                labelReportNumber.ForeColor = Color.Red;
                labelErrorMessage.Text = "Report Number must be a whole number of " + MIN_REPORT_NUMBER + " or more.";
                return false;
            }

            labelReportNumber.ForeColor = Color.Black;
            _reportNumber = number;
            return true;
        }

        /// <summary>
        /// A name already in the store shows a message box and returns false, so the dialog stays
        /// open. The report's own name is exempt when editing. The message box is the WinForms one,
        /// so the dialog also runs where WPF does not.
        /// </summary>
        private bool validateReportData()
        {
            // does the report name already exist?
            if (ReportNameExists(_reportName))
            {
                System.Windows.Forms.MessageBox.Show("Report name already assigned. Enter a different name.", "Report Details", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The store compares report names without regard to case, so the exemption for the
        /// original name does too; renaming "alarms" to "Alarms" is allowed.
        /// </summary>
        private bool ReportNameExists(string reportName)
        {
            if (string.IsNullOrEmpty(_origReportName) || !string.Equals(_origReportName, reportName, StringComparison.OrdinalIgnoreCase))
            {
                if (m_m9SQLiteInterface.ReportConfigExists(reportName))
                    return true;
            }

            return false;
        }
    }
}
