namespace Ixralin.Core.Coach
{
    // ── Output Model ──────────────────────────────────────────────────────

    public enum Verdict { Strength, Opportunity, Neutral, Insufficient }
}
