/*
 * A modal status window that lists print jobs in a read-only grid and follows progress reported by
 * a print routine through the progress-sink methods. The routine calls UpdateJobStatus once per
 * job change, then exactly one of Complete, Cancelled or Fail to end the run. Each of these calls
 * moves itself to the UI thread when needed. The Abort button only raises IsCancellationRequested,
 * which the print routine must poll. Closing stays blocked until one of the three ending calls has
 * run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.Printing;

namespace Bribevo.Core.Ui
{
    public sealed class SmartPrintStatusDialog : Form, ISmartPrintProgressSink
    {
        /// <summary>
        /// The grid binds to this list. The job objects are shared with the caller, so Status
        /// changes made here show up in the grid.
        /// </summary>
        private readonly BindingList<SmartPrintJob> _jobs;
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _summaryLabel = new Label();
        private readonly Button _closeButton = new Button();
        private readonly Button _cancelButton = new Button();
        /// <summary>
        /// Stays false until Complete, Cancelled or Fail runs. OnFormClosing reads it to refuse
        /// every close attempt before then.
        /// </summary>
        private bool _canClose;

        public SmartPrintStatusDialog(IList<SmartPrintJob> jobs)
        {
            // The caller's list is copied, so later adds or removes on it do not reach the grid. A
            // null list gives an empty grid.
            _jobs = new BindingList<SmartPrintJob>(new List<SmartPrintJob>(jobs ?? Array.Empty<SmartPrintJob>()));
            Text = "青石设计 - 打印状态";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(760, 470);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.FromArgb(244, 244, 244);

            BuildLayout();
            // This binding comes after BuildLayout, because AutoGenerateColumns is set to false
            // there and the five columns already exist. Binding earlier would let the grid
            // generate its own columns.
            _grid.DataSource = _jobs;
            UpdateSummary("正在打印，请勿关闭窗口。");
        }

        /// <summary>
        /// Only set, never reset. The print routine has to check it between jobs to stop.
        /// </summary>
        public bool IsCancellationRequested { get; private set; }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // This cancels every close attempt, including the title-bar button, until a run has
            // ended.
            if (!_canClose)
            {
                e.Cancel = true;
                return;
            }

            base.OnFormClosing(e);
        }

        public void UpdateJobStatus(SmartPrintJob job, string status)
        {
            // If called from a worker thread, the call is re-posted to the UI thread without
            // waiting, and this call returns at once.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<SmartPrintJob, string>(UpdateJobStatus), job, status);
                return;
            }

            // A null job skips the status change, but the grid and summary are still refreshed.
            if (job != null)
            {
                job.Status = status ?? string.Empty;
            }

            _grid.Refresh();
            // Once abort is requested, the abort message stays in place instead of going back to
            // the printing message.
            UpdateSummary(IsCancellationRequested ? "已请求中止，当前图纸完成后停止后续任务。" : "正在打印，请勿关闭窗口。");
            // When this runs on the UI thread inside a long print loop, it processes pending
            // messages. That lets the Abort click and repaints get through.
            Application.DoEvents();
        }

        public void Complete(int successCount)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int>(Complete), successCount);
                return;
            }

            // All three ending calls unlock closing, disable Abort and enable Close. They differ
            // only in the summary text.
            _canClose = true;
            _cancelButton.Enabled = false;
            _closeButton.Enabled = true;
            UpdateSummary("打印完成，成功输出 " + successCount + " 张。");
            _grid.Refresh();
        }

        public void Cancelled(int successCount)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int>(Cancelled), successCount);
                return;
            }

            _canClose = true;
            _cancelButton.Enabled = false;
            _closeButton.Enabled = true;
            UpdateSummary("打印已中止，已完成 " + successCount + " 张。");
            _grid.Refresh();
        }

        public void Fail(string message)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Fail), message);
                return;
            }

            _canClose = true;
            _cancelButton.Enabled = false;
            _closeButton.Enabled = true;
            UpdateSummary("打印失败: " + (message ?? string.Empty));
            _grid.Refresh();
        }

        private void BuildLayout()
        {
            var title = new Label
            {
                Text = "打印状态",
                Location = new Point(18, 16),
                Size = new Size(220, 28),
                Font = new Font(Font.FontFamily, 13F, FontStyle.Bold)
            };
            Controls.Add(title);

            _summaryLabel.Location = new Point(20, 48);
            _summaryLabel.Size = new Size(710, 24);
            _summaryLabel.ForeColor = Color.FromArgb(80, 80, 80);
            Controls.Add(_summaryLabel);

            _grid.Location = new Point(20, 82);
            _grid.Size = new Size(720, 320);
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.AutoGenerateColumns = false;
            _grid.RowHeadersVisible = false;
            _grid.BackgroundColor = Color.White;
            _grid.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(_grid);

            AddTextColumn("SequenceText", "序号", 70);
            AddTextColumn("DrawingName", "图名", 220);
            AddTextColumn("DrawingNo", "图号", 140);
            AddTextColumn("FrameName", "图幅", 140);
            AddTextColumn("Status", "打印状态", 130);

            _cancelButton.Text = "中止";
            _cancelButton.Location = new Point(560, 422);
            _cancelButton.Size = new Size(86, 30);
            // Disabling the button means a second click cannot repeat the request.
            _cancelButton.Click += (sender, args) =>
            {
                IsCancellationRequested = true;
                _cancelButton.Enabled = false;
                UpdateSummary("已请求中止，当前图纸完成后停止后续任务。");
            };
            Controls.Add(_cancelButton);

            _closeButton.Text = "关闭";
            _closeButton.Location = new Point(654, 422);
            _closeButton.Size = new Size(86, 30);
            _closeButton.Enabled = false;
            _closeButton.Click += (sender, args) => Close();
            Controls.Add(_closeButton);
        }

        private void AddTextColumn(string dataPropertyName, string headerText, int width)
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = dataPropertyName,
                HeaderText = headerText,
                Width = width,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }

        private void UpdateSummary(string text)
        {
            // Success needs an exact match on the success status text, while failure only needs
            // the text to contain the failure word. For example, statuses [success, failure plus a
            // reason, null] give success 1 and failed 1. A null status counts as empty.
            var success = _jobs.Count(item => string.Equals(item.Status, "打印成功", StringComparison.OrdinalIgnoreCase));
            var failed = _jobs.Count(item => (item.Status ?? string.Empty).Contains("失败"));
            _summaryLabel.Text = text + " 成功 " + success + "，失败 " + failed + "。";
        }
    }
}
