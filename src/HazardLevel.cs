/// <summary>
/// Microbe danger ranks; higher ranks need more scientist experience to collect.
/// </summary>
public enum HazardLevel
{
    Safe = 0,
    Risky = 1,
    Hazardous = 2,
}
