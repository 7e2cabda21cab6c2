namespace TordaTia.Sdk;

/// <summary>Hears about each test of a run as it starts and as it finishes.</summary>
public interface ITestRunSink
{
    /// <summary>
    /// Started takes only the test's id. Finished gets the whole result once the test ends.
    /// </summary>
    void Started(string id);
    void Finished(TestResult result);
}
