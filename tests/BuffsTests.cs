/*
 * Drives a buff through the engine's virtual clock in milliseconds. Activated at 1000 for 30 s, it
 * has 10 s left at 21000 and ends at 31000. The finally block puts the clock back to real time.
 */
using Common;
using Common.Items;

namespace Common.Tests;

public class BuffsTests
{
    [Fact]
    public void BuffRunsOutAfterItsDuration()
    {
        GameEngineBase.VirtualTickCount = 1_000;
        try
        {
            var buffs = new ActiveBuffs();
            buffs.Activate("Shield", 30);

            GameEngineBase.VirtualTickCount = 21_000;
            Assert.True(buffs.IsActive("Shield"));
            Assert.Equal(10, buffs.RemainingSeconds("Shield"));

            GameEngineBase.VirtualTickCount = 31_000;
            Assert.False(buffs.IsActive("Shield"));
            Assert.Empty(buffs.GetActiveBuffs());
        }
        finally
        {
            GameEngineBase.VirtualTickCount = null;
        }
    }
}
