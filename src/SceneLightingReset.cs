/*
 * Hooks scene loading before the first scene loads and, for each fully loaded new active scene,
 * destroys lights, Volumes and ReflectionProbes living in DontDestroyOnLoad. It then sets
 * RenderSettings.sun to a directional light of that scene and refreshes ambient lighting.
 * Single-mode loads and active-scene changes both trigger the same Apply step.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Делает освещение выбранной сцены единственным и актуальным.
/// 
/// При загрузке или активации новой сцены удаляет перенесённые в DontDestroyOnLoad
/// свет, Volume и ReflectionProbe, назначает солнцем направленный свет новой сцены
/// и обновляет окружающее освещение.
/// </summary>
public static class SceneLightingReset
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        // Removing before adding keeps a single subscription even if Bootstrap runs more than
        // once.
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;

        SceneManager.activeSceneChanged -= OnActiveSceneChanged;
        SceneManager.activeSceneChanged += OnActiveSceneChanged;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Additive loads are ignored here; they reach Apply only when they become the active
        // scene.
        if (mode != LoadSceneMode.Single)
        {
            return;
        }

        Apply(scene);
    }

    private static void OnActiveSceneChanged(Scene previous, Scene next)
    {
        Apply(next);
    }

    private static void Apply(Scene scene)
    {
        // Skips scenes that are invalid or not yet loaded, since their root objects cannot be
        // searched.
        if (!scene.IsValid() || !scene.isLoaded)
        {
            return;
        }

        RemoveDontDestroyLighting();
        BindSun(scene);
        // Recomputes the ambient environment so it reflects the new sun and the removed persistent
        // lighting.
        DynamicGI.UpdateEnvironment();
    }

    /// <summary>
    /// Удаляет перенесённые в DontDestroyOnLoad свет, Volume и ReflectionProbe,
    /// чтобы они не смешивались с освещением новой сцены.
    /// </summary>
    private static void RemoveDontDestroyLighting()
    {
        // The true argument includes inactive objects, so disabled persistent lights are removed
        // too. Destroy takes effect at the end of the frame.
        Light[] lights = Object.FindObjectsOfType<Light>(true);

        for (int i = 0; i < lights.Length; i++)
        {
            Light l = lights[i];

            if (l == null || !IsDontDestroyOnLoad(l.gameObject))
            {
                continue;
            }

            Object.Destroy(l.gameObject);
        }

        UnityEngine.Rendering.Volume[] volumes = Object.FindObjectsOfType<UnityEngine.Rendering.Volume>(true);

        for (int i = 0; i < volumes.Length; i++)
        {
            UnityEngine.Rendering.Volume v = volumes[i];

            if (v == null || !IsDontDestroyOnLoad(v.gameObject))
            {
                continue;
            }

            Object.Destroy(v.gameObject);
        }

        ReflectionProbe[] probes = Object.FindObjectsOfType<ReflectionProbe>(true);

        for (int i = 0; i < probes.Length; i++)
        {
            ReflectionProbe p = probes[i];

            if (p == null || !IsDontDestroyOnLoad(p.gameObject))
            {
                continue;
            }

            Object.Destroy(p.gameObject);
        }
    }

    private static void BindSun(Scene scene)
    {
        // Can be set to null when the scene has no directional light.
        RenderSettings.sun = FindDirectionalLight(scene);
    }

    /// <summary>
    /// Walks root objects in order. The first directional light that is enabled and active wins at
    /// once; otherwise the first inactive or disabled one is kept as a fallback. With none at all,
    /// null is returned.
    /// </summary>
    private static Light FindDirectionalLight(Scene scene)
    {
        GameObject[] roots = scene.GetRootGameObjects();
        Light fallback = null;

        for (int r = 0; r < roots.Length; r++)
        {
            Light[] lights = roots[r].GetComponentsInChildren<Light>(true);

            for (int i = 0; i < lights.Length; i++)
            {
                Light l = lights[i];

                if (l == null || l.type != LightType.Directional)
                {
                    continue;
                }

                if (l.enabled && l.gameObject.activeInHierarchy)
                {
                    return l;
                }

                if (fallback == null)
                {
                    fallback = l;
                }
            }
        }

        return fallback;
    }

    private static bool IsDontDestroyOnLoad(GameObject go)
    {
        // DontDestroyOnLoad objects are reported by Unity as belonging to a scene with this name.
        return go != null && go.scene.IsValid()
            && go.scene.name == "DontDestroyOnLoad";
    }
}
