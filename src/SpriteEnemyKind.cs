/// <summary>
/// Kinds of sprite enemies: walker, runner, brute and flyer.
/// </summary>
public enum SpriteEnemyKind
{
    Walker,
    Runner,
    Brute,
    Flyer
}
