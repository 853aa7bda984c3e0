using UnityEngine;

/// <summary>Гусеницы падают на платформу и сразу ползут к игроку.</summary>
public class CaterpillarDrop : NpcGroundDrop
{
}
