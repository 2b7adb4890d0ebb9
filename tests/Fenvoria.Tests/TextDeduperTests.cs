using Fenvoria.Dedup;
using Xunit;

namespace Fenvoria.Tests;

public class TextDeduperTests
{
    [Fact]
    public void Placeholder() { }
}
