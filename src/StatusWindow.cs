/*
 * Builds the main window as a single-column table of nine rows and turns the Leveler's current
 * state into what those controls show. Render reads leveler.Current, RecentChanges and Paused, and
 * pushes them into the header pill, the labels, the member list and the buttons. User actions are
 * raised as events for other code to handle; the log link is the exception and calls
 * TrayApp.OpenLog directly. When the user closes the window it is hidden instead of closed, unless
 * AllowClose has been set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VoiceLeveler.UI
{
    /// <summary>
    /// The status window. Closing it hides rather than exits, because the tray icon is how people get back to
    /// Voice Leveler and the background work has to carry on either way.
    /// </summary>
    internal sealed class StatusWindow : Form
    {
        private readonly Header header = new Header();
        private readonly Label headline = new Label();
        private readonly Label detail = new Label();
        /// <summary>
        /// Its text switches between Start and Restart in Render.
        /// </summary>
        private readonly ActionButton discordButton = new ActionButton("Start Discord", true);
        private readonly Panel welcome = new Panel();
        /// <summary>
        /// The checkbox inside the welcome panel; separate from the footer's autostart box.
        /// </summary>
        private readonly CheckBox welcomeAutostart = new CheckBox();

        private readonly Label membersCaption = new Label();
        private readonly MemberList members = new MemberList();

        private readonly Label recentCaption = new Label();
        private readonly Label recent = new Label();

        private readonly ActionButton pauseButton = new ActionButton("Pause", false);
        private readonly ActionButton restoreButton = new ActionButton("Restore my volumes", false);
        private readonly CheckBox autostart = new CheckBox();
        private readonly LinkLabel openLog = new LinkLabel();
        private readonly LinkLabel quit = new LinkLabel();

        /// <summary>
        /// True while Render sets autostart.Checked, so that a change made in code is not reported
        /// back as a user choice through AutostartChanged.
        /// </summary>
        private bool updatingAutostart;

        public StatusWindow()
        {
            Text = "Voice Leveler";
            Icon = Theme.LoadIcon("app");
            Font = Theme.Body(9);
            BackColor = Theme.Paper;
            ForeColor = Theme.Ink;
            // Sizes in this constructor are given for 96 DPI, and WinForms scales them by the
            // screen's DPI; at 144 DPI, 480 × 700 becomes 720 × 1050.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(480, 700);
            MinimumSize = new Size(420, 560);
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;

            BuildLayout();
            WireEvents();
        }

        public event EventHandler DiscordActionClicked;
        public event EventHandler PauseClicked;
        public event EventHandler RestoreClicked;
        public event EventHandler<bool> AutostartChanged;
        public event EventHandler<bool> WelcomeDismissed;
        public event EventHandler QuitClicked;

        /// <summary>Set to true once we really can go - otherwise closing just hides.</summary>
        public bool AllowClose { get; set; }

        public void ShowWelcome(bool show) { welcome.Visible = show; }

        /// <summary>
        /// Works whether the window is hidden, minimised or behind others: it shows, restores and
        /// then activates, in that order.
        /// </summary>
        public void ShowAndActivate()
        {
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        public void Render(Leveler leveler)
        {
            // Reads the snapshot once, so every field in this render comes from the same state.
            LevelerSnapshot s = leveler.Current;
            headline.Text = s.Headline;
            detail.Text = s.Detail;

            (string pill, Color fore, Color back) = PillFor(s.State);
            header.SetPill(pill, fore, back);

            discordButton.Visible = s.OffersDiscordAction;
            // Offers "Start Discord" only when the state is DiscordClosed; any other state that
            // shows the button offers a restart.
            discordButton.Text = s.State == LevelerState.DiscordClosed ? "Start Discord" : "Restart Discord";

            // The placeholder text is passed on every render, because the right message depends on
            // the state.
            members.SetMembers(s.Members, EmptyText(s.State));

            // Each change becomes 24-hour hours and minutes, two spaces, then its text; an empty
            // list shows a fixed message instead.
            List<string> changes = leveler.RecentChanges.Select(line => string.Format("{0:HH:mm}  {1}", line.At, line.Text)).ToList();
            recent.Text = changes.Count > 0 ? string.Join(Environment.NewLine, changes) : "Nothing changed yet.";

            pauseButton.Text = leveler.Paused ? "Resume" : "Pause";
            // The guard is set before the checkbox is written and cleared afterwards, so the
            // CheckedChanged handler stays quiet.
            updatingAutostart = true;
            autostart.Checked = Autostart.IsEnabled;
            updatingAutostart = false;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user closes are turned into a hide; other close reasons, such as Windows
            // shutting down, pass through to the base class. Setting AllowClose lets user closes
            // through as well.
            if (!AllowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Any state not listed, DiscordClosed among them, falls to "Needs you" in attention
        /// colours.
        /// </summary>
        private static (string, Color, Color) PillFor(LevelerState state)
        {
            switch (state)
            {
                case LevelerState.Balancing:    return ("Levelling", Theme.Accent, Theme.AccentSoft);
                case LevelerState.Listening:    return ("Listening", Theme.Accent, Theme.AccentSoft);
                case LevelerState.NotInVoice:   return ("Ready", Theme.Idle, Theme.IdleSoft);
                case LevelerState.Paused:       return ("Paused", Theme.Idle, Theme.IdleSoft);
                case LevelerState.DiscordStarting: return ("Connecting", Theme.Idle, Theme.IdleSoft);
                default:                        return ("Needs you", Theme.Attention, Theme.AttentionSoft);
            }
        }

        /// <summary>
        /// Not-in-voice and paused states get the join-a-channel message; every other state gets
        /// the not-yet-connected one.
        /// </summary>
        private static string EmptyText(LevelerState state)
        {
            switch (state)
            {
                case LevelerState.NotInVoice:
                case LevelerState.Paused:
                    return "Join a voice channel and the people in it show up here.";
                default:
                    return "The people in your voice channel show up here once Voice Leveler is connected to Discord.";
            }
        }

        private void BuildLayout()
        {
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20, 16, 20, 16),
                ColumnCount = 1,
                RowCount = 9,
                BackColor = Theme.Paper
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Header, headline, detail, action, welcome, members caption, members, recent changes, footer.
            for (int i = 0; i < root.RowCount; i++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The header row has a fixed height that the Fill-docked Header takes on.
            root.RowStyles[0] = new RowStyle(SizeType.Absolute, 64);
            // The members row is the only percent row, so it takes all height left after the
            // content-sized rows and grows with the window.
            root.RowStyles[6] = new RowStyle(SizeType.Percent, 100);

            headline.Font = Theme.Strong(11.5f);
            headline.AutoSize = true;
            headline.Margin = new Padding(0, 10, 0, 2);

            detail.ForeColor = Theme.Muted;
            detail.AutoSize = true;
            detail.Margin = new Padding(0, 0, 0, 10);

            discordButton.Margin = new Padding(0, 0, 0, 12);

            BuildWelcome();

            membersCaption.Text = "IN YOUR CHANNEL";
            Caption(membersCaption);

            recentCaption.Text = "RECENT CHANGES";
            Caption(recentCaption);
            recentCaption.Margin = new Padding(0, 14, 0, 0);

            recent.AutoSize = true;
            recent.ForeColor = Theme.Muted;
            recent.Font = Theme.Body(8.5f);
            recent.Margin = new Padding(0, 4, 0, 12);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(headline, 0, 1);
            root.Controls.Add(detail, 0, 2);
            root.Controls.Add(discordButton, 0, 3);
            root.Controls.Add(welcome, 0, 4);
            root.Controls.Add(membersCaption, 0, 5);
            // The member list is wrapped in a Card for its border.
            root.Controls.Add(new Card(members), 0, 6);
            root.Controls.Add(BuildRecent(), 0, 7);
            root.Controls.Add(BuildFooter(), 0, 8);

            Controls.Add(root);

            // Labels are re-wrapped on every resize of the table and once now, so the first layout
            // is already wrapped.
            root.SizeChanged += (s, e) => WrapLabels(root);
            WrapLabels(root);
        }

        private Control BuildRecent()
        {
            // A top-down flow that doesn't wrap keeps the caption directly above the change list.
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0),
                Dock = DockStyle.Fill,
                Controls = { recentCaption, recent }
            };
        }

        private Control BuildFooter()
        {
            // The left column takes all spare width and the right column sizes to its content. The
            // top row holds the buttons and the autostart box, the bottom row the log link and
            // quit.
            TableLayoutPanel footer = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 2,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f), new ColumnStyle(SizeType.AutoSize) }
            };

            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            buttons.Controls.Add(pauseButton);
            buttons.Controls.Add(restoreButton);
            footer.Controls.Add(buttons, 0, 0);

            autostart.Text = "Start with Windows";
            autostart.AutoSize = true;
            autostart.Margin = new Padding(0, 6, 0, 0);
            // Right anchoring pushes the control to the right edge of its auto-sized cell.
            autostart.Anchor = AnchorStyles.Right;
            footer.Controls.Add(autostart, 1, 0);

            openLog.Text = "Open the log";
            openLog.AutoSize = true;
            openLog.LinkColor = Theme.Accent;
            openLog.ActiveLinkColor = Theme.Accent;
            openLog.LinkBehavior = LinkBehavior.HoverUnderline;
            openLog.Margin = new Padding(0, 10, 0, 0);
            footer.Controls.Add(openLog, 0, 1);

            quit.Text = "Quit Voice Leveler";
            quit.AutoSize = true;
            quit.LinkColor = Theme.Muted;
            quit.ActiveLinkColor = Theme.Ink;
            quit.LinkBehavior = LinkBehavior.HoverUnderline;
            quit.Margin = new Padding(0, 10, 0, 0);
            quit.Anchor = AnchorStyles.Right;
            footer.Controls.Add(quit, 1, 1);

            return footer;
        }

        private void BuildWelcome()
        {
            welcome.BackColor = Theme.AccentSoft;
            welcome.Padding = new Padding(14, 12, 14, 12);
            welcome.Margin = new Padding(0, 0, 0, 12);
            welcome.Dock = DockStyle.Fill;
            welcome.AutoSize = true;
            // Starts hidden; ShowWelcome decides whether it appears.
            welcome.Visible = false;

            FlowLayoutPanel stack = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Dock = DockStyle.Fill,
                BackColor = Theme.AccentSoft
            };

            Label title = new Label { Text = "How Voice Leveler works", Font = Theme.Strong(9.5f), AutoSize = true, Margin = new Padding(0, 0, 0, 4) };

            Label body = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8),
                Text = "Discord measures how loud each person in your call speaks. Voice Leveler reads that and moves their User " +
                       "Volume sliders in your Discord so everyone sounds equally loud. Only you hear the difference, and " +
                       "nothing about your calls leaves this PC. It keeps itself up to date from voiceleveler.example.\n\n" +
                       "It connects to Discord through a local debug port (9223), so Discord has to be started by Voice Leveler. " +
                       "While that port is open, other programs on this PC could control Discord too. Discord's terms don't " +
                       "allow modified clients; use it at your own risk."
            };

            welcomeAutostart.Text = "Start Voice Leveler with Windows";
            // Checked by default; its value travels out through WelcomeDismissed when "Got it" is
            // pressed.
            welcomeAutostart.Checked = true;
            welcomeAutostart.AutoSize = true;
            welcomeAutostart.Margin = new Padding(0, 0, 0, 8);

            ActionButton done = new ActionButton("Got it", true) { Margin = new Padding(0) };
            // Hides the panel first, then reports the checkbox state, so the panel is gone even if
            // no one handles the event.
            done.Click += (s, e) =>
            {
                welcome.Visible = false;
                WelcomeDismissed?.Invoke(this, welcomeAutostart.Checked);
            };

            stack.Controls.AddRange(new Control[] { title, body, welcomeAutostart, done });
            welcome.Controls.Add(stack);
        }

        /// <summary>
        /// Shared small, muted style for section captions.
        /// </summary>
        private static void Caption(Label label)
        {
            label.AutoSize = true;
            label.Font = Theme.Strong(7.5f);
            label.ForeColor = Theme.Muted;
            label.Margin = new Padding(0, 0, 0, 0);
        }

        /// <summary>Keeps the plain-text labels wrapped to the window width, so the layout grows downwards instead of widening the form.</summary>
        private void WrapLabels(Control root)
        {
            // Usable width is the table's client width minus its padding; a 480-wide table with 20
            // on each side gives 440.
            int width = root.ClientSize.Width - root.Padding.Horizontal;
            headline.MaximumSize = new Size(width, 0);
            detail.MaximumSize = new Size(width, 0);
            recent.MaximumSize = new Size(width, 0);
            // Controls[0] is the stack panel added in BuildWelcome, which is why BuildWelcome must
            // run before the first WrapLabels call. These labels also lose the welcome panel's
            // horizontal padding of 28.
            foreach (Label label in welcome.Controls[0].Controls.OfType<Label>())
                label.MaximumSize = new Size(width - welcome.Padding.Horizontal, 0);
        }

        /// <summary>
        /// Each control handler re-raises its own window event with this form as sender, so
        /// listeners never see the inner controls.
        /// </summary>
        private void WireEvents()
        {
            discordButton.Click += (s, e) => DiscordActionClicked?.Invoke(this, EventArgs.Empty);
            pauseButton.Click += (s, e) => PauseClicked?.Invoke(this, EventArgs.Empty);
            restoreButton.Click += (s, e) => RestoreClicked?.Invoke(this, EventArgs.Empty);
            // The guard drops changes that Render makes, so only user clicks raise
            // AutostartChanged.
            autostart.CheckedChanged += (s, e) => { if (!updatingAutostart) AutostartChanged?.Invoke(this, autostart.Checked); };
            openLog.LinkClicked += (s, e) => TrayApp.OpenLog();
            quit.LinkClicked += (s, e) => QuitClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
