namespace StageLink.Server.Tests;

/// <summary>
/// The one window thread of the test process, with its message loop, as the Host has one UI
/// thread: timers, the clipboard and BeginInvoke work there (Mono's clipboard answers only while
/// the thread that set it still runs). Message boxes the Host opens are closed and their captions kept.
/// </summary>
internal sealed class UiThread
{
    private static readonly Lazy<UiThread> Instance = new(() => new UiThread());

    // Created outside the type initializer: the new thread runs this class's code while it waits.
    public static UiThread Shared => Instance.Value;

    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new();
    private Form _anchor = null!;
    private readonly System.Collections.Concurrent.ConcurrentQueue<string> _boxes = new();

    private UiThread()
    {
        _thread = new Thread(() =>
        {
            _anchor = new Form { ShowInTaskbar = false, Size = new Size(1, 1), StartPosition = FormStartPosition.Manual, Location = new Point(-100, -100) };
            _anchor.Load += (_, _) => _ready.Set();
            var closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (_, _) =>
            {
                // Mono's message box is a Form of its own type, shown modally.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    _boxes.Enqueue(box.Text);
                    box.Close();
                }
            };
            closer.Start();
            Application.Run(_anchor);
        }) { IsBackground = true, Name = "test-ui" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        Assert.True(_ready.Wait(Sandbox.Timeout));
    }

    /// <summary>Captions of the message boxes closed since the last ClearBoxes.</summary>
    public string[] Boxes => _boxes.ToArray();

    public void ClearBoxes()
    {
        while (_boxes.TryDequeue(out _)) { }
    }

    public T Run<T>(Func<T> action) => (T)_anchor.Invoke(action);

    public void Run(Action action) => _anchor.Invoke(action);
}
