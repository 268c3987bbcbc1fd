/*
 * Hosts the desktop window that drives a 19-bit delay-line board over a serial port, and lets the
 * user edit, save, load and run timed sequences of bit masks. Every board call goes through
 * WithDevice, which uses a one-slot semaphore to run one call at a time on the thread pool. UI
 * state lives in the busy, running, polling and closing flags, and RefreshControls turns these
 * into enabled controls. User actions bump operationRevision, so a 1.5 s poll readback that
 * started earlier is discarded instead of overwriting newer state. Offline, the bit buttons only
 * edit selectedMask for drafting steps; connected, each toggle is sent at once and the board's
 * readback repaints the buttons. A close request waits until serial work has finished, then the
 * port is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Telnolio.DelayLine.Desktop
{
    /// <summary>
    /// 19-bit delay-line console with optional time sequences.
    /// </summary>
    public sealed class MainForm : Form
    {
        static readonly Color Ink = Color.FromArgb(30, 44, 65);
        static readonly Color Muted = Color.FromArgb(101, 116, 137);
        static readonly Color Blue = Color.FromArgb(32, 94, 173);
        static readonly Color PaleBlue = Color.FromArgb(228, 239, 253);

        readonly ComboBox ports = new ComboBox();
        readonly Button refresh = MakeButton("Refresh", 74, false);
        readonly Button connect = MakeButton("Connect", 100, true);
        readonly Label connection = MakeLabel("Not connected", Muted);
        readonly Label deviceStatus = MakeLabel("Offline — buttons are for preparing time-sequence steps.", Muted);
        readonly Label selectionStatus = MakeLabel("", Muted);
        readonly Label sequenceStatus = MakeLabel("No steps", Muted);
        /// <summary>
        /// Indexed by mask bit: bitButtons[i] shows bit i and is labelled Bit i+1, so the button
        /// "Bit 01" controls mask bit 0.
        /// </summary>
        readonly Button[] bitButtons = new Button[19];
        /// <summary>
        /// Mask drawn by the bit buttons. Only SetSelection writes it, so the value and the button
        /// colours stay in step. Offline it is the draft for new steps; connected it follows the
        /// board's readback.
        /// </summary>
        int selectedMask;
        readonly Button bypass = MakeButton("Bypass", 85, false);
        /// <summary>
        /// Bumped by every user-started device action and by DisconnectCore. PollState compares it
        /// before and after its read to drop results that a newer action has overtaken.
        /// </summary>
        int operationRevision;
        readonly DataGridView sequenceGrid = MakeGrid();
        readonly TextBox activity = new TextBox();
        readonly NumericUpDown holdMs = new NumericUpDown();
        readonly CheckBox repeat = new CheckBox();
        readonly Button add = MakeButton("Add step", 100, false);
        readonly Button replace = MakeButton("Update step", 105, false);
        readonly Button load = MakeButton("Apply step", 87, false);
        readonly Button remove = MakeButton("Remove", 75, false);
        readonly Button up = MakeButton("Up", 46, false);
        readonly Button down = MakeButton("Down", 60, false);
        readonly Button open = MakeButton("Open...", 73, false);
        readonly Button save = MakeButton("Save...", 73, false);
        readonly Button run = MakeButton("Run sequence", 123, true);
        readonly Button stop = MakeButton("Stop", 75, false);
        /// <summary>
        /// Ticks on the UI thread every 1.5 s. Each tick starts PollState, which returns at once
        /// while offline or while another operation or poll is active.
        /// </summary>
        readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 1500 };
        /// <summary>
        /// Lets only one serial operation run at a time. WithDevice and DisconnectCore both acquire
        /// it, so disposing the port never overlaps a command.
        /// </summary>
        readonly SemaphoreSlim deviceGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Editable sequence. RefreshSteps rebuilds the grid from it, so a grid row index equals a
        /// list index.
        /// </summary>
        readonly List<SequenceStep> steps = new List<SequenceStep>();
        readonly ToolTip tips = new ToolTip();

        DeviceClient client;
        DeviceSnapshot snapshot;
        CancellationTokenSource loopCancellation;
        /// <summary>
        /// busy covers connecting and single applies, running the sequence loop, polling one poll
        /// read, and closing the final shutdown. mayClose lets the second Close call through, and
        /// closeRequested remembers a close that was asked for during work.
        /// </summary>
        bool busy, polling, running, closing, mayClose, closeRequested;
        /// <summary>
        /// Set by every step edit and cleared only by a successful save or open. It drives the
        /// title asterisk and the prompt in ConfirmUnsaved.
        /// </summary>
        bool dirty;
        string sequencePath;

        /// <summary>
        /// Creates the Windows Forms layout and wiring.
        /// </summary>
        public MainForm()
        {
            Text = "Telnolio | 19-bit DelayLine Desktop";
            Font = new Font("Segoe UI", 9F);
            ForeColor = Ink;
            BackColor = Color.FromArgb(242, 245, 249);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(1100, 660);
            MinimumSize = new Size(960, 560);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // The layout must exist before RefreshPorts and RefreshControls touch its controls.
            BuildLayout();
            WireEvents();
            RefreshPorts();
            RefreshControls();
            DoubleBuffered = true;
            Log("Ready. Connect to control the delay bits, or build a time sequence offline.");
            // After the form first appears, it is fitted to the working area of its screen.
            Shown += delegate
            {
                var work = Screen.FromControl(this).WorkingArea;
                if (Width > work.Width || Height > work.Height)
                {
                    // The minimum size is lowered first because a Size below MinimumSize would be
                    // clamped back. The form is then shrunk and centred in the working area.
                    MinimumSize = new Size(Math.Min(MinimumSize.Width, work.Width),
                                           Math.Min(MinimumSize.Height, work.Height));
                    Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
                    Location = new Point(work.Left + (work.Width - Width) / 2,
                                         work.Top + (work.Height - Height) / 2);
                }
            };
            // Polling can start now: PollState returns while no client is connected.
            poll.Start();
        }

        /// <summary>
        /// Fill-docked labels that cut off long text with an ellipsis. Callers that need a fixed
        /// size reset Dock, as the connection label does.
        /// </summary>
        static Label MakeLabel(string text, Color color)
        {
            return new Label { Text = text, ForeColor = color, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        }

        /// <summary>
        /// Primary buttons are blue with white text, the rest white with ink text. FlatAppearance
        /// has no setter, so the nested initializer changes the existing object in place.
        /// </summary>
        static Button MakeButton(string text, int width, bool primary = false)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 29,
                Margin = new Padding(0, 3, 6, 3),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Blue : Color.White,
                ForeColor = primary ? Color.White : Ink,
                UseVisualStyleBackColor = false,
                FlatAppearance =
                {
                    BorderColor = primary ? Blue : Color.FromArgb(204, 213, 225),
                    MouseOverBackColor = primary ? Color.FromArgb(23, 76, 145) : PaleBlue
                }
            };
        }

        /// <summary>
        /// Styled read-only list with whole-row selection, one selected row at a time, and no user
        /// row adds, deletes or resizing.
        /// </summary>
        static DataGridView MakeGrid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 29,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = Color.FromArgb(232, 237, 243),
                Margin = new Padding(0, 6, 0, 6),
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(237, 242, 248),
                    ForeColor = Muted,
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                    Padding = new Padding(5, 0, 0, 0),
                    SelectionBackColor = Color.FromArgb(237, 242, 248)
                },
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    // Mono does not fill a replaced style's font from the grid, so it is set here.
                    Font = new Font("Segoe UI", 9F),
                    BackColor = Color.White,
                    ForeColor = Ink,
                    SelectionBackColor = PaleBlue,
                    SelectionForeColor = Ink,
                    Padding = new Padding(5, 0, 0, 0)
                },
                AlternatingRowsDefaultCellStyle =
                {
                    BackColor = Color.FromArgb(249, 251, 253)
                },
                RowTemplate =
                {
                    Height = 21
                }
            };
        }

        /// <summary>
        /// Single-row strip that scrolls instead of wrapping when the window is narrow.
        /// </summary>
        static FlowLayoutPanel Flow(params Control[] controls)
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty, AutoScroll = true };
            panel.Controls.AddRange(controls);
            return panel;
        }

        static TableLayoutPanel MakeLayout(int columns, int rows)
        {
            return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows, Margin = Padding.Empty, Padding = Padding.Empty };
        }

        static Label Caption(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 8, 7, 0),
                ForeColor = Muted
            };
        }

        /// <summary>
        /// Root rows, top to bottom: header 56 px, port bar 36, device status 28, the two work
        /// panels taking the remaining height, activity log 68 and footer 23.
        /// </summary>
        void BuildLayout()
        {
            var root = MakeLayout(1, 6);
            root.Padding = new Padding(20, 14, 20, 10);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (var height in new[] { 56, 36, 28 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
            Controls.Add(root);

            var header = MakeLayout(2, 2);
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var title = MakeLabel("19-bit DelayLine", Ink);
            title.Font = new Font("Segoe UI Semibold", 19F);
            header.Controls.Add(title, 0, 0);
            header.Controls.Add(MakeLabel("Desktop control", Muted), 0, 1);
            var brand = MakeLabel("TELNOLIO", Blue);
            brand.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            brand.TextAlign = ContentAlignment.MiddleRight;
            header.Controls.Add(brand, 1, 0);
            var edition = MakeLabel("DESKTOP EDITION  2.2", Muted);
            edition.TextAlign = ContentAlignment.MiddleRight;
            header.Controls.Add(edition, 1, 1);
            root.Controls.Add(header, 0, 0);

            ports.Width = 135;
            ports.DropDownStyle = ComboBoxStyle.DropDownList;
            ports.Margin = new Padding(0, 5, 8, 0);
            connection.Dock = DockStyle.None;
            connection.Size = new Size(400, 32);
            connection.Margin = new Padding(12, 0, 0, 0);
            root.Controls.Add(Flow(Caption("Serial port"), ports, refresh, connect, connection), 0, 1);
            root.Controls.Add(deviceStatus, 0, 2);

            // The left panel holds the bit buttons (42 % of the width) and the right panel holds
            // the time sequence (58 %).
            var columns = MakeLayout(2, 1);
            columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            columns.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(columns, 0, 3);
            var controlPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12), Margin = new Padding(0, 2, 7, 7) };
            var timePanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12), Margin = new Padding(7, 2, 0, 7) };
            columns.Controls.Add(controlPanel, 0, 0); columns.Controls.Add(timePanel, 1, 0);

            var controlStack = MakeLayout(1, 5);
            controlStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            controlStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            controlStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            controlStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 200));
            controlStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            controlStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            controlPanel.Controls.Add(controlStack);
            var controlTitle = MakeLabel("Delay bits", Ink); controlTitle.Font = new Font(Font, FontStyle.Bold);
            controlStack.Controls.Add(controlTitle, 0, 0);
            controlStack.Controls.Add(MakeLabel("Click a button to toggle a bit.\nBlue = Delay   /   Gray = Bypass", Muted), 0, 1);
            // Five columns by four rows give 20 cells. Bits fill cells 0 to 18 left to right, so
            // index 7 lands at column 2, row 1. The bypass button takes the last cell, (4,3).
            var grid = MakeLayout(5, 4);
            for (int i = 0; i < 5; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            for (int i = 0; i < 4; i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            for (int index = 0; index < 19; index++)
            {
                var button = MakeButton("Bit " + (index + 1).ToString("00"), 80);
                button.Dock = DockStyle.Fill;
                button.Margin = new Padding(3, 5, 3, 5);
                button.Tag = index;
                bitButtons[index] = button;
                // A for-loop variable is shared by all iterations, so each handler needs its own
                // copy. Without it, every button would see the final value 19.
                int captured = index;
                // XOR flips only this bit. With selectedMask 5 (bits 0 and 2), clicking Bit 02
                // (captured 1) applies 7.
                button.Click += async delegate { await ApplyMask(selectedMask ^ (1 << captured)); };
                grid.Controls.Add(button, index % 5, index / 5);
            }
            bypass.Dock = DockStyle.Fill;
            bypass.Margin = new Padding(3, 5, 3, 5);
            grid.Controls.Add(bypass, 4, 3);
            controlStack.Controls.Add(grid, 0, 2);
            controlStack.Controls.Add(selectionStatus, 0, 3);
            controlStack.Controls.Add(MakeLabel("When connected, button changes apply immediately.\nAdd step saves the current buttons to the sequence.", Muted), 0, 4);
            tips.SetToolTip(bypass, "Turn all delay bits off (optical bypass).");

            var timeStack = MakeLayout(1, 7);
            timeStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (var height in new[] { 26, 22, 36, 36 }) timeStack.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            timeStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            timeStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            timeStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            timePanel.Controls.Add(timeStack);
            var timeTitle = MakeLabel("Time sequence", Ink); timeTitle.Font = new Font(Font, FontStyle.Bold);
            timeStack.Controls.Add(timeTitle, 0, 0);
            timeStack.Controls.Add(MakeLabel("Set the buttons and hold time, then add a step.", Muted), 0, 1);
            // This range matches the limits that ValidateStep and SequenceFile enforce, so a step
            // built from this editor always passes validation.
            holdMs.Minimum = 250; holdMs.Maximum = 3600000; holdMs.Increment = 250; holdMs.Value = 1000; holdMs.Width = 100; holdMs.ThousandsSeparator = true;
            holdMs.Margin = new Padding(0, 5, 12, 0);
            timeStack.Controls.Add(Flow(Caption("Hold (ms)"), holdMs, add, replace), 0, 2);
            timeStack.Controls.Add(Flow(load, remove, up, down, open, save), 0, 3);
            sequenceGrid.ReadOnly = true;
            sequenceGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Step", Width = 52, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
            sequenceGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Active bits", FillWeight = 100 });
            sequenceGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Hold (ms)", Width = 95, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
            // With sorting off, grid row order keeps matching the steps list that RefreshSteps and
            // SelectedStep rely on.
            foreach (DataGridViewColumn column in sequenceGrid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
            timeStack.Controls.Add(sequenceGrid, 0, 4);
            repeat.Text = "Repeat"; repeat.Checked = true; repeat.AutoSize = true;
            repeat.Margin = new Padding(0, 8, 18, 0);
            timeStack.Controls.Add(Flow(repeat, run, stop), 0, 5);
            timeStack.Controls.Add(sequenceStatus, 0, 6);

            var activityPanel = MakeLayout(1, 2);
            activityPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            activityPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            activityPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            activityPanel.Controls.Add(MakeLabel("Activity", Muted), 0, 0);
            activity.Dock = DockStyle.Fill; activity.Multiline = true; activity.ReadOnly = true;
            activity.ScrollBars = ScrollBars.Vertical; activity.BackColor = Color.White;
            activity.ForeColor = Muted; activity.BorderStyle = BorderStyle.FixedSingle;
            activityPanel.Controls.Add(activity, 0, 1);
            root.Controls.Add(activityPanel, 0, 4);
            var footer = MakeLabel("Ctrl+O / Ctrl+S  Open / Save time sequence    |    Esc  Stop    |    Stop holds the last applied state.", Muted);
            footer.Font = new Font("Segoe UI", 8F);
            root.Controls.Add(footer, 0, 5);
            tips.SetToolTip(holdMs, "Time held after each step is applied and its output readback is verified.");
            tips.SetToolTip(load, "Apply this step to the connected board, or load its buttons while offline.");
        }

        void WireEvents()
        {
            refresh.Click += delegate { RefreshPorts(); };
            connect.Click += async delegate { await ConnectOrDisconnect(); };
            bypass.Click += async delegate { await ApplyMask(0); };
            sequenceGrid.SelectionChanged += delegate { RefreshControls(); };
            // A RowIndex of -1 means the header was double-clicked, which is ignored. A step loads
            // only when no other operation is running.
            sequenceGrid.CellDoubleClick += async delegate (object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0 && !running && !busy) await LoadStep(); };
            add.Click += delegate
            {
                // The 10,000-step cap matches the count that SequenceFile.Read and Write accept.
                if (steps.Count >= 10000) { Log("Maximum 10,000 steps reached."); return; }
                steps.Add(new SequenceStep { Mask = SelectedMask(), HoldMs = (int)holdMs.Value });
                // RefreshSteps selects the new last row.
                MarkDirty(); RefreshSteps(steps.Count - 1);
            };
            replace.Click += delegate
            {
                // Overwrites the selected step with the current buttons and hold time, keeping its
                // position.
                int index = SelectedStep(); if (index < 0) return;
                steps[index] = new SequenceStep { Mask = SelectedMask(), HoldMs = (int)holdMs.Value };
                MarkDirty(); RefreshSteps(index);
            };
            load.Click += async delegate { await LoadStep(); };
            // After a removal the same index is selected again, or the new last row if the last
            // was removed. On an empty list -1 is passed and no row is selected.
            remove.Click += delegate { int index = SelectedStep(); if (index < 0) return; steps.RemoveAt(index); MarkDirty(); RefreshSteps(Math.Min(index, steps.Count - 1)); };
            up.Click += delegate { MoveStep(-1); };
            down.Click += delegate { MoveStep(1); };
            open.Click += delegate { OpenSequence(); };
            save.Click += delegate { SaveSequence(); };
            run.Click += async delegate { await RunSequence(); };
            stop.Click += delegate { StopSequence(); };
            // PollState is awaited inside the Tick handler, so its exceptions stay inside its own
            // handling.
            poll.Tick += async delegate { await PollState(); };
            FormClosing += OnClosing;
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Esc is the sequence emergency stop.
                if (running && e.KeyCode == Keys.Escape)
                {
                    StopSequence();
                    e.Handled = e.SuppressKeyPress = true;
                    return;
                }
                // Shortcuts check the button's enabled state, so they do nothing while busy,
                // running or closing. Ctrl+S also needs at least one step.
                if (e.Control && e.KeyCode == Keys.S && save.Enabled)
                {
                    e.Handled = e.SuppressKeyPress = true;
                    SaveSequence();
                }
                else if (e.Control && e.KeyCode == Keys.O && open.Enabled)
                {
                    e.Handled = e.SuppressKeyPress = true;
                    OpenSequence();
                }
            };
        }

        void RefreshPorts()
        {
            string selected = ports.SelectedItem as string;
            // Ordering by length and then by name puts COM2 before COM10, which plain string order
            // would reverse.
            var names = SerialPort.GetPortNames().OrderBy(n => n.Length).ThenBy(n => n).ToArray();
            ports.Items.Clear(); ports.Items.AddRange(names);
            // The previous choice is kept if that port still exists; otherwise the first port is
            // selected.
            if (selected != null && names.Contains(selected)) ports.SelectedItem = selected;
            else if (names.Length > 0) ports.SelectedIndex = 0;
            RefreshControls();
        }

        int SelectedMask()
        {
            return selectedMask;
        }

        /// <summary>
        /// Sets selectedMask and repaints the buttons. Colours and accessible names are assigned
        /// only when they differ, so the 1.5 s polls do not redraw all 19 buttons each time.
        /// </summary>
        void SetSelection(int mask)
        {
            selectedMask = mask;
            for (int index = 0; index < 19; index++)
            {
                if (bitButtons[index] == null) continue;
                bool enabled = (mask & (1 << index)) != 0;
                Color color = enabled ? Blue : Color.FromArgb(241, 244, 248);
                if (bitButtons[index].BackColor != color)
                {
                    bitButtons[index].BackColor = color;
                    bitButtons[index].ForeColor = enabled ? Color.White : Ink;
                    bitButtons[index].FlatAppearance.BorderColor = enabled ? Blue : Color.FromArgb(204, 213, 225);
                    bitButtons[index].FlatAppearance.MouseOverBackColor = enabled ? Color.FromArgb(23, 76, 145) : PaleBlue;
                }
                string accessibleName = "Bit " + (index + 1) + (enabled ? " delay active" : " bypass");
                if (bitButtons[index].AccessibleName != accessibleName)
                    bitButtons[index].AccessibleName = accessibleName;
            }
            // The bypass button is highlighted only when every bit is off.
            Color bypassColor = mask == 0 ? PaleBlue : Color.White;
            if (bypass.BackColor != bypassColor) bypass.BackColor = bypassColor;
            UpdateSelectionSummary();
        }

        /// <summary>
        /// Counts the set bits among 0 to 18. For example, mask 7 reads "3 of 19 delay bits
        /// active".
        /// </summary>
        void UpdateSelectionSummary()
        {
            int active = Enumerable.Range(0, 19).Count(index => (selectedMask & (1 << index)) != 0);
            string summary = selectedMask == 0 ? "Optical bypass — all bits bypassed" : active + " of 19 delay bits active";
            if (selectionStatus.Text != summary) selectionStatus.Text = summary;
        }

        /// <summary>
        /// Always stores the newest snapshot, but repaints only when the mask or TTL mode differs
        /// from the previous one. Control enablement is recomputed only when the TTL mode changes
        /// or on the first snapshot after connecting.
        /// </summary>
        void ShowSnapshot(DeviceSnapshot state)
        {
            bool stateChanged = snapshot == null || snapshot.Mask != state.Mask || snapshot.TtlMode != state.TtlMode;
            bool modeChanged = snapshot == null || snapshot.TtlMode != state.TtlMode;
            snapshot = state;
            if (!stateChanged) return;
            SetSelection(state.Mask);
            deviceStatus.Text = state.TtlMode
                ? "External TTL mode — computer control is disabled."
                : "Connected — click the buttons to control the delay line.";
            deviceStatus.ForeColor = state.TtlMode ? Color.FromArgb(155, 93, 8) : Ink;
            if (modeChanged)
                RefreshControls();
        }

        /// <summary>
        /// Once snapshot is null, RefreshControls treats the board state as unknown, which keeps
        /// Run disabled.
        /// </summary>
        void ClearReadback()
        {
            snapshot = null;
            deviceStatus.Text = "Offline — buttons are for preparing time-sequence steps.";
            deviceStatus.ForeColor = Muted;
        }

        /// <summary>
        /// Derives each control's enabled state from the flags, the client and the snapshot. Call
        /// it after any of these changes.
        /// </summary>
        void RefreshControls()
        {
            bool idle = !busy && !running && !closing;
            // Running a sequence needs an open port, a readback, and a board that is not in TTL
            // mode.
            bool connected = idle && client != null && snapshot != null && !snapshot.TtlMode;
            ports.Enabled = idle && client == null;
            refresh.Enabled = ports.Enabled;
            connect.Enabled = idle && (client != null || ports.SelectedItem != null);
            connect.Text = client == null ? "Connect" : "Disconnect";
            // Bit buttons work offline for drafting steps. While connected they work only with a
            // non-TTL readback, so a client with no snapshot disables them.
            bool deviceControlsEnabled = idle && (client == null || (snapshot != null && !snapshot.TtlMode));
            foreach (var button in bitButtons) if (button != null && button.Enabled != deviceControlsEnabled) button.Enabled = deviceControlsEnabled;
            bypass.Enabled = deviceControlsEnabled;
            // The grid stays enabled while busy, so a row can still be selected; only a run or
            // shutdown freezes it.
            sequenceGrid.Enabled = !running && !closing;
            add.Enabled = open.Enabled = holdMs.Enabled = repeat.Enabled = idle;
            save.Enabled = idle && steps.Count > 0;
            int selected = SelectedStep();
            remove.Enabled = load.Enabled = replace.Enabled = idle && selected >= 0;
            up.Enabled = idle && selected > 0;
            down.Enabled = idle && selected >= 0 && selected < steps.Count - 1;
            run.Enabled = connected && steps.Count > 0;
            // Stop is enabled only during a run that has not yet been asked to cancel.
            stop.Enabled = running && loopCancellation != null && !loopCancellation.IsCancellationRequested;
            UpdateSelectionSummary();
        }

        /// <summary>
        /// Keeps the log bounded: past 250 lines the oldest 100 are dropped, so 251 lines become
        /// 151 before the new line is appended.
        /// </summary>
        void Log(string text)
        {
            if (activity.Lines.Length > 250) activity.Lines = activity.Lines.Skip(100).ToArray();
            activity.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine);
        }

        /// <summary>
        /// Runs one board call under deviceGate on the thread pool and resumes on the UI context
        /// with its result. The client is read after the gate is acquired, so a disconnect that
        /// finished in the meantime makes the call fail with InvalidOperationException.
        /// </summary>
        async Task<T> WithDevice<T>(Func<DeviceClient, T> action)
        {
            await deviceGate.WaitAsync();
            try
            {
                var current = client;
                if (current == null) throw new InvalidOperationException("The board is disconnected.");
                return await Task.Run(() => action(current));
            }
            finally { deviceGate.Release(); }
        }

        async Task DisconnectCore()
        {
            // Invalidate in-flight UI readbacks before waiting for the serial gate.
            operationRevision++;
            var current = client;
            // Clearing client before waiting makes any WithDevice call queued behind the gate fail
            // instead of reaching a port that is being disposed.
            client = null;
            ClearReadback();
            if (current != null)
            {
                // Waits for an in-flight command to finish, then disposes the port on the thread
                // pool.
                await deviceGate.WaitAsync();
                try { await Task.Run(() => current.Dispose()); }
                finally { deviceGate.Release(); }
            }
            connection.Text = "Not connected";
            connection.ForeColor = Muted;
        }

        /// <summary>
        /// Every device failure ends in a full disconnect, because the board's real output is
        /// unknown after a failed command. Errors from closing the port are only logged, so the
        /// original error is still reported.
        /// </summary>
        async Task HandleDeviceError(Exception error)
        {
            try { await DisconnectCore(); }
            catch (Exception closeError) { Log("Port close: " + closeError.Message); }
            deviceStatus.Text = "Connection stopped. Reconnect to read the actual output state.";
            deviceStatus.ForeColor = Color.Firebrick;
            Log("ERROR: " + error.Message + " Outputs may retain the last or a partially applied setting.");
        }

        /// <summary>
        /// A close requested during work is replayed through BeginInvoke, so it runs after the
        /// current handler has returned and cleared its flags.
        /// </summary>
        void FinishOperation()
        {
            RefreshControls();
            if (closeRequested && !busy && !running && !closing)
                BeginInvoke((Action)Close);
        }

        async Task ConnectOrDisconnect()
        {
            // Connect and disconnect are ignored while another operation, a run or shutdown is in
            // progress.
            if (busy || running || closing) return;
            operationRevision++;
            busy = true; RefreshControls();
            try
            {
                if (client != null)
                {
                    await DisconnectCore();
                    deviceStatus.Text = "Disconnected. Board outputs are unchanged.";
                    deviceStatus.ForeColor = Muted;
                    Log("Disconnected; board outputs are unchanged.");
                    return;
                }

                // Opening and identification run off the UI thread.
                string name = ports.SelectedItem as string;
                if (name == null) return;
                connection.Text = "Connecting...";
                // Open and Identify run together on the thread pool. If Identify throws, the port
                // just opened is disposed before the error reaches HandleDeviceError, so no
                // half-open client is kept.
                var result = await Task.Run(() =>
                {
                    var opened = DeviceClient.Open(name);
                    try { return Tuple.Create(opened, opened.Identify()); }
                    catch { opened.Dispose(); throw; }
                });
                client = result.Item1;
                ShowSnapshot(result.Item2);
                // SetSelection also runs when ShowSnapshot saw no change, so the buttons always
                // show the board's mask after connecting.
                SetSelection(result.Item2.Mask);
                connection.Text = name + " connected";
                connection.ForeColor = Blue;
                Log("Connected to " + name + ". Device state read; no output setting was sent.");
            }
            catch (Exception error) { await HandleDeviceError(error); }
            finally { busy = false; FinishOperation(); }
        }

        /// <summary>
        /// Returns without effect while another operation runs or the board is in TTL mode. Offline
        /// it only redraws the selection. Connected, it sends the mask, and the buttons follow the
        /// board's readback rather than the requested value.
        /// </summary>
        async Task ApplyMask(int mask)
        {
            if (busy || running || closing || (snapshot != null && snapshot.TtlMode)) return;
            // The bump makes any poll already in flight discard its older readback.
            operationRevision++;
            if (client == null) { SetSelection(mask); return; }
            busy = true; RefreshControls();
            try
            {
                ShowSnapshot(await WithDevice(c => c.SetMask(mask)));
                Log(SequenceFile.Describe(mask) + ".");
            }
            catch (Exception error) { await HandleDeviceError(error); }
            finally { busy = false; FinishOperation(); }
        }

        async Task PollState()
        {
            // The polling flag stops timer ticks from overlapping, because a tick can fire while
            // the previous poll is still awaiting the gate.
            if (polling || busy || running || closing || client == null) return;
            polling = true;
            // The revision and client captured here are compared after the read to tell whether
            // anything changed in the meantime.
            int revision = operationRevision;
            var polledClient = client;
            try
            {
                var state = await WithDevice(c => c.ReadState());
                // Discard readback that lost a race with a user toggle or disconnect.
                if (revision == operationRevision && client == polledClient && !busy && !running && !closing)
                    ShowSnapshot(state);
            }
            catch (Exception error)
            {
                // A poll error disconnects only if nothing else happened in the meantime;
                // otherwise the newer action keeps control of the connection state.
                if (revision == operationRevision && client == polledClient && !busy && !running && !closing)
                {
                    await HandleDeviceError(error);
                    RefreshControls();
                }
            }
            finally
            {
                polling = false;
                // Replays a close that was held back because this poll was in flight.
                if (closeRequested && !busy && !running && !closing) BeginInvoke((Action)Close);
            }
        }

        /// <summary>
        /// Returns -1 when no row is current.
        /// </summary>
        int SelectedStep()
        {
            return sequenceGrid.CurrentRow == null ? -1 : sequenceGrid.CurrentRow.Index;
        }

        void MarkDirty()
        {
            dirty = true;
            UpdateTitle();
        }

        /// <summary>
        /// The title shows the file name and an asterisk for unsaved edits, for example "… —
        /// steps.json *".
        /// </summary>
        void UpdateTitle()
        {
            Text = "Telnolio | 19-bit DelayLine Desktop" +
                   (sequencePath == null ? "" : " — " + System.IO.Path.GetFileName(sequencePath)) +
                   (dirty ? " *" : "");
        }

        /// <summary>
        /// Rebuilds every row from steps, then selects the given index. An index out of range
        /// leaves no row selected.
        /// </summary>
        void RefreshSteps(int selected)
        {
            sequenceGrid.Rows.Clear();
            for (int index = 0; index < steps.Count; index++)
            {
                int row = sequenceGrid.Rows.Add(index + 1, SequenceFile.Describe(steps[index].Mask), steps[index].HoldMs.ToString("N0"));
                sequenceGrid.Rows[row].Cells[1].ToolTipText = SequenceFile.Describe(steps[index].Mask);
            }
            if (selected >= 0 && selected < steps.Count) sequenceGrid.CurrentCell = sequenceGrid.Rows[selected].Cells[0];
            sequenceStatus.Text = steps.Count == 0 ? "No steps — add the current selection to begin."
                : steps.Count + " steps  ·  Hold starts after verified application.";
            RefreshControls();
        }

        /// <summary>
        /// Copies the step's hold time into the editor, then applies its mask. Offline this only
        /// redraws the buttons, which gives an editable copy of the step.
        /// </summary>
        async Task LoadStep()
        {
            int index = SelectedStep(); if (index < 0 || index >= steps.Count || busy || running) return;
            holdMs.Value = steps[index].HoldMs;
            await ApplyMask(steps[index].Mask);
        }

        /// <summary>
        /// Moves the selected step by one place: moving row 2 up (offset -1) removes it and
        /// reinserts it at index 1, then selects it there. Moves past either end are ignored.
        /// </summary>
        void MoveStep(int offset)
        {
            int from = SelectedStep(), to = from + offset;
            if (from < 0 || to < 0 || to >= steps.Count) return;
            SequenceStep value = steps[from];
            steps.RemoveAt(from); steps.Insert(to, value);
            MarkDirty(); RefreshSteps(to);
        }

        /// <summary>
        /// Returns true to go on. No discards the edits, Yes goes on only if the save completes,
        /// and Cancel aborts; a cancelled save dialog also aborts.
        /// </summary>
        bool ConfirmUnsaved()
        {
            if (!dirty) return true;
            var answer = MessageBox.Show(this, "Save changes to the sequence?", "Unsaved sequence",
                                         MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return false;
            return answer != DialogResult.Yes || SaveSequence();
        }

        /// <summary>
        /// Returns whether the file was written, so ConfirmUnsaved can abort when the dialog is
        /// cancelled or writing fails. Errors are shown in a message box, not the log.
        /// </summary>
        bool SaveSequence()
        {
            try
            {
                using (var saveDialog = new SaveFileDialog
                {
                    Filter = "DelayLine sequence (*.json)|*.json",
                    FileName = sequencePath == null ? "delayline-sequence.json" : System.IO.Path.GetFileName(sequencePath),
                    DefaultExt = "json"
                })
                {
                    if (saveDialog.ShowDialog(this) != DialogResult.OK) return false;
                    SequenceFile.Write(saveDialog.FileName, steps);
                    // The path and dirty flag change only after Write has succeeded.
                    sequencePath = saveDialog.FileName;
                    dirty = false;
                    UpdateTitle();
                    Log("Saved sequence: " + sequencePath);
                    return true;
                }
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Cannot save sequence", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
        }

        void OpenSequence()
        {
            if (!ConfirmUnsaved()) return;
            try
            {
                using (var openDialog = new OpenFileDialog { Filter = "DelayLine sequence (*.json)|*.json", CheckFileExists = true })
                {
                    if (openDialog.ShowDialog(this) != DialogResult.OK) return;
                    // Read validates the whole file first, so a rejected file leaves the current
                    // steps untouched.
                    var loaded = SequenceFile.Read(openDialog.FileName);
                    steps.Clear(); steps.AddRange(loaded); sequencePath = openDialog.FileName; dirty = false; UpdateTitle();
                    // Opening never contacts the board.
                    RefreshSteps(0); Log("Opened " + steps.Count + " steps. Outputs are unchanged.");
                }
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Cannot open sequence", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Returns at once when no run is active. Cancelling only ends the hold wait; a serial
        /// command that is already running completes first.
        /// </summary>
        void StopSequence()
        {
            if (loopCancellation == null) return;
            // Set first: a cancelled hold can finish the run inside Cancel and set its own status.
            sequenceStatus.Text = "Stopping after the current command...";
            loopCancellation.Cancel();
            RefreshControls();
        }

        /// <summary>
        /// Sends each step's mask, shows the readback, then waits for the hold time. With Repeat
        /// checked it cycles until Stop, Esc or an error. The run uses a copy of the steps and of
        /// the Repeat setting taken at the start. A board error ends in HandleDeviceError, which
        /// disconnects.
        /// </summary>
        async Task RunSequence()
        {
            // Run.Enabled already requires a non-TTL connection and at least one step.
            if (!run.Enabled) return;
            operationRevision++;
            running = true;
            loopCancellation = new CancellationTokenSource();
            var token = loopCancellation.Token;
            var runSteps = steps.Select(s => new SequenceStep { Mask = s.Mask, HoldMs = s.HoldMs }).ToList();
            bool repeats = repeat.Checked;
            RefreshControls(); Log("Sequence started.");
            try
            {
                int cycle = 0;
                // The loop body runs at least one full cycle, even when Repeat is off.
                do
                {
                    cycle++; int index = 0;
                    while (index < runSteps.Count)
                    {
                        // Checked before each command, so a Stop during a command prevents the
                        // next one from being sent.
                        token.ThrowIfCancellationRequested();
                        var step = runSteps[index];
                        var state = await WithDevice(c => c.SetMask(step.Mask));
                        ShowSnapshot(state);
                        // Highlights the running step; rows match runSteps because step editing is
                        // disabled during a run.
                        sequenceGrid.CurrentCell = sequenceGrid.Rows[index].Cells[0];
                        sequenceStatus.Text = string.Format("Cycle {0}  ·  Step {1}/{2}  ·  Holding {3:N0} ms", cycle, index + 1, runSteps.Count, step.HoldMs);
                        // Also checked before the hold, so a Stop that arrives during the command
                        // skips the wait.
                        token.ThrowIfCancellationRequested();
                        // Stop/Esc interrupts a hold without interrupting serial commands.
                        await Task.Delay(step.HoldMs, token);
                        ++index;
                    }
                } while (repeats);
                // Reached only when Repeat is off and one cycle has finished.
                sequenceStatus.Text = "Sequence complete. Last applied state held.";
                Log(sequenceStatus.Text);
            }
            catch (OperationCanceledException) { sequenceStatus.Text = "Stopped. Last confirmed state held."; Log(sequenceStatus.Text); }
            catch (Exception error) { sequenceStatus.Text = "Sequence stopped on error."; await HandleDeviceError(error); }
            finally
            {
                running = false;
                // The token source is disposed and cleared, so StopSequence and the Stop button
                // see no active run.
                loopCancellation.Dispose();
                loopCancellation = null;
                FinishOperation();
            }
        }

        /// <summary>
        /// The first pass always cancels the close. When the form is idle, it asks about unsaved
        /// steps, disconnects, then sets mayClose and calls Close again, which this handler lets
        /// through. e.Cancel must be set before the first await, because the event args are read as
        /// soon as the handler yields.
        /// </summary>
        async void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (mayClose) return;
            e.Cancel = true;
            if (closing) return;
            // Serial operations are never interrupted by form closure; close after the gate is free.
            if (busy || running || polling)
            {
                // A close during work stops any run, and FinishOperation or PollState replays it
                // once the flags clear.
                closeRequested = true;
                StopSequence();
                return;
            }
            // Cleared here so a later close that is cancelled by the user is not replayed.
            closeRequested = false;
            if (!ConfirmUnsaved()) return;
            // The closing flag blocks every other operation, and polling stops before the port is
            // released.
            closing = true; poll.Stop(); RefreshControls();
            try { await DisconnectCore(); }
            catch (Exception error) { Log(error.Message); }
            mayClose = true; Close();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer and tooltip are not in Controls, so they are disposed here; the base class
            // disposes the child controls.
            if (disposing) { poll.Dispose(); tips.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
