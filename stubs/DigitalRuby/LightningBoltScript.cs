// Stand-in for the LightningBolt asset (see README.md): LightningBoltScript, a jagged line between two ends.
using UnityEngine;

namespace DigitalRuby.LightningBolt
{
    /// <summary>
    /// Draws a lightning bolt into the LineRenderer on its object: a line from the start to the end
    /// broken into 2^Generations segments, each inner point pushed sideways at random (up to
    /// ChaosFactor times the length of the segment it splits), the first and last points exactly at
    /// the ends. An end is its object's position plus the offset, or the offset alone (in world
    /// space) when there is no object. Outside ManualMode the bolt is drawn anew every Duration
    /// seconds; in ManualMode Trigger draws it and it is cleared after Duration seconds.
    /// </summary>
    [RequireComponent(typeof(LineRenderer))]
    public class LightningBoltScript : MonoBehaviour
    {
        public GameObject StartObject;
        public Vector3 StartPosition;
        public GameObject EndObject;
        public Vector3 EndPosition;
        public int Generations = 6;
        public float Duration = 0.05f;
        public float ChaosFactor = 0.15f;
        public bool ManualMode;

        private LineRenderer _line;
        private float _timer;
        private bool _shown;

        private void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f)
            {
                return;
            }
            if (ManualMode)
            {
                LineRenderer line = Line();
                if (_shown && line != null)
                {
                    line.positionCount = 0;
                }
                _shown = false;
                return;
            }
            Trigger();
        }

        /// <summary>Draws a new bolt between the two ends now.</summary>
        public void Trigger()
        {
            LineRenderer line = Line();
            if (line == null)
            {
                return;
            }
            Vector3[] points = Bolt(End(StartObject, StartPosition), End(EndObject, EndPosition));
            line.positionCount = points.Length;
            for (int i = 0; i < points.Length; i++)
            {
                line.SetPosition(i, points[i]);
            }
            _timer = Duration;
            _shown = true;
        }

        private LineRenderer Line()
        {
            if (_line == null)
            {
                _line = GetComponent<LineRenderer>();
            }
            return _line;
        }

        private static Vector3 End(GameObject obj, Vector3 offset)
        {
            return obj != null ? obj.transform.position + offset : offset;
        }

        /// <summary>Splits every segment at its middle, Generations times, moving each new point sideways.</summary>
        private Vector3[] Bolt(Vector3 start, Vector3 end)
        {
            int generations = Mathf.Clamp(Generations, 0, 8);
            var points = new Vector3[(1 << generations) + 1];
            int last = points.Length - 1;
            points[0] = start;
            points[last] = end;
            for (int step = last; step > 1; step /= 2)
            {
                for (int i = step / 2; i < last; i += step)
                {
                    Vector3 a = points[i - step / 2];
                    Vector3 b = points[i + step / 2];
                    points[i] = (a + b) * 0.5f + Sideways(b - a) * (Random.Range(-1f, 1f) * ChaosFactor * (b - a).magnitude);
                }
            }
            return points;
        }

        /// <summary>A random unit direction across the segment (zero for a segment of no length).</summary>
        private static Vector3 Sideways(Vector3 along)
        {
            if (along.sqrMagnitude < 1e-10f)
            {
                return Vector3.zero;
            }
            Vector3 across = Vector3.Cross(along, Random.onUnitSphere);
            if (across.sqrMagnitude < 1e-10f)
            {
                across = Vector3.Cross(along, Vector3.up);
            }
            if (across.sqrMagnitude < 1e-10f)
            {
                across = Vector3.Cross(along, Vector3.right);
            }
            return across.normalized;
        }
    }
}
