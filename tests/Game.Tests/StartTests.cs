/*
 * Starts the game scene and records every HUD text change, then checks the starting health and
 * ammo texts. It also checks that holding W walks the player forward at ground height and that
 * Escape pauses the game with time scale 0.
 */
using UnityEngine;
using Xunit;

/// <summary>The game started as play/ starts it.</summary>
public class StartTests : GameTest
{
    [Fact]
    public void TheSceneLoadsThePlayerWalksAndEscapePauses()
    {
        var texts = new System.Collections.Generic.List<string>();
        System.Action<string, string> onText = (label, text) => texts.Add(label + ": " + text);
        // The handler is removed in finally, so it stops collecting texts even when an assertion
        // fails.
        EngineHost.TextChanged += onText;
        try
        {
            StartGame(0.5f);
            Assert.Contains("HealthText: 100", texts);
            Assert.Contains("AmmoText: 10", texts);

            Transform player = GameObject.FindWithTag("Player").transform;
            float startZ = player.position.z;
            Hold(25, "W");
            // 25 frames of W must move the player 2 to 3 units along +z.
            Assert.InRange(player.position.z - startZ, 2f, 3f);
            Assert.InRange(player.position.y, 0.9f, 1.1f);

            EngineHost.Hold("Escape");
            EngineHost.Step();
            Assert.True(LevelManager.Instance.IsPaused);
            Assert.Equal(0f, Time.timeScale);
            Assert.Empty(EngineHost.Exceptions);
        }
        finally
        {
            EngineHost.TextChanged -= onText;
        }
    }
}
