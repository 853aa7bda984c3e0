/// <summary>
/// Grades a pulse hit as a miss, good or perfect.
/// </summary>
public enum PulseHitGrade
{
    Miss,
    Good,
    Perfect
}
