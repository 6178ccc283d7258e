using Trail.Engine.Plan;
using Trail.Engine.Processes;
using Xunit;

namespace Trail.Tests.Engine;

/// <summary>The addresses the link sheet's app mode makes, as the link rules judge them.</summary>
public sealed class ProcessAppLinkTests
{
    [Fact]
    public void AModuleAPersonAndATripAreAppLinks()
    {
        foreach (var url in new[] { AppLink.ModuleUrl("People"), AppLink.ContactUrl(Guid.NewGuid()), AppLink.TripUrl(Guid.NewGuid()) })
            Assert.Null(ProcessRules.Problem(null, "", url));
    }
}
