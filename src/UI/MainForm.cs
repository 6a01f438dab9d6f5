/*
 * Main window that gets a device's configuration over the serial link or from an XML file and
 * sends commands back to the device. A configuration is shown in the top panel, the event grid and
 * the RTC and ID fields. All device commands go through SerialCommunication.Serial, and most pass
 * their bool result to ShowResult, which only speaks up on failure. Writing settings and saving
 * XML both take their configuration from the top panel. Device names are kept in NameStore by the
 * ID's text, and Logger messages flow into the bottom text box from construction until disposal.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Pelnenia.Moneterka.Logic;

namespace Pelnenia.Moneterka.UI
{
    public class MainForm : Form
    {
        private TopPanel topPanel;
        private Panel pnCommands;
        private Button btnRead;
        private Button btnWrite;
        private Button btnSetTime;
        private Button btnOpen;
        private Button btnSave;
        private Button btnResetEventList;
        private Button btnResetCoinCount;
        private Button btnFactoryReset;
        private Button btnSetRTC;
        private Button btnSetId;
        private Label lblRTC;
        /// <summary>
        /// Calibration entry limited to −31 to 31; its value is cast to int for SetRTC.
        /// </summary>
        private NumericUpDown nudRTC;
        private Label lblId;
        /// <summary>
        /// ID entry limited to 0 to 16777215, the largest value that fits in three bytes.
        /// </summary>
        private NumericUpDown nudId;
        private DataGridView dgvEvents;
        private DataGridViewTextBoxColumn colDate;
        private DataGridViewTextBoxColumn colTypeOfEventName;
        private DataGridViewTextBoxColumn colPrice;
        private DataGridViewTextBoxColumn colActionTime;
        private DataGridViewTextBoxColumn colIdleTime;
        private DataGridViewTextBoxColumn colMoneySum;
        private DataGridViewTextBoxColumn colCoinTotalCount;
        private DataGridViewTextBoxColumn colCointCount1;
        private DataGridViewTextBoxColumn colCointCount2;
        private DataGridViewTextBoxColumn colCointCount3;
        private DataGridViewTextBoxColumn colCointCount4;
        private DataGridViewTextBoxColumn colCointCount5;
        private DataGridViewTextBoxColumn colCointCount6;
        private DataGridViewTextBoxColumn colCointCountOther;
        private DataGridViewTextBoxColumn colBoardTemp;
        private TextBox tbLog;
        private OpenFileDialog openFileDialog1;
        private SaveFileDialog saveFileDialog1;

        /// <summary>
        /// Controls are added to the form as grid, log, command panel, then top panel, and WinForms
        /// docks them from the last one added. So the top panel takes the top edge, the command
        /// panel sits under it, the log takes the bottom, and the grid fills the rest. The grid
        /// makes no columns of its own, so each column's DataPropertyName must match an event
        /// property's name exactly.
        /// </summary>
        private void InitializeComponent()
        {
            topPanel = new TopPanel();
            pnCommands = new Panel();
            btnRead = new Button();
            btnWrite = new Button();
            btnSetTime = new Button();
            btnOpen = new Button();
            btnSave = new Button();
            btnResetEventList = new Button();
            btnResetCoinCount = new Button();
            btnFactoryReset = new Button();
            btnSetRTC = new Button();
            btnSetId = new Button();
            lblRTC = new Label();
            nudRTC = new NumericUpDown();
            lblId = new Label();
            nudId = new NumericUpDown();
            dgvEvents = new DataGridView();
            colDate = new DataGridViewTextBoxColumn();
            colTypeOfEventName = new DataGridViewTextBoxColumn();
            colPrice = new DataGridViewTextBoxColumn();
            colActionTime = new DataGridViewTextBoxColumn();
            colIdleTime = new DataGridViewTextBoxColumn();
            colMoneySum = new DataGridViewTextBoxColumn();
            colCoinTotalCount = new DataGridViewTextBoxColumn();
            colCointCount1 = new DataGridViewTextBoxColumn();
            colCointCount2 = new DataGridViewTextBoxColumn();
            colCointCount3 = new DataGridViewTextBoxColumn();
            colCointCount4 = new DataGridViewTextBoxColumn();
            colCointCount5 = new DataGridViewTextBoxColumn();
            colCointCount6 = new DataGridViewTextBoxColumn();
            colCointCountOther = new DataGridViewTextBoxColumn();
            colBoardTemp = new DataGridViewTextBoxColumn();
            tbLog = new TextBox();
            openFileDialog1 = new OpenFileDialog();
            saveFileDialog1 = new SaveFileDialog();
            pnCommands.SuspendLayout();
            ((ISupportInitialize) (nudRTC)).BeginInit();
            ((ISupportInitialize) (nudId)).BeginInit();
            ((ISupportInitialize) (dgvEvents)).BeginInit();
            SuspendLayout();
            // 
            // topPanel
            // 
            topPanel.Dock = DockStyle.Top;
            topPanel.Location = new Point(0, 0);
            topPanel.Name = "topPanel";
            topPanel.Size = new Size(900, 100);
            topPanel.TabIndex = 0;
            topPanel.OnNameChanged += topPanel_OnNameChanged;
            // 
            // pnCommands
            // 

            pnCommands.Controls.Add(btnRead);
            pnCommands.Controls.Add(btnWrite);
            pnCommands.Controls.Add(btnSetTime);
            pnCommands.Controls.Add(btnOpen);
            pnCommands.Controls.Add(btnSave);
            pnCommands.Controls.Add(btnResetEventList);
            pnCommands.Controls.Add(btnResetCoinCount);
            pnCommands.Controls.Add(btnFactoryReset);
            pnCommands.Controls.Add(btnSetRTC);
            pnCommands.Controls.Add(btnSetId);
            pnCommands.Controls.Add(lblRTC);
            pnCommands.Controls.Add(nudRTC);
            pnCommands.Controls.Add(lblId);
            pnCommands.Controls.Add(nudId);
            pnCommands.Dock = DockStyle.Top;
            pnCommands.Location = new Point(0, 100);
            pnCommands.Name = "pnCommands";
            pnCommands.Size = new Size(900, 90);
            pnCommands.TabIndex = 1;
            // 
            // btnRead
            // 
            btnRead.Location = new Point(3, 3);
            btnRead.Name = "btnRead";
            btnRead.Size = new Size(140, 23);
            btnRead.TabIndex = 0;
            btnRead.Text = "Odczytaj z urządzenia";
            btnRead.UseVisualStyleBackColor = true;
            btnRead.Click += btnRead_Click;
            // 
            // btnWrite
            // 
            btnWrite.Location = new Point(149, 3);
            btnWrite.Name = "btnWrite";
            btnWrite.Size = new Size(140, 23);
            btnWrite.TabIndex = 1;
            btnWrite.Text = "Zapisz ustawienia";
            btnWrite.UseVisualStyleBackColor = true;
            btnWrite.Click += btnWrite_Click;
            // 
            // btnSetTime
            // 
            btnSetTime.Location = new Point(295, 3);
            btnSetTime.Name = "btnSetTime";
            btnSetTime.Size = new Size(140, 23);
            btnSetTime.TabIndex = 2;
            btnSetTime.Text = "Ustaw zegar";
            btnSetTime.UseVisualStyleBackColor = true;
            btnSetTime.Click += btnSetTime_Click;
            // 
            // btnOpen
            // 
            btnOpen.Location = new Point(441, 3);
            btnOpen.Name = "btnOpen";
            btnOpen.Size = new Size(140, 23);
            btnOpen.TabIndex = 3;
            btnOpen.Text = "Otwórz plik XML";
            btnOpen.UseVisualStyleBackColor = true;
            btnOpen.Click += btnOpen_Click;
            // 
            // btnSave
            // 
            btnSave.Location = new Point(587, 3);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(140, 23);
            btnSave.TabIndex = 4;
            btnSave.Text = "Zapisz do pliku XML";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += btnSave_Click;
            // 
            // btnResetEventList
            // 
            btnResetEventList.Location = new Point(3, 32);
            btnResetEventList.Name = "btnResetEventList";
            btnResetEventList.Size = new Size(140, 23);
            btnResetEventList.TabIndex = 5;
            btnResetEventList.Text = "Kasuj listę zdarzeń";
            btnResetEventList.UseVisualStyleBackColor = true;
            btnResetEventList.Click += btnResetEventList_Click;
            // 
            // btnResetCoinCount
            // 
            btnResetCoinCount.Location = new Point(149, 32);
            btnResetCoinCount.Name = "btnResetCoinCount";
            btnResetCoinCount.Size = new Size(140, 23);
            btnResetCoinCount.TabIndex = 6;
            btnResetCoinCount.Text = "Kasuj licznik monet";
            btnResetCoinCount.UseVisualStyleBackColor = true;
            btnResetCoinCount.Click += btnResetCoinCount_Click;
            // 
            // btnFactoryReset
            // 
            btnFactoryReset.Location = new Point(295, 32);
            btnFactoryReset.Name = "btnFactoryReset";
            btnFactoryReset.Size = new Size(140, 23);
            btnFactoryReset.TabIndex = 7;
            btnFactoryReset.Text = "Ustawienia fabryczne";
            btnFactoryReset.UseVisualStyleBackColor = true;
            btnFactoryReset.Click += btnFactoryReset_Click;
            // 
            // btnSetRTC
            // 
            btnSetRTC.Location = new Point(166, 61);
            btnSetRTC.Name = "btnSetRTC";
            btnSetRTC.Size = new Size(140, 23);
            btnSetRTC.TabIndex = 8;
            btnSetRTC.Text = "Ustaw kalibrację RTC";
            btnSetRTC.UseVisualStyleBackColor = true;
            btnSetRTC.Click += btnSetRTC_Click;
            // 
            // btnSetId
            // 
            btnSetId.Location = new Point(486, 61);
            btnSetId.Name = "btnSetId";
            btnSetId.Size = new Size(140, 23);
            btnSetId.TabIndex = 9;
            btnSetId.Text = "Ustaw Id";
            btnSetId.UseVisualStyleBackColor = true;
            btnSetId.Click += btnSetId_Click;
            // 
            // lblRTC
            // 
            lblRTC.AutoSize = true;
            lblRTC.Location = new Point(3, 66);
            lblRTC.Name = "lblRTC";
            lblRTC.Size = new Size(85, 13);
            lblRTC.TabIndex = 10;
            lblRTC.Text = "Kalibracja RTC";
            // 
            // nudRTC
            // 
            nudRTC.Location = new Point(100, 64);
            nudRTC.Maximum = new decimal(new int[] {31, 0, 0, 0});
            nudRTC.Minimum = new decimal(new int[] {31, 0, 0, -2147483648});
            nudRTC.Name = "nudRTC";
            nudRTC.Size = new Size(60, 20);
            nudRTC.TabIndex = 11;
            // 
            // lblId
            // 
            lblId.AutoSize = true;
            lblId.Location = new Point(320, 66);
            lblId.Name = "lblId";
            lblId.Size = new Size(44, 13);
            lblId.TabIndex = 12;
            lblId.Text = "Nowe Id";
            // 
            // nudId
            // 
            nudId.Location = new Point(400, 64);
            nudId.Maximum = new decimal(new int[] {16777215, 0, 0, 0});
            nudId.Name = "nudId";
            nudId.Size = new Size(80, 20);
            nudId.TabIndex = 13;
            // 
            // dgvEvents
            // 
            dgvEvents.AllowUserToAddRows = false;
            dgvEvents.AllowUserToDeleteRows = false;
            dgvEvents.AutoGenerateColumns = false;
            dgvEvents.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvEvents.Columns.AddRange(new DataGridViewColumn[] {
                colDate,
                colTypeOfEventName,
                colPrice,
                colActionTime,
                colIdleTime,
                colMoneySum,
                colCoinTotalCount,
                colCointCount1,
                colCointCount2,
                colCointCount3,
                colCointCount4,
                colCointCount5,
                colCointCount6,
                colCointCountOther,
                colBoardTemp});
            dgvEvents.Dock = DockStyle.Fill;
            dgvEvents.Location = new Point(0, 190);
            dgvEvents.Name = "dgvEvents";
            dgvEvents.ReadOnly = true;
            dgvEvents.Size = new Size(900, 290);
            dgvEvents.TabIndex = 2;
            // 
            // colDate
            // 
            colDate.DataPropertyName = "Date";
            colDate.HeaderText = "Data";
            colDate.Name = "colDate";
            colDate.ReadOnly = true;
            // 
            // colTypeOfEventName
            // 
            colTypeOfEventName.DataPropertyName = "TypeOfEventName";
            colTypeOfEventName.HeaderText = "Zdarzenie";
            colTypeOfEventName.Name = "colTypeOfEventName";
            colTypeOfEventName.ReadOnly = true;
            // 
            // colPrice
            // 
            colPrice.DataPropertyName = "Price";
            colPrice.HeaderText = "Cena";
            colPrice.Name = "colPrice";
            colPrice.ReadOnly = true;
            // 
            // colActionTime
            // 
            colActionTime.DataPropertyName = "ActionTime";
            colActionTime.HeaderText = "Czas akcji [0,1 s]";
            colActionTime.Name = "colActionTime";
            colActionTime.ReadOnly = true;
            // 
            // colIdleTime
            // 
            colIdleTime.DataPropertyName = "IdleTime";
            colIdleTime.HeaderText = "Czas bezczynności [s]";
            colIdleTime.Name = "colIdleTime";
            colIdleTime.ReadOnly = true;
            // 
            // colMoneySum
            // 
            colMoneySum.DataPropertyName = "MoneySum";
            colMoneySum.HeaderText = "Suma pieniędzy";
            colMoneySum.Name = "colMoneySum";
            colMoneySum.ReadOnly = true;
            // 
            // colCoinTotalCount
            // 
            colCoinTotalCount.DataPropertyName = "CoinTotalCount";
            colCoinTotalCount.HeaderText = "Monety razem";
            colCoinTotalCount.Name = "colCoinTotalCount";
            colCoinTotalCount.ReadOnly = true;
            // 
            // colCointCount1
            // 
            colCointCount1.DataPropertyName = "CointCount1";
            colCointCount1.HeaderText = "Monety 1";
            colCointCount1.Name = "colCointCount1";
            colCointCount1.ReadOnly = true;
            // 
            // colCointCount2
            // 
            colCointCount2.DataPropertyName = "CointCount2";
            colCointCount2.HeaderText = "Monety 2";
            colCointCount2.Name = "colCointCount2";
            colCointCount2.ReadOnly = true;
            // 
            // colCointCount3
            // 
            colCointCount3.DataPropertyName = "CointCount3";
            colCointCount3.HeaderText = "Monety 3";
            colCointCount3.Name = "colCointCount3";
            colCointCount3.ReadOnly = true;
            // 
            // colCointCount4
            // 
            colCointCount4.DataPropertyName = "CointCount4";
            colCointCount4.HeaderText = "Monety 4";
            colCointCount4.Name = "colCointCount4";
            colCointCount4.ReadOnly = true;
            // 
            // colCointCount5
            // 
            colCointCount5.DataPropertyName = "CointCount5";
            colCointCount5.HeaderText = "Monety 5";
            colCointCount5.Name = "colCointCount5";
            colCointCount5.ReadOnly = true;
            // 
            // colCointCount6
            // 
            colCointCount6.DataPropertyName = "CointCount6";
            colCointCount6.HeaderText = "Monety 6";
            colCointCount6.Name = "colCointCount6";
            colCointCount6.ReadOnly = true;
            // 
            // colCointCountOther
            // 
            colCointCountOther.DataPropertyName = "CointCountOther";
            colCointCountOther.HeaderText = "Monety inne";
            colCointCountOther.Name = "colCointCountOther";
            colCointCountOther.ReadOnly = true;
            // 
            // colBoardTemp
            // 
            colBoardTemp.DataPropertyName = "BoardTemp";
            colBoardTemp.HeaderText = "Temperatura [°C]";
            colBoardTemp.Name = "colBoardTemp";
            colBoardTemp.ReadOnly = true;
            // 
            // tbLog
            // 
            tbLog.Dock = DockStyle.Bottom;
            tbLog.Location = new Point(0, 480);
            tbLog.Multiline = true;
            tbLog.Name = "tbLog";
            tbLog.ReadOnly = true;
            tbLog.ScrollBars = ScrollBars.Vertical;
            tbLog.Size = new Size(900, 120);
            tbLog.TabIndex = 3;
            // 
            // openFileDialog1
            // 
            openFileDialog1.Filter = "Pliki XML (*.xml)|*.xml";
            // 
            // saveFileDialog1
            // 
            saveFileDialog1.DefaultExt = "xml";
            saveFileDialog1.Filter = "Pliki XML (*.xml)|*.xml";
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(900, 600);
            Controls.Add(dgvEvents);
            Controls.Add(tbLog);
            Controls.Add(pnCommands);
            Controls.Add(topPanel);
            Name = "MainForm";
            Text = "Moneterka";
            pnCommands.ResumeLayout(false);
            pnCommands.PerformLayout();
            ((ISupportInitialize) (nudRTC)).EndInit();
            ((ISupportInitialize) (nudId)).EndInit();
            ((ISupportInitialize) (dgvEvents)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        public MainForm()
        {
            InitializeComponent();
            Logger.OnLogMessage += Logger_OnLogMessage;
        }

        protected override void Dispose(bool disposing)
        {
            // Logger's event is unhooked on disposal so later messages do not reach this form's
            // disposed text box.
            if (disposing)
                Logger.OnLogMessage -= Logger_OnLogMessage;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shows a read or loaded configuration in the panel, the event table and the RTC and ID
        /// fields.
        /// </summary>
        private void ShowConfiguration(DeviceConfiguration conf)
        {
            topPanel.Set(conf);
            dgvEvents.DataSource = conf.Events;
            // NumericUpDown throws ArgumentOutOfRangeException when set outside its range. A
            // calibration outside −31..31 or an ID above 16777215 fails here, after the panel and
            // grid were already updated.
            nudRTC.Value = conf.RTCCalibrationValue;
            nudId.Value = conf.ID;
        }

        private void ShowResult(bool success)
        {
            // Success shows nothing; only a failed command opens a message box.
            if (!success)
                MessageBox.Show("Polecenie nie powiodło się.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void btnRead_Click(object sender, EventArgs e)
        {
            var conf = SerialCommunication.Serial.ReadDeviceSettings();
            // Null means no device answered; the form keeps what it already shows.
            if (conf == null)
            {
                MessageBox.Show("Nie znaleziono urządzenia.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The name is filled in from NameStore by the ID as text, the same string
            // topPanel_OnNameChanged passes to NameStore.Add.
            conf.DeviceName = NameStore.Instance.Get(conf.ID.ToString());
            ShowConfiguration(conf);
        }

        private void btnWrite_Click(object sender, EventArgs e)
        {
            // The configuration written is rebuilt from the top panel, so edits made there are
            // what get sent.
            ShowResult(SerialCommunication.Serial.SaveDeviceSettings(topPanel.Get()));
        }

        private void btnSetTime_Click(object sender, EventArgs e)
        {
            SerialCommunication.Serial.SetCurrentTime();
        }

        private void btnOpen_Click(object sender, EventArgs e)
        {
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
                ShowConfiguration(DeviceConfiguration.Load(openFileDialog1.FileName));
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                topPanel.Get().Save(saveFileDialog1.FileName);
        }

        private void btnResetEventList_Click(object sender, EventArgs e)
        {
            ShowResult(SerialCommunication.Serial.ResetEventList());
        }

        private void btnResetCoinCount_Click(object sender, EventArgs e)
        {
            ShowResult(SerialCommunication.Serial.ResetCoinCount());
        }

        private void btnFactoryReset_Click(object sender, EventArgs e)
        {
            ShowResult(SerialCommunication.Serial.FactoryReset());
        }

        private void btnSetRTC_Click(object sender, EventArgs e)
        {
            ShowResult(SerialCommunication.Serial.SetRTC((int) nudRTC.Value));
        }

        private void btnSetId_Click(object sender, EventArgs e)
        {
            ShowResult(SerialCommunication.Serial.SetDeviceID((int) nudId.Value));
        }

        private void topPanel_OnNameChanged(object sender, EventArgs e)
        {
            // The name typed in the panel is kept for the ID of the device shown.
            var conf = topPanel.Get();
            NameStore.Instance.Add(conf.DeviceName, conf.ID.ToString());
        }

        private void Logger_OnLogMessage(object sender, EventArgs e)
        {
            // The message text arrives as the sender rather than in the event arguments, and each
            // message is put on its own line.
            tbLog.AppendText(sender + Environment.NewLine);
        }
    }
}
