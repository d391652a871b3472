namespace LORVARA.Multiplayer.Pipeline;

public sealed class ProgressModel
{
    private readonly object _gate = new();
    private int _value;

    public event Action<int, string>? Changed;

    public int Value
    {
        get { lock (_gate) return _value; }
    }

    public void Report(int percent, string text)
    {
        int v;
        lock (_gate)
        {
            // A report of 0 starts a new run; other lower reports are dropped, so progress never
            // moves back within a run, and a report at the same value still fires Changed with its new text.
            if (percent < _value && percent != 0) return;
            _value = Math.Min(100, percent);
            v = _value;
        }
        Changed?.Invoke(v, text);
    }

    public void Punch(int elapsedMs, int budgetMs, string text)
    {
        double fraction = budgetMs <= 0 ? 1d : Math.Clamp((double)elapsedMs / budgetMs, 0d, 1d);
        // Maps elapsed time onto 40–85: 2500 of 5000 ms gives 40 + (int)22.5 = 62.
        Report(40 + (int)(fraction * 45d), text);
    }

    public void Done(string text) => Report(100, text);
    public void Fail(string text) => Changed?.Invoke(Value, text);
}
