// Stand-in for the Unity engine (see README.md): the host's part for rendering, audio and animation: the frame step, animation events and what a scene's assets would declare.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        /// <summary>
        /// Each frame after Update: audio plays on, particle systems simulate, animators move their
        /// states on (only enabled ones on active objects), then every camera is about to cull.
        /// </summary>
        static partial void UpdateRendering(float deltaTime)
        {
            List<Component> live = World.components.Where(c => !c.destroyed).ToList();
            foreach (Component c in live)
            {
                if (c.destroyed)
                {
                    continue;
                }
                switch (c)
                {
                    case AudioSource source:
                        if (source.isActiveAndEnabled)
                        {
                            // Sound runs in real time: a paused game (timeScale 0) still plays it.
                            source.Advance(Time.unscaledDeltaTime);
                        }
                        break;
                    case ParticleSystem particles:
                        particles.Advance(deltaTime);
                        break;
                    case Animator animator:
                        if (animator.isActiveAndEnabled)
                        {
                            animator.Update(deltaTime);
                        }
                        break;
                }
            }
            foreach (Camera camera in Camera.Rendering())
            {
                Camera.CameraCallback callback = Camera.onPreCull;
                if (callback == null)
                {
                    break;
                }
                foreach (Camera.CameraCallback handler in callback.GetInvocationList())
                {
                    try
                    {
                        handler(camera);
                    }
                    catch (System.Exception e)
                    {
                        World.Report(e);
                    }
                }
            }
        }

        static partial void ResetRendering()
        {
            RenderSettings.Reset();
            Camera.onPreCull = null;
            Gizmos.color = Color.white;
            AudioListener.volume = 1f;
        }

        /// <summary>Calls the named method on every script of the object, as an animation clip's event does (it is an error when none has it).</summary>
        public static void FireAnimationEvent(GameObject target, string methodName, object argument = null)
        {
            bool received = target.components.OfType<MonoBehaviour>().Any(m => !m.destroyed && World.FindMethod(m.GetType(), methodName) != null);
            if (!received)
            {
                Debug.LogError("'" + target.name + "' AnimationEvent '" + methodName + "' has no receiver! Are you missing a component?");
                return;
            }
            World.SendMessage(target, methodName, argument);
        }

        /// <summary>Fires an animation event of the Animator's clip: on the Animator's object.</summary>
        public static void FireAnimationEvent(Animator animator, string methodName, object argument = null)
        {
            FireAnimationEvent(animator.gameObject, methodName, argument);
        }

        /// <summary>Declares a state of the Animator's controller on a layer, with the length of its clip in seconds; a layer's first state is its default state.</summary>
        public static void DeclareAnimatorState(Animator animator, string stateName, float length = 1f, int layer = 0)
        {
            EnsureController(animator);
            animator.DeclareState(layer, stateName, length);
        }

        private static void EnsureController(Animator animator)
        {
            if (animator.runtimeAnimatorController == null)
            {
                animator.runtimeAnimatorController = new RuntimeAnimatorController(animator.gameObject.name + " Controller");
            }
        }

        /// <summary>An AudioMixer asset, as the project would hold it; its exposed parameters are set by the game.</summary>
        public static AudioMixer CreateAudioMixer(string name)
        {
            return new AudioMixer(name);
        }

        /// <summary>The last clip PlayOneShot played on the source, or null.</summary>
        public static AudioClip LastOneShot(AudioSource source)
        {
            return source.lastOneShot;
        }

        /// <summary>How many times PlayOneShot played a clip on the source.</summary>
        public static int OneShotCount(AudioSource source)
        {
            return source.oneShotCount;
        }
    }
}
