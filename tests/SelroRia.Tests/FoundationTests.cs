using SelroRia.Features;
using UnityEngine.Events;
using Xunit;

namespace SelroRia.Tests;

public class FoundationTests : World
{
    [Fact]
    public void HostLimiterRunsHostEventOnTheHost()
    {
        Host();
        int runs = 0;
        var limiter = Spawn<HostLimiter>(l => { l.HostEvent = new UnityEvent(); l.HostEvent.AddListener(() => runs++); });
        limiter.TryInvokeEvent();
        Assert.Equal(1, runs);
    }
}
