using System.ComponentModel;
using TordaTia.Sdk;

namespace TordaTia.Studio.Services.Testing;

// One test as the tool windows see it. A view model rather than a [TordaTia.Sdk.TestCase], because a test's
// outcome and result change while it runs, and the window needs to be told when they do.
internal sealed class TestItem : INotifyPropertyChanged
{
    private TestOutcome _outcome;
    private TestResult? _result;

    public TestItem(ITestProvider provider, TestCase test)
    {
        Provider = provider;
        Case = test;
    }

    public ITestProvider Provider { get; }

    /// <summary>The provider's own description of the test.</summary>
    public TestCase Case { get; set; }

    /// <summary>Distinguishes two tests that share an id across providers, since each provider's ids are its own business.</summary>
    public string Key => Provider.Id + "|" + Case.Id;

    public TestOutcome Outcome
    {
        get => _outcome;
        set
        {
            // Notifies only on a real change, so marking a test running twice raises one event.
            if (_outcome == value) return;
            _outcome = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Outcome)));
        }
    }

    public TestResult? Result
    {
        get => _result;
        set
        {
            // Unlike Outcome, this always notifies, even when the same result is set again.
            _result = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Result)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
