/*
 * Builds ambient, light and glitch zones as trigger boxes, teleports the player between them, and
 * checks how the ambient audio source, lamps, post-process volume and HUD images react. Scenery
 * behaviours are placed on fresh objects and advanced through EngineHost frames, with checks on
 * rotation, fades, following, cursor state and billboards. Place and Zone make an object named
 * after a component type and pass the name/value pairs in fields on to Add; Zone adds a trigger
 * BoxCollider first. Teleport moves the player and then lets time run, so enter and exit reactions
 * and fades settle before anything is read. Each test ends by requiring that EngineHost logged no
 * exceptions.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;

/// <summary>Ambient sound and light zones (H2) and the scenery that moves on its own (H3).</summary>
public class SceneryTests : GameTest
{

    private static T Place<T>(Vector3 position, params object[] fields) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.position = position;
        return Add<T>(go, fields);
    }

    private static T Zone<T>(Vector3 center, Vector3 size, params object[] fields) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.position = center;
        // Setting isTrigger makes the box report the player entering and leaving instead of
        // blocking it, which is what the zone components react to.
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = true;
        return Add<T>(go, fields);
    }

    /// <summary>
    /// The default 1.2 s leaves time for the ambient fades checked after each move. Tests pass 0.1
    /// s where they read an immediate reaction or a partial fade.
    /// </summary>
    private static void Teleport(Transform player, Vector3 position, float seconds = 1.2f)
    {
        player.position = position;
        EngineHost.Run(seconds);
    }

    [Fact]
    public void AmbientZonesStackAndStairsSwapStepClipsThatResume()
    {
        StartGame(1.2f);
        Transform player = GameObject.FindWithTag("Player").transform;
        AudioSource ambient = GameObject.Find("Managers").GetComponent<AudioSource>();
        AudioClip main = LevelManager.Instance.GetMainAmbient();
        Assert.Same(main, ambient.clip);

        AudioClip clipA = GameScene.Clip("zoneA", 30f);
        AudioClip clipB = GameScene.Clip("zoneB", 30f);
        // The two 6-unit boxes span z 7 to 13 and z 11 to 17. So z 8 is inside A only, z 12 is
        // inside both, and z 0 is inside neither.
        Zone<AmbientZoneTrigger>(new Vector3(0f, 1f, 10f), new Vector3(6f, 4f, 6f), "zoneAmbient", clipA);
        Zone<AmbientZoneTrigger>(new Vector3(0f, 1f, 14f), new Vector3(6f, 4f, 6f), "zoneAmbient", clipB);

        Teleport(player, new Vector3(0f, 1f, 8f));
        Assert.Same(clipA, ambient.clip);
        // In the overlap, the zone entered last wins: clip B replaces A.
        Teleport(player, new Vector3(0f, 1f, 12f));
        Assert.Same(clipB, ambient.clip);
        // Leaving B while still inside A brings clip A back, not the main ambient.
        Teleport(player, new Vector3(0f, 1f, 8f));
        Assert.Same(clipA, ambient.clip);
        // Outside every zone the main ambient returns, playing at full volume.
        Teleport(player, new Vector3(0f, 1f, 0f));
        Assert.Same(main, ambient.clip);
        Assert.True(ambient.isPlaying);
        Assert.Equal(1f, ambient.volume);

        AudioClip up = GameScene.Clip("stepsUp", 5f);
        // The stair box spans x 17 to 23 and z -5 to 5. upClip is the clip expected while W is
        // held.
        Zone<StairAmbientTrigger>(new Vector3(20f, 1f, 0f), new Vector3(6f, 4f, 10f),
            "upClip", up, "downClip", GameScene.Clip("stepsDown", 5f), "ambientVolume", 0.4f);

        // Right after entering, before any step is taken, the ambient is stopped and its volume is
        // set to ambientVolume, 0.4.
        Teleport(player, new Vector3(20f, 1f, -3f), 0.1f);
        Assert.False(ambient.isPlaying);
        Assert.Equal(0.4f, ambient.volume, 3);
        Hold(15, "W");
        Assert.Same(up, ambient.clip);
        Assert.True(ambient.isPlaying);
        float paused = ambient.time;
        // Ten frames with no key held pause the step clip, and its playback time must not move.
        Hold(10);
        Assert.False(ambient.isPlaying);
        Assert.Equal(paused, ambient.time, 2);
        // Walking again must carry on from the paused time, not restart at zero.
        Hold(5, "W");
        Assert.True(ambient.isPlaying);
        Assert.True(ambient.time > paused + 0.05f, "the step clip resumes where it paused");

        // Leaving the stairs restores the main ambient at volume 1, even though the stair zone had
        // lowered it.
        Teleport(player, new Vector3(0f, 1f, 0f));
        Assert.Same(main, ambient.clip);
        Assert.True(ambient.isPlaying);
        Assert.Equal(1f, ambient.volume);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void ZonesSwitchLightsAndGlitchesWhileShotsAndGhostLightRunOnTheirOwn()
    {
        StartGame();
        Transform player = GameObject.FindWithTag("Player").transform;

        // Both lamps start off, so the zone switching them on can be seen.
        Light[] lamps = { Spawn<Light>("Lamp1"), Spawn<Light>("Lamp2") };
        lamps[0].enabled = lamps[1].enabled = false;
        AudioSource switchSource = Spawn<AudioSource>("Switch");
        Zone<LightTrigger>(new Vector3(0f, 1f, 10f), new Vector3(6f, 4f, 6f),
            "targetLights", lamps, "audioSource", switchSource, "switchSound", GameScene.Clip("switch", 0.1f));
        // Entering turns every light in targetLights on and plays the switch clip as exactly one
        // one-shot. Leaving turns them off again.
        Teleport(player, new Vector3(0f, 1f, 10f), 0.1f);
        Assert.True(lamps[0].enabled && lamps[1].enabled);
        Assert.Equal(1, EngineHost.OneShotCount(switchSource));
        Teleport(player, new Vector3(0f, 1f, 0f), 0.1f);
        Assert.False(lamps[0].enabled || lamps[1].enabled);

        // Inside the glitch zone, looking at a wall tagged "Glitch": the volume fades in and
        // images fly out from the HUD canvas, which the zone finds by name.
        var wall = new GameObject("GlitchWall");
        wall.tag = "Glitch";
        // The wall spans x -22 to -18. The teleport to x -20 counts as looking at it. The later
        // one to x -17.5, still inside the zone box (x -23 to -17), counts as looking away.
        wall.transform.position = new Vector3(-20f, 1.6f, 8f);
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 1f);
        Volume volume = Spawn<Volume>();
        Zone<GlitchLookSpread>(new Vector3(-20f, 1f, 0f), new Vector3(6f, 4f, 6f),
            "lookVolume", volume, "imagePrefab", EngineHost.Prefab("GlitchImage", go => go.AddComponent<RectTransform>().gameObject.AddComponent<Image>()));
        Transform canvas = GameObject.Find("CanvasUI").transform;
        // After 0.7 s the weight must lie between 0.3 and 0.4, so the fade is only partway in.
        Teleport(player, new Vector3(-20f, 1f, 0f), 0.7f);
        Assert.True(volume.enabled);
        Assert.InRange(volume.weight, 0.3f, 0.4f);
        // Only direct children of CanvasUI whose names start with GlitchImage are counted, and
        // exactly six are expected.
        RectTransform[] images = canvas.Cast<Transform>().Where(t => t.name.StartsWith("GlitchImage")).Cast<RectTransform>().ToArray();
        Assert.Equal(6, images.Length);
        float spread = images[0].anchoredPosition.magnitude;
        // One more frame must push the first image farther from its anchor, so the images keep
        // flying outward.
        EngineHost.Step();
        Assert.True(images[0].anchoredPosition.magnitude > spread);
        float weight = volume.weight;
        // Looking away for 0.1 s must lower the weight by about 0.05, a gradual fade rather than a
        // snap to zero.
        Teleport(player, new Vector3(-17.5f, 1f, 0f), 0.1f);
        Assert.True(volume.enabled, "looking away inside the zone fades the volume out");
        Assert.InRange(volume.weight, weight - 0.06f, weight - 0.04f);
        // Within 0.1 s of leaving the zone the volume is disabled and its weight is zero.
        Teleport(player, new Vector3(0f, 1f, 0f), 0.1f);
        Assert.False(volume.enabled);
        Assert.Equal(0f, volume.weight);

        AudioSource battle = Spawn<AudioSource>("Battle");
        AmbientShootSound shots = battle.gameObject.AddComponent<AmbientShootSound>();
        shots.source = battle;
        shots.shotSounds = new[] { GameScene.Clip("shot1", 0.1f), GameScene.Clip("shot2", 0.1f) };
        // With maxDelay 1, three seconds must hold two to six shot one-shots: a range, not an
        // exact count.
        shots.maxDelay = 1f;
        EngineHost.Run(3f);
        int heard = EngineHost.OneShotCount(battle);
        Assert.InRange(heard, 2, 6);
        // After StopBattleSound the one-shot count must stay the same over another three seconds.
        shots.StopBattleSound();
        EngineHost.Run(3f);
        Assert.Equal(heard, EngineHost.OneShotCount(battle));

        Light ghostLight = Spawn<Light>("Ghost");
        ghostLight.type = LightType.Spot;
        // Adding GhostEssence turns the spot light into a point light at once, before any frame
        // runs.
        ghostLight.gameObject.AddComponent<GhostEssence>();
        Assert.Equal(LightType.Point, ghostLight.type);
        var intensities = new System.Collections.Generic.HashSet<float>();
        // Over twenty frames, each intensity must stay within 0.72 to 1.2 times 1.8 and each range
        // within 0.76 to 1 times 3.2. More than ten distinct intensities are needed as well.
        for (int i = 0; i < 20; i++)
        {
            EngineHost.Step();
            Assert.InRange(ghostLight.intensity, 1.8f * 0.72f, 1.8f * 1.2f);
            Assert.InRange(ghostLight.range, 3.2f * 0.76f, 3.2f);
            intensities.Add(ghostLight.intensity);
        }
        Assert.True(intensities.Count > 10, "the ghost light flickers");
        // The light must end up tinted, not left white.
        Assert.NotEqual(Color.white, ghostLight.color);
        Assert.Empty(EngineHost.Exceptions);
    }
    [Fact]
    public void SceneryMovesTurnsFadesAndFollows()
    {
        // This test builds a bare camera, cursor manager, panoramic skybox and player by hand
        // instead of starting the game scene. The MainCamera tag is what Camera.main looks for.
        var eye = new GameObject("Main Camera");
        eye.tag = "MainCamera";
        Camera view = eye.AddComponent<Camera>();
        Spawn<CursorManager>();
        var skybox = new Material(Shader.Find("Skybox/Panoramic"));
        RenderSettings.skybox = skybox;
        var player = new GameObject("Player");
        player.tag = "Player";
        // The player at (3, 0, 3) lies 45 degrees off +z as seen from the origin, which is where
        // the head is expected to turn.
        player.transform.position = new Vector3(3f, 0f, 3f);

        // The spinner turns at 90 degrees per second about y.
        Transform spinner = Place<RotateObject>(Vector3.zero, "rotationSpeed", new Vector3(0f, 90f, 0f)).transform;
        Place<SkyboxRotator>(Vector3.zero, "rotationSpeed", 10f);
        // With _offset 1 from y 2, the sign is expected to rise to near y 3 and then come back to
        // about y 2.
        Transform sign = Place<LocationSignMotion>(new Vector3(0f, 2f, 0f), "_offset", 1f).transform;
        Transform tilted = Place<LockRoll>(Vector3.zero).transform;
        // The tilt is set after placement. LockRoll must zero the 30 degree roll and keep the 20
        // degree yaw.
        tilted.rotation = Quaternion.Euler(10f, 20f, 30f);
        Transform bug = Place<LightBugScreenDrift>(new Vector3(0f, 0f, 5f)).transform;
        var plane = new GameObject("Plane");
        var planeMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        plane.AddComponent<MeshRenderer>().sharedMaterial = planeMaterial;
        // Every wait and the fade last 0.4 s, which gives a fixed cycle that the alpha checks
        // below rely on.
        Add<PlaneFadeLoop>(plane, "fadeDuration", 0.4f, "visibleWaitMin", 0.4f, "visibleWaitMax", 0.4f, "invisibleWaitMin", 0.4f, "invisibleWaitMax", 0.4f);
        UiPulseScale pulse = Place<UiPulseScale>(Vector3.zero);
        // PlusZ aims the object's local +z, so head.forward is what is compared with the direction
        // to the player.
        Transform head = Place<LookAtPlayerBone>(Vector3.zero, "aimAxis", LookAtPlayerBone.AimAxis.PlusZ).transform;
        Transform anchor = new GameObject("Anchor").transform;
        Transform follower = Place<SetCamera>(Vector3.zero, "cameraPosition", anchor).transform;
        EngineHost.SetMousePosition(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f));
        // The pointer starts 5 units right of the centre line at depth 10. With the mouse centred
        // it must end near (0, 0, 10).
        Transform pointer = Place<MenuMousePosition>(new Vector3(5f, 0f, 10f)).transform;
        Canvas crosshair = GameScene.Ui("Crosshair", null, typeof(Canvas)).GetComponent<Canvas>();
        crosshair.renderMode = RenderMode.ScreenSpaceCamera;
        crosshair.worldCamera = view;
        crosshair.gameObject.AddComponent<OverlayAfterPostProcess>();

        EngineHost.Step();
        // One frame is enough for the canvas to become a screen-space overlay, drop its camera and
        // sort at 100.
        Assert.Equal(RenderMode.ScreenSpaceOverlay, crosshair.renderMode);
        Assert.Null(crosshair.worldCamera);
        Assert.Equal(100, crosshair.sortingOrder);
        // Overwriting these settings checks that they are put back on later frames, not just set
        // once.
        crosshair.sortingOrder = 3;
        crosshair.renderMode = RenderMode.WorldSpace;
        Assert.InRange(tilted.eulerAngles.z, -0.01f, 0.01f);
        Assert.Equal(20f, tilted.eulerAngles.y, 2);

        // 90 degrees per second over the 0.48 s run plus the earlier step, half a second in all,
        // gives the 45 degree yaw. The skybox, at 10 degrees per second, likewise reaches 5.
        EngineHost.Run(0.48f);
        Assert.Equal(RenderMode.ScreenSpaceOverlay, crosshair.renderMode);
        Assert.Equal(100, crosshair.sortingOrder);
        Assert.Equal(45f, spinner.eulerAngles.y, 1);
        Assert.Equal(5f, RenderSettings.skybox.GetFloat("_Rotation"), 1);
        // The rotator works on a copy of the skybox material: RenderSettings holds a different
        // instance, and the original keeps rotation 0.
        Assert.NotSame(skybox, RenderSettings.skybox);
        Assert.Equal(0f, skybox.GetFloat("_Rotation"));
        Assert.InRange(sign.position.y, 2.95f, 3f);
        // The bug starts at viewport x 0.5, straight ahead, and must have drifted to 0.56 while
        // staying at depth 5.
        Assert.Equal(0.56f, view.WorldToViewportPoint(bug.position).x, 2);
        Assert.Equal(5f, view.WorldToViewportPoint(bug.position).z, 3);
        // Renderer.material returns the plane's own instance, so the fade changes it mid-cycle
        // while the shared material keeps alpha 1.
        float alpha = plane.GetComponent<Renderer>().material.GetColor("_BaseColor").a;
        Assert.InRange(alpha, 0.05f, 0.95f);
        Assert.Equal(1f, planeMaterial.GetColor("_BaseColor").a);
        // (1, 0, 1) is the direction from the head at the origin to the player.
        Assert.InRange(Vector3.Angle(head.forward, new Vector3(1f, 0f, 1f)), 0f, 5f);

        anchor.position = new Vector3(1f, 2f, 3f);
        // At viewport x 0.999 the bug sits on the right edge. One frame later it must be back on
        // the left edge at x 0.
        bug.position = view.ViewportToWorldPoint(new Vector3(0.999f, 0.5f, 5f));
        EngineHost.Step();
        // The follower must match the anchor on the same frame the anchor moves.
        Assert.Equal(anchor.position, follower.position);
        Assert.Equal(0f, view.WorldToViewportPoint(bug.position).x, 2);

        head.GetComponent<LookAtPlayerBone>().ReturnToRest();
        // With time frozen the pulse must still change every frame, so it has to run on unscaled
        // time. Its scale stays within about 0.12 of 1.
        Time.timeScale = 0f;
        var scales = new System.Collections.Generic.HashSet<float>();
        for (int i = 0; i < 25; i++)
        {
            EngineHost.Step();
            Assert.InRange(pulse.transform.localScale.x, 0.879f, 1.121f);
            scales.Add(pulse.transform.localScale.x);
        }
        Assert.True(scales.Count > 20, "the pulse runs in unscaled time");
        // Disabling the pulse must reset its scale to one at once.
        pulse.enabled = false;
        Assert.Equal(Vector3.one, pulse.transform.localScale);
        Time.timeScale = 1f;

        // The alphas fit a loop of 0.4 s visible, 0.4 s fading out, 0.4 s hidden and 0.4 s fading
        // in. That puts alpha partway out at 0.5 s, hidden at 1.0 s and visible again at 1.8 s,
        // with the frozen frames adding nothing.
        EngineHost.Run(0.5f);
        Assert.Equal(0f, plane.GetComponent<Renderer>().material.GetColor("_BaseColor").a);
        Assert.InRange(sign.position.y, 2f, 2.05f);
        Assert.InRange(Vector3.Distance(pointer.position, new Vector3(0f, 0f, 10f)), 0f, 0.1f);
        EngineHost.Run(0.8f);
        // By now the head, told to ReturnToRest earlier, is back at exactly its rest rotation.
        Assert.Equal(Quaternion.identity, head.localRotation);
        Assert.Equal(1f, plane.GetComponent<Renderer>().material.GetColor("_BaseColor").a);

        // The dialogue camera orbits its speaker while the right mouse drags (the cursor locked
        // meanwhile), the wheel zooms, and the speaker's label faces that camera.
        var orbitObject = new GameObject("DialogueCamera");
        orbitObject.AddComponent<Camera>();
        Transform speaker = new GameObject("Speaker").transform;
        speaker.position = new Vector3(0f, 1f, 20f);
        // The orbit camera starts 3 units in front of the speaker along -z, at (0, 1, 17).
        Add<DialogueOrbitalCamera>(orbitObject, "target", speaker);
        Transform label = Place<UIBillboardDialogue>(new Vector3(0f, 2f, 20f)).transform;
        // The cursor is unlocked first, so the lock seen during the drag must come from the orbit
        // camera.
        CursorManager.Instance.RequestUnlockCursor();
        EngineHost.Step();
        Assert.Equal(new Vector3(0f, 1f, 17f), orbitObject.transform.position);
        EngineHost.Hold(new[] { "Mouse1" }, 10f);
        EngineHost.Step();
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        // Releasing the button while scrolling 2 ends the drag, which unlocks the cursor, and
        // zooms in from 3 units to 2.
        EngineHost.Hold(new string[0], scroll: 2f);
        EngineHost.Run(1f);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        // The expected spot is 2 units from the speaker, turned 24 degrees about y, which is the
        // yaw the drag is expected to leave.
        Vector3 orbited = speaker.position + Quaternion.Euler(0f, 24f, 0f) * new Vector3(0f, 0f, -2f);
        Assert.InRange(Vector3.Distance(orbited, orbitObject.transform.position), 0f, 0.01f);
        // The label must face the same way the dialogue camera looks.
        Assert.InRange(Vector3.Angle(label.forward, orbitObject.transform.forward), 0f, 0.1f);
        // One that starts tilted up keeps that pitch when dragged.
        var tiltedObject = new GameObject("TiltedDialogueCamera");
        // The pitch of -10 degrees is set before the component is added, so the component starts
        // from it.
        tiltedObject.transform.rotation = Quaternion.Euler(-10f, 0f, 0f);
        Add<DialogueOrbitalCamera>(tiltedObject, "target", speaker);
        // Dragging for 0.5 s must not level that pitch.
        EngineHost.Hold("Mouse1");
        EngineHost.Run(0.5f);
        Assert.InRange(Vector3.Angle(tiltedObject.transform.forward, Quaternion.Euler(-10f, 0f, 0f) * Vector3.forward), 0f, 0.1f);

        // MenuCursorHide hides the cursor as soon as it is placed. A later lock request must leave
        // the cursor hidden and unlocked.
        Place<MenuCursorHide>(Vector3.zero);
        Assert.False(Cursor.visible);
        CursorManager.Instance.RequestLockCursor();
        EngineHost.Step();
        Assert.False(Cursor.visible);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        // An Animator writes the bone's pose anew before each LateUpdate; the bone still turns
        // onto the player.
        head.GetComponent<LookAtPlayerBone>().FollowTarget();
        // Each reset throws away the previous frame's turn, so the bone has to come within 5
        // degrees of the player in a single LateUpdate.
        for (int i = 0; i < 25; i++)
        {
            head.localRotation = Quaternion.identity;
            EngineHost.Step();
        }
        Assert.InRange(Vector3.Angle(head.forward, new Vector3(1f, 0f, 1f)), 0f, 5f);
        Assert.Empty(EngineHost.Exceptions);
    }
}
