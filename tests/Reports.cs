namespace Tests;

/// <summary>Collects progress reports as they are made (Progress&lt;T&gt; would post them later).</summary>
public sealed class Reports : IProgress<int>
{
    public List<int> Values { get; } = new();

    public void Report(int value) => Values.Add(value);
}
