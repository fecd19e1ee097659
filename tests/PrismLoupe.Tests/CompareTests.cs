using Microsoft.Extensions.DependencyInjection;
using PrismLoupe.Core.Compare;
using PrismLoupe.Infrastructure;

namespace PrismLoupe.Tests;

public sealed class CompareTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("prismloupe-").FullName;
    private readonly ServiceProvider _services = new ServiceCollection().AddPrismLoupeInfrastructure().BuildServiceProvider();

    public void Dispose() { _services.Dispose(); Directory.Delete(_directory, true); }

    private string Write(string name, string text)
    {
        var path = Path.Combine(_directory, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task TextCompareMarksChangedRemovedAndAddedLines()
    {
        var left = Write("a.txt", "one\ntwo\nthree\n");
        var right = Write("b.txt", "one\ntwO\nthree\nfour\n");
        var result = await _services.GetRequiredService<ITextCompareService>().CompareAsync(left, right, new TextCompareOptions(), null, CancellationToken.None);
        Assert.Equal(2, result.DifferenceCount);
        Assert.Equal(TextDifferenceKind.Changed, result.Lines[1].Kind);
        Assert.Equal(TextDifferenceKind.Added, result.Lines[^1].Kind);
    }
}
