/*
 * Exercises the forms layer that runs on SDL: a modal dialog ended by a click through the running
 * loop, key preview ahead of the focused text box, and SDL mouse button numbers mapped to
 * MouseButtons. It also covers a timer started off-thread that ticks on the loop thread, and
 * Application.Run handing over to the form's own loop. Input is raised through the forms' own
 * Raise methods and Application.Dispatch.
 */
namespace Common.Tests;

/// <summary>The forms loop is process-wide, so tests that run it must not run side by side.</summary>
[CollectionDefinition("Forms", DisableParallelization = true)]
public class FormsCollection { }

[Collection("Forms")]
public class FormsTests
{
    [Fact]
    public void ButtonClickThatSetsResultAndClosesEndsShowDialogWithThatResult()
    {
        using var dialog = new Form { ClientSize = new Size(200, 100), StartPosition = FormStartPosition.Manual };
        var ok = new Button { Location = new Point(10, 10) };
        // The DialogResult set before Close is what ShowDialog returns.
        ok.Click += (_, _) => { dialog.DialogResult = DialogResult.OK; dialog.Close(); };
        dialog.Controls.Add(ok);
        // The click is posted so it arrives through the running loop; the timer only ends a hang.
        dialog.Shown += (_, _) => dialog.BeginInvoke(new Action(() =>
        {
            var at = new Point(dialog.Left + 20, dialog.Top + 20);
            dialog.RaiseMouseDown(at, MouseButtons.Left, 1);
            dialog.RaiseMouseUp(at, MouseButtons.Left, 1);
        }));
        // If the click never lands, the watchdog closes the dialog after five seconds without
        // setting OK, so the test fails instead of hanging.
        var watchdog = new System.Windows.Forms.Timer { Interval = 5000 };
        watchdog.Tick += (_, _) => dialog.Close();
        watchdog.Start();

        var result = dialog.ShowDialog(new Form());
        watchdog.Stop();

        Assert.Equal(DialogResult.OK, result);
    }

    [Fact]
    public void KeyPreviewFormSeesKeyFirstAndTypedTextGoesToFocusedTextBox()
    {
        using var form = new Form { KeyPreview = true };
        var box = new TextBox();
        form.Controls.Add(new Button());
        form.Controls.Add(box);
        // The button is added first, so focus is moved to the box explicitly; the typed text then
        // goes to the focused box after the form has seen the key.
        box.Focus();
        var seen = new List<string>();
        form.KeyDown += (_, e) => seen.Add("form " + e.KeyCode);
        box.KeyDown += (_, e) => seen.Add("box " + e.KeyCode);

        form.RaiseKeyDown(Keys.A);
        form.RaiseTextInput("a");

        Assert.Equal(new[] { "form A", "box A" }, seen);
        Assert.Equal("a", box.Text);
    }

    [Fact]
    public void SdlMiddleAndRightButtonsReachFormsAsMiddleAndRight()
    {
        using var form = new Form();
        var seen = new List<MouseButtons>();
        form.MouseDown += (_, e) => seen.Add(e.Button);

        // SDL numbers its left, middle and right buttons 1, 2 and 3.
        foreach (byte sdlButton in new byte[] { 1, 2, 3 })
        {
            var e = new Common.Platform.SDL2.SDL_Event();
            e.button.type = Common.Platform.SDL2.SDL_MOUSEBUTTONDOWN;
            e.button.button = sdlButton;
            Application.Dispatch(form, e);
        }

        Assert.Equal(new[] { MouseButtons.Left, MouseButtons.Middle, MouseButtons.Right }, seen);
    }

    [Fact]
    public void TimerStartedOnAnotherThreadTicksOnTheLoopThread()
    {
        int? tickThread = null;
        var timer = new System.Windows.Forms.Timer { Interval = 1 };
        timer.Tick += (_, _) => { tickThread = Environment.CurrentManagedThreadId; timer.Stop(); };

        // Start runs on a thread-pool thread and is waited for; DoEvents on the test thread then
        // pumps until the Tick records its thread and stops the timer, or five seconds pass.
        Task.Run(timer.Start).Wait();
        var until = DateTime.UtcNow.AddSeconds(5);
        while (tickThread == null && DateTime.UtcNow < until) Application.DoEvents();

        Assert.Equal(Environment.CurrentManagedThreadId, tickThread);
    }

    [Fact]
    public void ApplicationRunRunsTheFormsOwnLoopAndDisposesItAfterwards()
    {
        var form = new LoopProbe();

        Application.Run(form);

        Assert.True(form.Ran);
        Assert.True(form.IsDisposed);
    }

    private sealed class LoopProbe : Form
    {
        public bool Ran;

        /// <summary>
        /// Overriding the loop lets Application.Run return at once without an SDL window, after
        /// which Run disposes the form.
        /// </summary>
        internal override void RunSDL() => Ran = true;
    }
}
