/*
 * Runs the tray app and its status window with no Discord. It reads private fields by reflection,
 * finds controls by their text and clicks them by invoking their protected handlers. Each test
 * removes saved settings first, so the welcome panel shows, and every test that creates a TrayApp
 * ends it through the Quit link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VoiceLeveler.Discord;
using VoiceLeveler.UI;
using Xunit;

namespace VoiceLeveler.Tests
{
    /// <summary>The tray program and its window, run under Xvfb as the program runs them, with no Discord.</summary>
    public sealed class WindowTests
    {
        public WindowTests()
        {
            DiscordApp.EndAll();
            // Without a settings file the welcome panel is shown again, which the welcome test
            // relies on.
            File.Delete(Path.Combine(Log.Folder, "settings.json"));
        }

        [Fact]
        public async Task RendersDiscordClosed()
        {
            Leveler leveler = new Leveler(Settings.Load());
            // One refresh with Discord ended is enough for the window to render the closed state.
            await leveler.Refresh();
            using (StatusWindow window = new StatusWindow())
            {
                window.Render(leveler);
                Assert.Equal("Needs you", Field(Field(window, "header"), "pillText"));
                Assert.Equal("Start Discord", ((Control)Field(window, "discordButton")).Text);
                Assert.StartsWith("The people in your voice channel show up here", (string)Field(Field(window, "members"), "emptyText"));
            }
        }

        [Fact]
        public void WelcomeDismissedOnceStaysAwayAndItsTickSetsAutostart()
        {
            // Autostart is switched on first, so turning it off can only come from unticking the
            // box.
            Autostart.Set(true);
            TrayApp app = new TrayApp();
            StatusWindow window = Window(app);
            Assert.True(((Control)Field(window, "welcome")).Visible);
            Find<CheckBox>(window, "Start Voice Leveler with Windows").Checked = false;
            Click(Find<ActionButton>(window, "Got it"));
            // Clicking Got it applies the box at once, so autostart is already off before the app
            // quits.
            Assert.False(Autostart.IsEnabled);
            Click(Find<LinkLabel>(window, "Quit Voice Leveler"));

            app = new TrayApp();
            // A second TrayApp hides the welcome, so the dismissal was saved across instances.
            Assert.False(((Control)Field(Window(app), "welcome")).Visible);
            Click(Find<LinkLabel>(Window(app), "Quit Voice Leveler"));
        }

        [Fact]
        public void StartWithWindowsBoxTurnsTheRunValueOnAndOff()
        {
            TrayApp app = new TrayApp();
            CheckBox box = Find<CheckBox>(Window(app), "Start with Windows");
            // Setting Checked in code applies the change at once, with no separate save step.
            box.Checked = true;
            Assert.True(Autostart.IsEnabled);
            box.Checked = false;
            Assert.False(Autostart.IsEnabled);
            Click(Find<LinkLabel>(Window(app), "Quit Voice Leveler"));
        }

        [Fact]
        public void OpenTheLogOpensTheLogFile()
        {
            // A stand-in for the desktop's default program, which notes the file it was asked to open.
            string bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "open-" + Guid.NewGuid())).FullName;
            string opened = Path.Combine(bin, "opened");
            // The script writes its first argument to a file; putting its folder first on PATH
            // makes it the xdg-open that runs.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + opened + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + bin + "/xdg-open").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

            TrayApp app = new TrayApp();
            Click(Find<LinkLabel>(Window(app), "Open the log"));
            // The file is written by another process, so this polls for up to 5 seconds (50 × 100
            // ms).
            for (int i = 0; i < 50 && !File.Exists(opened); i++) Thread.Sleep(100);
            Assert.Equal(Log.FileName, File.ReadAllText(opened).Trim());
            Click(Find<LinkLabel>(Window(app), "Quit Voice Leveler"));
        }

        [Fact]
        public void ClosingHidesTheWindowAndQuitEndsTheProgram()
        {
            TrayApp app = new TrayApp();
            bool ended = false;
            app.ThreadExit += (s, e) => ended = true;
            StatusWindow window = Window(app);
            // Closing only hides the window; it is not disposed.
            window.Close();
            Assert.False(window.Visible);
            Assert.False(window.IsDisposed);

            // Quit ends the app thread, which raises ThreadExit, and disposes the window.
            Click(Find<LinkLabel>(window, "Quit Voice Leveler"));
            Assert.True(ended);
            Assert.True(window.IsDisposed);
        }

        private static StatusWindow Window(TrayApp app) => (StatusWindow)Field(app, "window");

        /// <summary>
        /// Looks up a private instance field on the object's runtime type; a wrong name makes
        /// GetField return null and GetValue throw.
        /// </summary>
        private static object Field(object owner, string name) =>
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Single fails when no control, or more than one, has this text, so texts must be unique
        /// within the window.
        /// </summary>
        private static T Find<T>(Control root, string text) where T : Control =>
            All(root).OfType<T>().Single(c => c.Text == text);

        /// <summary>
        /// Depth first: each child comes before its own children, and the root itself is left out.
        /// </summary>
        private static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>Clicks as the mouse would: a link through its link, anything else through OnClick.</summary>
        private static void Click(Control control)
        {
            // A link is clicked through its first entry in Links, so the label needs at least one
            // entry there.
            if (control is LinkLabel link)
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
            else
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(control, new object[] { EventArgs.Empty });
        }
    }
}
