/// <summary>
/// Coarse flight situations; the collector treats Any as an unsupported situation.
/// </summary>
public enum SituationRequirement
{
    Any = 0,
    Surface = 1,
    InFlight = 2,
    InSpace = 3,
}
