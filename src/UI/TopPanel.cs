/*
 * A WinForms panel that shows one device configuration and lets the user edit its name, price,
 * currency, coin limit, fill indicator, action time and idle time. Set fills the controls and
 * keeps the object returned by conf.ShallowCopy(). Get writes the editable controls back into that
 * object and returns it. Name and currency changes are raised as events so the host can react.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Pelnenia.Moneterka.Logic;
using Pelnenia.Moneterka.Properties;

namespace Pelnenia.Moneterka.UI
{
    public class TopPanel : UserControl
    {
        private IContainer components;
        private Label label1;
        private TextBox tbDeviceName;
        private Label label2;
        private TextBox tbId;
        private Label label3;
        private DateTimePicker dateTimePicker1;
        private Label label4;
        private NumericUpDown nudPrice;
        private Label label5;
        private ComboBox cbCurrency;
        private NumericUpDown nudCoinLimit;
        private Label label6;
        private Label label7;
        private CheckBox cbCoinIndicator;
        private Label label8;
        private Label label9;
        private Label label10;
        private TextBox tbTotalWorkTime;
        private NumericUpDown nudActionTime;
        private NumericUpDown nudIdleTime;

        /// <summary>
        /// Holds the copy made in Set, so Get keeps Id, clock and work time from it untouched.
        /// </summary>
        private DeviceConfiguration deviceConfiguration;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The ranges set here bound what Set may assign: price 0 to 99.99, coin limit 0 to 9999,
        /// action time 0 to 25.5 in 0.1 steps, and idle time 0 to 255.
        /// </summary>
        private void InitializeComponent()
        {
            label1 = new Label();
            tbDeviceName = new TextBox();
            label2 = new Label();
            tbId = new TextBox();
            label3 = new Label();
            dateTimePicker1 = new DateTimePicker();
            label4 = new Label();
            nudPrice = new NumericUpDown();
            label5 = new Label();
            cbCurrency = new ComboBox();
            nudCoinLimit = new NumericUpDown();
            label6 = new Label();
            label7 = new Label();
            cbCoinIndicator = new CheckBox();
            label8 = new Label();
            label9 = new Label();
            label10 = new Label();
            tbTotalWorkTime = new TextBox();
            nudActionTime = new NumericUpDown();
            nudIdleTime = new NumericUpDown();
            ((ISupportInitialize) (nudPrice)).BeginInit();
            ((ISupportInitialize) (nudCoinLimit)).BeginInit();
            ((ISupportInitialize) (nudActionTime)).BeginInit();
            ((ISupportInitialize) (nudIdleTime)).BeginInit();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(0, 3);
            label1.Name = "label1";
            label1.Size = new Size(94, 13);
            label1.TabIndex = 0;
            label1.Text = "Nazwa urządzenia";
            // 
            // tbDeviceName
            // 
            tbDeviceName.Anchor = ((AnchorStyles) (((AnchorStyles.Top | AnchorStyles.Left)
                                                    | AnchorStyles.Right)));
            tbDeviceName.Location = new Point(101, 0);
            tbDeviceName.Name = "tbDeviceName";
            tbDeviceName.Size = new Size(755, 20);
            tbDeviceName.TabIndex = 1;
            tbDeviceName.TextChanged += tbDeviceName_TextChanged;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(0, 26);
            label2.Name = "label2";
            label2.Size = new Size(16, 13);
            label2.TabIndex = 2;
            label2.Text = "Id";
            // 
            // tbId
            // 
            tbId.Location = new Point(22, 23);
            tbId.Name = "tbId";
            tbId.ReadOnly = true;
            tbId.Size = new Size(100, 20);
            tbId.TabIndex = 3;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(128, 26);
            label3.Name = "label3";
            label3.Size = new Size(58, 13);
            label3.TabIndex = 4;
            label3.Text = "Data/Czas";
            // 
            // dateTimePicker1
            // 
            dateTimePicker1.CustomFormat = "yyyy-MM-dd HH:mm:ss";
            dateTimePicker1.Enabled = false;
            dateTimePicker1.Format = DateTimePickerFormat.Custom;
            dateTimePicker1.Location = new Point(192, 23);
            dateTimePicker1.Name = "dateTimePicker1";
            dateTimePicker1.Size = new Size(148, 20);
            dateTimePicker1.TabIndex = 5;
            // 
            // label4
            // 
            label4.Location = new Point(3, 55);
            label4.Name = "label4";
            label4.Size = new Size(77, 14);
            label4.TabIndex = 6;
            label4.Text = "Cena";
            label4.TextAlign = ContentAlignment.TopCenter;
            // 
            // nudPrice
            // 
            nudPrice.DecimalPlaces = 2;
            nudPrice.Location = new Point(6, 73);
            nudPrice.Maximum = new decimal(new int[] {9999, 0, 0, 131072});
            nudPrice.Name = "nudPrice";
            nudPrice.Size = new Size(74, 20);
            nudPrice.TabIndex = 7;
            // 
            // label5
            // 
            label5.Location = new Point(98, 55);
            label5.Name = "label5";
            label5.Size = new Size(77, 14);
            label5.TabIndex = 8;
            label5.Text = "Waluta";
            label5.TextAlign = ContentAlignment.TopCenter;
            // 
            // cbCurrency
            // 
            cbCurrency.DropDownStyle = ComboBoxStyle.DropDownList;
            cbCurrency.FormattingEnabled = true;
            cbCurrency.Items.AddRange(new object[] {"PLN", "EUR", "USD"});
            cbCurrency.Location = new Point(101, 72);
            cbCurrency.Name = "cbCurrency";
            cbCurrency.Size = new Size(74, 21);
            cbCurrency.TabIndex = 9;
            cbCurrency.SelectedIndexChanged += cbCurrency_SelectedIndexChanged;
            // 
            // nudCoinLimit
            // 
            nudCoinLimit.Location = new Point(192, 72);
            nudCoinLimit.Maximum = new decimal(new int[] {9999, 0, 0, 0});
            nudCoinLimit.Name = "nudCoinLimit";
            nudCoinLimit.Size = new Size(74, 20);
            nudCoinLimit.TabIndex = 11;
            // 
            // label6
            // 
            label6.Location = new Point(189, 55);
            label6.Name = "label6";
            label6.Size = new Size(77, 14);
            label6.TabIndex = 10;
            label6.Text = "Limit monet";
            label6.TextAlign = ContentAlignment.TopCenter;
            // 
            // label7
            // 
            label7.Location = new Point(272, 55);
            label7.Name = "label7";
            label7.Size = new Size(117, 14);
            label7.TabIndex = 12;
            label7.Text = "Wskaźnik zapełnienia";
            label7.TextAlign = ContentAlignment.TopCenter;
            // 
            // cbCoinIndicator
            // 
            cbCoinIndicator.Location = new Point(275, 74);
            cbCoinIndicator.Name = "cbCoinIndicator";
            cbCoinIndicator.Size = new Size(114, 19);
            cbCoinIndicator.TabIndex = 13;
            cbCoinIndicator.Text = "Wyłączony";
            cbCoinIndicator.TextAlign = ContentAlignment.MiddleCenter;
            cbCoinIndicator.UseVisualStyleBackColor = true;
            cbCoinIndicator.CheckedChanged += cbCoinIndicator_CheckedChanged;
            // 
            // label8
            // 
            label8.Location = new Point(395, 55);
            label8.Name = "label8";
            label8.Size = new Size(77, 14);
            label8.TabIndex = 14;
            label8.Text = "Czas akcji [s]";
            label8.TextAlign = ContentAlignment.TopCenter;
            // 
            // label9
            // 
            label9.Location = new Point(478, 55);
            label9.Name = "label9";
            label9.Size = new Size(113, 14);
            label9.TabIndex = 16;
            label9.Text = "Czas bezczynności [s]";
            label9.TextAlign = ContentAlignment.TopCenter;
            // 
            // label10
            // 
            label10.Location = new Point(597, 55);
            label10.Name = "label10";
            label10.Size = new Size(85, 14);
            label10.TabIndex = 18;
            label10.Text = "Czas pracy [h]";
            label10.TextAlign = ContentAlignment.TopCenter;
            // 
            // tbTotalWorkTime
            // 
            tbTotalWorkTime.Location = new Point(600, 72);
            tbTotalWorkTime.Name = "tbTotalWorkTime";
            tbTotalWorkTime.ReadOnly = true;
            tbTotalWorkTime.Size = new Size(82, 20);
            tbTotalWorkTime.TabIndex = 19;
            // 
            // nudActionTime
            // 
            nudActionTime.DecimalPlaces = 1;
            nudActionTime.Increment = new decimal(new int[] {1, 0, 0, 65536});
            nudActionTime.Location = new Point(398, 73);
            nudActionTime.Maximum = new decimal(new int[] {255, 0, 0, 65536});
            nudActionTime.Name = "nudActionTime";
            nudActionTime.Size = new Size(74, 20);
            nudActionTime.TabIndex = 22;
            // 
            // nudIdleTime
            // 
            nudIdleTime.Location = new Point(481, 73);
            nudIdleTime.Maximum = new decimal(new int[] {255, 0, 0, 0});
            nudIdleTime.Name = "nudIdleTime";
            nudIdleTime.Size = new Size(110, 20);
            nudIdleTime.TabIndex = 23;
            // 
            // TopPanel
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = SystemColors.Control;
            Controls.Add(nudIdleTime);
            Controls.Add(nudActionTime);
            Controls.Add(tbTotalWorkTime);
            Controls.Add(label10);
            Controls.Add(label9);
            Controls.Add(label8);
            Controls.Add(cbCoinIndicator);
            Controls.Add(label7);
            Controls.Add(nudCoinLimit);
            Controls.Add(label6);
            Controls.Add(cbCurrency);
            Controls.Add(label5);
            Controls.Add(nudPrice);
            Controls.Add(label4);
            Controls.Add(dateTimePicker1);
            Controls.Add(label3);
            Controls.Add(tbId);
            Controls.Add(label2);
            Controls.Add(tbDeviceName);
            Controls.Add(label1);
            Name = "TopPanel";
            Size = new Size(859, 188);
            ((ISupportInitialize) (nudPrice)).EndInit();
            ((ISupportInitialize) (nudCoinLimit)).EndInit();
            ((ISupportInitialize) (nudActionTime)).EndInit();
            ((ISupportInitialize) (nudIdleTime)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        public TopPanel()
        {
            InitializeComponent();
        }

        public event EventHandler OnCurrencyChanged;
        public event EventHandler OnNameChanged;

        public void Set(DeviceConfiguration conf)
        {
            deviceConfiguration = conf.ShallowCopy();
            tbId.Text = conf.IDString;
            tbDeviceName.Text = conf.DeviceName;
            // A clock that held no date (DateTime.MinValue) shows as the picker's earliest date.
            dateTimePicker1.Value = conf.CurrentTime < dateTimePicker1.MinDate ? dateTimePicker1.MinDate : conf.CurrentTime;
            nudPrice.Value = conf.Price;
            SetCurrency(conf);
            nudCoinLimit.Value = conf.CoinLimit;
            cbCoinIndicator.Checked = conf.CoinCountIndicator;
            // ActionTime is in tenths of a second, so 37 shows as 3.7. The control accepts 0 to
            // 25.5, so the stored value must lie within 0 to 255.
            nudActionTime.Value = (conf.ActionTime)/10m;
            nudIdleTime.Value = conf.IdleTime;
            // The total is divided by 60 and shown to two decimals, so 150 becomes 2.50.
            tbTotalWorkTime.Text = ((decimal) (conf.TotalWorkTime)/60).ToString("0.00");
        }

        public DeviceConfiguration Get()
        {
            // Without a prior Set, only the editable fields of a new configuration get filled.
            if (deviceConfiguration == null)
                deviceConfiguration = new DeviceConfiguration();
            deviceConfiguration.Price = nudPrice.Value;
            // The list index maps back to a code one higher: PLN is 1 and USD is 3. No selection
            // (-1) gives 0.
            deviceConfiguration.Currency = cbCurrency.SelectedIndex + 1;
            deviceConfiguration.CoinLimit = (int) nudCoinLimit.Value;
            deviceConfiguration.CoinCountIndicator = cbCoinIndicator.Checked;
            // Multiplying by 10 undoes Set's scaling: 3.7 becomes 37.
            deviceConfiguration.ActionTime = (int) (nudActionTime.Value*10);
            deviceConfiguration.IdleTime = (int) nudIdleTime.Value;

            deviceConfiguration.DeviceName = tbDeviceName.Text;

            return deviceConfiguration;
        }

        private void SetCurrency(DeviceConfiguration conf)
        {
            // Codes 0 and 1 both select PLN, so a stored 0 comes back from Get as 1. A code n
            // above 1 selects index n-1.
            if ((conf.Currency == 0) || (conf.Currency == 1))
                cbCurrency.SelectedIndex = 0;
            else
                cbCurrency.SelectedIndex = (conf.Currency - 1);
        }

        private int Id
        {
            get
            {
                try
                {
                    // Empty or non-numeric id text reads as 0.
                    return int.Parse(tbId.Text);
                }
                catch
                {
                    return 0;
                }
            }
            set { tbId.Text = value.ToString(); }
        }

        private void cbCoinIndicator_CheckedChanged(object sender, EventArgs e)
        {
            // The caption follows the check state, including when Set assigns it.
            cbCoinIndicator.Text = cbCoinIndicator.Checked ? "Włączony" : "Wyłączony";
        }

        private void cbCurrency_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The event also fires when Set changes the selection, not only on user edits.
            if (OnCurrencyChanged != null)
                OnCurrencyChanged(this, EventArgs.Empty);
        }
        private void tbDeviceName_TextChanged(object sender, EventArgs e)
        {
            // The event also fires when Set assigns a different name.
            if (OnNameChanged != null)
                OnNameChanged(this, EventArgs.Empty);
        }
    }
}
