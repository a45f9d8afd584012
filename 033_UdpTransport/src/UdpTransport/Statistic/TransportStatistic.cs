/*
 * Windows Forms control that polls an IConnectionsManager on a timer and shows one grid row per
 * channel. Each row holds the endpoint, alias, state, byte and message totals, speeds, and upload
 * and download percentages. Each row's Tag holds its channel, which later double-click and
 * selection events use. Assigning Transport starts the timer. If anything fails during a refresh,
 * the grid is disabled and turned maroon, the transport is dropped and the timer stops, until
 * Transport is assigned again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using UdpTransport.PacketTransport;

namespace UdpTransport.Statistic
{
    public class TransportStatisticControl : UserControl
    {
        private IConnectionsManager _transport;
        /// <summary>
        /// Refresh period in milliseconds. It is also the divisor for the speed columns. The
        /// Transport setter replaces the designer's interval of 200 with this value.
        /// </summary>
        private int timerPeriod = 1000;
        private int _idxDownloadColumn, _idxUploadColumn;

        public TransportStatisticControl()
        {
            InitializeComponent();
            // Indexes are cached by column Name so that CellPainting can compare column numbers
            // cheaply. These names must match the Name values set in InitializeComponent.
            _idxDownloadColumn = dataGridViewStatistic.Columns["DownloadPercentColumn"].Index;
            _idxUploadColumn = dataGridViewStatistic.Columns["UploadPercentCount"].Index;
        }

        public IConnectionsManager Transport 
        {
            get { return _transport; }
            set
            {
                timer.Interval = timerPeriod;
                // Assigning null stops polling; any other value starts it.
                timer.Enabled = (value != null);
                _transport = value;
                // Restores the background that the error path in timer_Tick turned maroon.
                dataGridViewStatistic.BackgroundColor = SystemColors.AppWorkspace;
            }
        }
        public int RefreshPeriod 
        {
            get { return timerPeriod; }
            set 
            {
                timerPeriod = value;
                // Windows Forms Timer rejects intervals below 1, so zero or a negative value
                // throws here.
                timer.Interval = timerPeriod;
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            if (_transport == null)
            {
                timer.Enabled = false;
                return;
            }
            try
            {
                LinkedList<ITransportStatistic> ll = _transport.GetChannelStatistic();

                // Setting RowCount reuses the existing rows, so row i always shows the i-th entry
                // of the list.
                dataGridViewStatistic.RowCount = ll.Count;
                int i = 0;
                foreach (var item in ll)
                {
                    // Double-click, GetSelectedChannels and SelectionChanged read the channel back
                    // from Tag.
                    dataGridViewStatistic.Rows[i].Tag = item.GetChannel();
                    dataGridViewStatistic.Rows[i].Cells["ChannelAddr"].Value = item.GetEndPoint();
                    dataGridViewStatistic.Rows[i].Cells["CanalName"].Value = item.GetAlias();
                    dataGridViewStatistic.Rows[i].Cells["CanalState"].Value = item.GetConnectionState().ToString();
                    dataGridViewStatistic.Rows[i].Cells["TotalReceivedByCanal"].Value = item.TotalBytesReceived;
                    dataGridViewStatistic.Rows[i].Cells["TotalSendedByCanal"].Value = item.TotalBytesSended;
                    // Bytes per millisecond, which is thousands of bytes per second. For example,
                    // 5000 bytes in a 1000 ms period shows 5.00.
                    dataGridViewStatistic.Rows[i].Cells["SpeedReceivingByCanal"].Value = item.TemporaryBytesReceived / (double)timerPeriod;
                    dataGridViewStatistic.Rows[i].Cells["SpeedSendingByCanal"].Value = item.TemporaryBytesSended / (double)timerPeriod;
                    dataGridViewStatistic.Rows[i].Cells["DownloadPercentColumn"].Value = item.GetPercentDownloadedInLastPacket();
                    dataGridViewStatistic.Rows[i].Cells["UploadPercentCount"].Value = item.GetPercentUploadedInLastPacket();
                    dataGridViewStatistic.Rows[i].Cells["MsgsSendedColumn"].Value = item.GetCountSendedMesseges();
                    dataGridViewStatistic.Rows[i].Cells["MsgsRecvColumn"].Value = item.GetCountReceivedMessages();


                    // Clears the temporary counters after reading, so the next tick's speed covers
                    // only one period.
                    item.NullingTemporaryValues();
                    i++;
                }
                dataGridViewStatistic.Enabled = true;
            }
            catch
            {
                dataGridViewStatistic.Enabled = false;
                dataGridViewStatistic.RowCount = 0;
                dataGridViewStatistic.BackgroundColor = Color.Maroon;
                _transport = null;
                timer.Enabled = false;
            }
        }

        /// <summary>
        /// Draws the two percent columns as horizontal bars instead of text. RowIndex -1 is the
        /// header row and is left to default painting.
        /// </summary>
        private void dataGridViewStatistic_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (_idxDownloadColumn == e.ColumnIndex || _idxUploadColumn == e.ColumnIndex)
                if (e.RowIndex >= 0)
                {
                    e.PaintBackground(e.CellBounds, true);
                    if (e.Value != null)
                    {
                        // The cell value must be a boxed double from 0 to 100. For example, 50 in
                        // a 108-pixel cell gives a bar (108 - 8) * 0.5 = 50 pixels wide, inset 4
                        // pixels on each side.
                        var val = (double)e.Value / 100;
                        Rectangle rcgbar = new Rectangle(e.CellBounds.X + 4, e.CellBounds.Y + 4, (int)((e.CellBounds.Width - 8) * val), e.CellBounds.Height - 8);
                        e.Graphics.FillRectangle(_brush, rcgbar);
                    }
                    // Suppresses default painting, so the number is not drawn over the bar.
                    e.Handled = true;
                }
        }

        private void dataGridViewStatistic_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0)
            {
                // Opens a non-modal logger window for the row's channel; a header double-click,
                // with RowIndex -1, is ignored.
                ChannelLoggerForm CLF = new ChannelLoggerForm((ITransportChannel)dataGridViewStatistic.Rows[e.RowIndex].Tag);
                CLF.Show();
            }
        }

        public IEnumerable<ITransportChannel> GetSelectedChannels()
        {
            List<ITransportChannel> l = new List<ITransportChannel>();

            // With FullRowSelect, SelectedRows holds every highlighted row. The list is a new
            // snapshot, not a live view.
            foreach (DataGridViewRow item in dataGridViewStatistic.SelectedRows)
            {
                l.Add((ITransportChannel)item.Tag);
            }
            return l;
        }

        public event EventHandler<ChannelArgs> ChannelSelected;

        private void dataGridViewStatistic_CurrentCellChanged(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// Raises ChannelSelected only when exactly one row is selected and that row already holds
        /// a channel in Tag.
        /// </summary>
        private void dataGridViewStatistic_SelectionChanged(object sender, EventArgs e)
        {
            if (ChannelSelected != null && dataGridViewStatistic.SelectedRows.Count == 1)
            {
                DataGridViewRow row = dataGridViewStatistic.SelectedRows[0];
                if (row.Tag != null)
                {
                    ChannelSelected(this, new ChannelArgs((ITransportChannel)row.Tag));
                }
            }
        }

        #region Designer

        private IContainer components;
        /// <summary>
        /// Fill colour of the percent bars; disposed together with components.
        /// </summary>
        private Brush _brush = new SolidBrush(Color.FromArgb(136, 180, 246));

        private Timer timer;
        private DataGridView dataGridViewStatistic;
        private DataGridViewTextBoxColumn CanalName;
        private DataGridViewTextBoxColumn ChannelAddr;
        private DataGridViewTextBoxColumn CanalState;
        private DataGridViewTextBoxColumn MsgsRecvColumn;
        private DataGridViewTextBoxColumn MsgsSendedColumn;
        private DataGridViewTextBoxColumn TotalReceivedByCanal;
        private DataGridViewTextBoxColumn TotalSendedByCanal;
        private DataGridViewTextBoxColumn SpeedReceivingByCanal;
        private DataGridViewTextBoxColumn SpeedSendingByCanal;
        private DataGridViewTextBoxColumn DownloadPercentColumn;
        private DataGridViewTextBoxColumn UploadPercentCount;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
                if (_brush != null)
                {
                    _brush.Dispose();
                    _brush = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The column Name values set here are the keys that timer_Tick and the constructor use to
        /// look up cells and columns.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle5 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle6 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle7 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle8 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle9 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle10 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle11 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle12 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle13 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle14 = new System.Windows.Forms.DataGridViewCellStyle();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.dataGridViewStatistic = new System.Windows.Forms.DataGridView();
            this.CanalName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ChannelAddr = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.CanalState = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.MsgsRecvColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.MsgsSendedColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.TotalReceivedByCanal = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.TotalSendedByCanal = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.SpeedReceivingByCanal = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.SpeedSendingByCanal = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.DownloadPercentColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.UploadPercentCount = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewStatistic)).BeginInit();
            this.SuspendLayout();
            // 
            // timer
            // 
            this.timer.Interval = 200;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // dataGridViewStatistic
            // 
            this.dataGridViewStatistic.AllowUserToAddRows = false;
            this.dataGridViewStatistic.AllowUserToDeleteRows = false;
            this.dataGridViewStatistic.AllowUserToResizeRows = false;
            this.dataGridViewStatistic.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.dataGridViewStatistic.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridViewStatistic.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.dataGridViewStatistic.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewStatistic.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.CanalName,
            this.ChannelAddr,
            this.CanalState,
            this.MsgsRecvColumn,
            this.MsgsSendedColumn,
            this.TotalReceivedByCanal,
            this.TotalSendedByCanal,
            this.SpeedReceivingByCanal,
            this.SpeedSendingByCanal,
            this.DownloadPercentColumn,
            this.UploadPercentCount});
            this.dataGridViewStatistic.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridViewStatistic.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dataGridViewStatistic.Location = new System.Drawing.Point(0, 0);
            this.dataGridViewStatistic.Name = "dataGridViewStatistic";
            this.dataGridViewStatistic.ReadOnly = true;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(232)))), ((int)(((byte)(253)))));
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridViewStatistic.RowHeadersDefaultCellStyle = dataGridViewCellStyle2;
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.dataGridViewStatistic.RowsDefaultCellStyle = dataGridViewCellStyle3;
            this.dataGridViewStatistic.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridViewStatistic.ShowCellErrors = false;
            this.dataGridViewStatistic.ShowCellToolTips = false;
            this.dataGridViewStatistic.ShowEditingIcon = false;
            this.dataGridViewStatistic.ShowRowErrors = false;
            this.dataGridViewStatistic.Size = new System.Drawing.Size(809, 337);
            this.dataGridViewStatistic.TabIndex = 0;
            this.dataGridViewStatistic.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridViewStatistic_CellDoubleClick);
            this.dataGridViewStatistic.CellPainting += new System.Windows.Forms.DataGridViewCellPaintingEventHandler(this.dataGridViewStatistic_CellPainting);
            this.dataGridViewStatistic.CurrentCellChanged += new System.EventHandler(this.dataGridViewStatistic_CurrentCellChanged);
            this.dataGridViewStatistic.SelectionChanged += new System.EventHandler(this.dataGridViewStatistic_SelectionChanged);
            // 
            // CanalName
            // 
            dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            dataGridViewCellStyle4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle4.SelectionForeColor = System.Drawing.Color.Black;
            this.CanalName.DefaultCellStyle = dataGridViewCellStyle4;
            this.CanalName.Frozen = true;
            this.CanalName.HeaderText = "Название";
            this.CanalName.Name = "CanalName";
            this.CanalName.ReadOnly = true;
            this.CanalName.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.CanalName.Width = 63;
            // 
            // ChannelAddr
            // 
            dataGridViewCellStyle5.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle5.ForeColor = System.Drawing.Color.Gray;
            dataGridViewCellStyle5.SelectionForeColor = System.Drawing.Color.Gray;
            this.ChannelAddr.DefaultCellStyle = dataGridViewCellStyle5;
            this.ChannelAddr.HeaderText = "Адрес";
            this.ChannelAddr.Name = "ChannelAddr";
            this.ChannelAddr.ReadOnly = true;
            this.ChannelAddr.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.ChannelAddr.Width = 44;
            // 
            // CanalState
            // 
            dataGridViewCellStyle6.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle6.ForeColor = System.Drawing.Color.Maroon;
            dataGridViewCellStyle6.SelectionBackColor = System.Drawing.Color.Red;
            dataGridViewCellStyle6.SelectionForeColor = System.Drawing.Color.Maroon;
            this.CanalState.DefaultCellStyle = dataGridViewCellStyle6;
            this.CanalState.HeaderText = "Состояние";
            this.CanalState.Name = "CanalState";
            this.CanalState.ReadOnly = true;
            this.CanalState.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.CanalState.Width = 67;
            // 
            // MsgsRecvColumn
            // 
            dataGridViewCellStyle7.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle7.ForeColor = System.Drawing.Color.Black;
            dataGridViewCellStyle7.SelectionForeColor = System.Drawing.Color.Black;
            this.MsgsRecvColumn.DefaultCellStyle = dataGridViewCellStyle7;
            this.MsgsRecvColumn.HeaderText = "Сообщений получено";
            this.MsgsRecvColumn.Name = "MsgsRecvColumn";
            this.MsgsRecvColumn.ReadOnly = true;
            this.MsgsRecvColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.MsgsRecvColumn.Width = 108;
            // 
            // MsgsSendedColumn
            // 
            dataGridViewCellStyle8.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle8.ForeColor = System.Drawing.Color.Black;
            dataGridViewCellStyle8.SelectionForeColor = System.Drawing.Color.Black;
            this.MsgsSendedColumn.DefaultCellStyle = dataGridViewCellStyle8;
            this.MsgsSendedColumn.HeaderText = "Сообщений отправлено";
            this.MsgsSendedColumn.Name = "MsgsSendedColumn";
            this.MsgsSendedColumn.ReadOnly = true;
            this.MsgsSendedColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.MsgsSendedColumn.Width = 120;
            // 
            // TotalReceivedByCanal
            // 
            dataGridViewCellStyle9.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle9.ForeColor = System.Drawing.Color.Navy;
            dataGridViewCellStyle9.NullValue = null;
            dataGridViewCellStyle9.SelectionForeColor = System.Drawing.Color.Navy;
            this.TotalReceivedByCanal.DefaultCellStyle = dataGridViewCellStyle9;
            this.TotalReceivedByCanal.HeaderText = "Получено, байт";
            this.TotalReceivedByCanal.Name = "TotalReceivedByCanal";
            this.TotalReceivedByCanal.ReadOnly = true;
            this.TotalReceivedByCanal.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.TotalReceivedByCanal.Width = 81;
            // 
            // TotalSendedByCanal
            // 
            dataGridViewCellStyle10.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle10.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(64)))), ((int)(((byte)(0)))));
            dataGridViewCellStyle10.NullValue = null;
            dataGridViewCellStyle10.SelectionForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(64)))), ((int)(((byte)(0)))));
            this.TotalSendedByCanal.DefaultCellStyle = dataGridViewCellStyle10;
            this.TotalSendedByCanal.HeaderText = "Отправлено, байт";
            this.TotalSendedByCanal.Name = "TotalSendedByCanal";
            this.TotalSendedByCanal.ReadOnly = true;
            this.TotalSendedByCanal.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.TotalSendedByCanal.Width = 93;
            // 
            // SpeedReceivingByCanal
            // 
            dataGridViewCellStyle11.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle11.ForeColor = System.Drawing.Color.Navy;
            dataGridViewCellStyle11.Format = "N2";
            dataGridViewCellStyle11.NullValue = null;
            dataGridViewCellStyle11.SelectionForeColor = System.Drawing.Color.Black;
            this.SpeedReceivingByCanal.DefaultCellStyle = dataGridViewCellStyle11;
            this.SpeedReceivingByCanal.HeaderText = "Входящая скорость, Кбайт/с";
            this.SpeedReceivingByCanal.Name = "SpeedReceivingByCanal";
            this.SpeedReceivingByCanal.ReadOnly = true;
            this.SpeedReceivingByCanal.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.SpeedReceivingByCanal.Width = 108;
            // 
            // SpeedSendingByCanal
            // 
            dataGridViewCellStyle12.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle12.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(64)))), ((int)(((byte)(0)))));
            dataGridViewCellStyle12.Format = "N2";
            dataGridViewCellStyle12.NullValue = null;
            dataGridViewCellStyle12.SelectionForeColor = System.Drawing.Color.Black;
            this.SpeedSendingByCanal.DefaultCellStyle = dataGridViewCellStyle12;
            this.SpeedSendingByCanal.HeaderText = "Исходящая скорость, Кбайт/с";
            this.SpeedSendingByCanal.Name = "SpeedSendingByCanal";
            this.SpeedSendingByCanal.ReadOnly = true;
            this.SpeedSendingByCanal.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.SpeedSendingByCanal.Width = 114;
            // 
            // DownloadPercentColumn
            // 
            dataGridViewCellStyle13.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle13.Format = "N2";
            dataGridViewCellStyle13.NullValue = null;
            dataGridViewCellStyle13.SelectionForeColor = System.Drawing.Color.Black;
            this.DownloadPercentColumn.DefaultCellStyle = dataGridViewCellStyle13;
            this.DownloadPercentColumn.HeaderText = "Скачено";
            this.DownloadPercentColumn.Name = "DownloadPercentColumn";
            this.DownloadPercentColumn.ReadOnly = true;
            this.DownloadPercentColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.DownloadPercentColumn.Width = 55;
            // 
            // UploadPercentCount
            // 
            dataGridViewCellStyle14.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle14.Format = "N2";
            dataGridViewCellStyle14.NullValue = null;
            dataGridViewCellStyle14.SelectionForeColor = System.Drawing.Color.Black;
            this.UploadPercentCount.DefaultCellStyle = dataGridViewCellStyle14;
            this.UploadPercentCount.HeaderText = "Закачено";
            this.UploadPercentCount.Name = "UploadPercentCount";
            this.UploadPercentCount.ReadOnly = true;
            this.UploadPercentCount.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.UploadPercentCount.Width = 61;
            // 
            // TransportStatisticControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.dataGridViewStatistic);
            this.Name = "TransportStatisticControl";
            this.Size = new System.Drawing.Size(809, 337);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewStatistic)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
    /// <summary>
    /// Event data for ChannelSelected, carrying the channel taken from the selected row's Tag.
    /// </summary>
    public class ChannelArgs : EventArgs
    {
        ITransportChannel _ch;
        public ChannelArgs(ITransportChannel ch) { _ch = ch; }
        public ITransportChannel Channel { get { return _ch; } }
    }
}
