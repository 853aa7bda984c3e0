// Stand-in for the Unity engine (see README.md): MonoBehaviour with its messages, coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool enableDelivered;
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal readonly List<Invocation> invocations = new List<Invocation>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!gameObjectValue.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Advance();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Stop();
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in coroutines.ToList())
            {
                if (co.Root == routine)
                {
                    co.Stop();
                }
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in coroutines.ToList())
            {
                co.Stop();
            }
        }

        public void Invoke(string methodName, float time)
        {
            invocations.Add(new Invocation(methodName, Time.time + Mathf.Max(0f, time), -1f));
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            // A repeatRate of zero or less just fires once here, through the one-shot path in
            // RunInvocations. Unity throws a UnityException when the repeat rate is not above a
            // small positive minimum.
            invocations.Add(new Invocation(methodName, Time.time + Mathf.Max(0f, time), repeatRate));
        }

        public void CancelInvoke()
        {
            invocations.Clear();
        }

        public void CancelInvoke(string methodName)
        {
            invocations.RemoveAll(i => i.Method == methodName);
        }

        internal void RunInvocations()
        {
            foreach (Invocation inv in invocations.ToList())
            {
                if (destroyed || !invocations.Contains(inv) || Time.time < inv.Due)
                {
                    continue;
                }
                if (inv.Repeat > 0f)
                {
                    inv.Due += inv.Repeat;
                }
                else
                {
                    invocations.Remove(inv);
                }
                World.Call(this, inv.Method);
            }
        }
    }

    internal sealed class Invocation
    {
        public readonly string Method;
        public float Due;
        public readonly float Repeat;

        public Invocation(string method, float due, float repeat)
        {
            Method = method;
            Due = due;
            Repeat = repeat;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float _until;

        public WaitForSecondsRealtime(float time)
        {
            _until = Time.unscaledTime + time;
        }

        public override bool keepWaiting
        {
            get { return Time.unscaledTime < _until; }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return !_predicate(); }
        }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitWhile(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return _predicate(); }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase
        {
            Update,
            EndOfFrame,
            FixedUpdate
        }

        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private float _resumeAt = float.NegativeInfinity;
        private Coroutine _waitingFor;
        private int _lastFrame = -1;
        internal Phase phase = Phase.Update;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            Root = routine;
            _stack.Push(routine);
        }

        internal IEnumerator Root { get; }

        internal void Stop()
        {
            done = true;
            _owner.coroutines.Remove(this);
        }

        /// <summary>Resumes the routine when what it waits for is over, in the given phase of the frame.</summary>
        internal void Tick(Phase current)
        {
            if (done || phase != current || (current == Phase.Update && _lastFrame == Time.frameCount))
            {
                return;
            }
            if (_waitingFor != null && !_waitingFor.done)
            {
                return;
            }
            if (current == Phase.Update && Time.time < _resumeAt)
            {
                return;
            }
            Advance();
        }

        internal void Advance()
        {
            _lastFrame = Time.frameCount;
            _waitingFor = null;
            _resumeAt = float.NegativeInfinity;
            phase = Phase.Update;
            while (!done)
            {
                if (_owner.destroyed)
                {
                    Stop();
                    return;
                }
                IEnumerator top = _stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    World.Report(e);
                    Stop();
                    return;
                }
                if (done)
                {
                    return;
                }
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0)
                    {
                        Stop();
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                switch (current)
                {
                    case null:
                        return;
                    case WaitForSeconds w:
                        _resumeAt = Time.time + w.seconds;
                        return;
                    case WaitForEndOfFrame _:
                        phase = Phase.EndOfFrame;
                        return;
                    case WaitForFixedUpdate _:
                        phase = Phase.FixedUpdate;
                        return;
                    case Coroutine c:
                        _waitingFor = c;
                        return;
                    case IEnumerator nested:
                        _stack.Push(nested);
                        if (nested is CustomYieldInstruction custom && custom.keepWaiting)
                        {
                            return;
                        }
                        continue;
                    default:
                        return;
                }
            }
        }
    }
}
