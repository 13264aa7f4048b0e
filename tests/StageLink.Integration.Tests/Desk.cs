using System.Collections.Concurrent;
using StageLink.Client;

namespace StageLink.Integration.Tests;

/// <summary>
/// The one window thread of the test process, with its message loop, where both programs' windows
/// live, and the user in front of them: a question box is answered Yes, any other message box is
/// closed, and the pairing-code dialog is answered with the next of
/// <see cref="Codes"/> (null cancels it).
/// </summary>
internal sealed class Desk
{
    private static readonly Lazy<Desk> Instance = new(() => new Desk());

    // Created outside the type initializer: the new thread runs this class's code while it waits.
    public static Desk Shared => Instance.Value;

    private readonly ManualResetEventSlim _ready = new();
    private readonly HashSet<Form> _answered = new();
    private Form _anchor = null!;

    public readonly ConcurrentQueue<Func<string?>> Codes = new();
    public int CodeDialogs;

    private Desk()
    {
        var thread = new Thread(() =>
        {
            _anchor = new Form { ShowInTaskbar = false, Size = new Size(1, 1), StartPosition = FormStartPosition.Manual, Location = new Point(-100, -100) };
            _anchor.Load += (_, _) => _ready.Set();
            var user = new System.Windows.Forms.Timer { Interval = 100 };
            user.Tick += (_, _) => Answer();
            user.Start();
            Application.Run(_anchor);
        }) { IsBackground = true, Name = "test-desk" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(_ready.Wait(Sandbox.Timeout));
    }

    private void Answer()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !_answered.Contains(f)).ToList())
        {
            // Mono's message box is a Form of its own type, shown modally.
            if (form.GetType().Name == "MessageBoxForm")
            {
                _answered.Add(form);
                var yes = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Yes");
                if (yes != null) yes.PerformClick();
                else form.Close();
            }
            else if (form is PairingCodeDialog dialog && Codes.TryDequeue(out var code))
            {
                _answered.Add(form);
                CodeDialogs++;
                if (code() is { } typed)
                {
                    dialog.Field<TextBox>("_txtCode").Text = typed;
                    ((Button)dialog.AcceptButton).PerformClick();
                }
                else
                {
                    dialog.DialogResult = DialogResult.Cancel;
                }
            }
        }
    }

    public T Run<T>(Func<T> action) => (T)_anchor.Invoke(action);

    public void Run(Action action) => _anchor.Invoke(action);
}
