namespace Common.Items;

/// <summary>
/// Timed effects a gadget grants one player, keyed by effect name. Time runs on
/// <see cref="GameEngineBase.Now"/>, so a virtual clock drives them too.
/// </summary>
public class ActiveBuffs
{
    /// <summary>Effect → Now time (ms) at which it runs out.</summary>
    private readonly Dictionary<string, long> _expiresAtMs = new();

    /// <summary>Starts the effect, or restarts it with the new duration if it is already running.</summary>
    public void Activate(string effect, double durationSeconds)
    {
        _expiresAtMs[effect] = GameEngineBase.Now + (long)(durationSeconds * 1000);
    }

    public bool IsActive(string effect) => RemainingSeconds(effect) > 0;

    /// <summary>Seconds left, or 0 for an effect that is not running.</summary>
    public double RemainingSeconds(string effect)
    {
        if (!_expiresAtMs.TryGetValue(effect, out long expiresAt))
            return 0;
        return Math.Max(0, (expiresAt - GameEngineBase.Now) / 1000.0);
    }

    public IEnumerable<(string Effect, double RemainingSeconds)> GetActiveBuffs()
    {
        foreach (var effect in _expiresAtMs.Keys)
        {
            double remaining = RemainingSeconds(effect);
            if (remaining > 0)
                yield return (effect, remaining);
        }
    }
}
