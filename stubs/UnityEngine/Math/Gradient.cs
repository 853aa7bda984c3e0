// Stand-in for the Unity engine (see README.md): Gradient, colour and alpha keys blended over 0..1.
using System;

namespace UnityEngine
{
    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] _colorKeys;
        private GradientAlphaKey[] _alphaKeys;

        // A new gradient is opaque white from start to end.
        public Gradient()
        {
            _colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            _alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        }

        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])_colorKeys.Clone(); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = colorKeys != null ? (GradientColorKey[])colorKeys.Clone() : new GradientColorKey[0];
            _alphaKeys = alphaKeys != null ? (GradientAlphaKey[])alphaKeys.Clone() : new GradientAlphaKey[0];
            Array.Sort(_colorKeys, (p, q) => p.time.CompareTo(q.time));
            Array.Sort(_alphaKeys, (p, q) => p.time.CompareTo(q.time));
        }

        // Colour and alpha are each blended linearly between the keys around time; before the first key
        // or after the last, that key's value holds.
        public Color Evaluate(float time)
        {
            // Unity's Gradient also has a mode that holds each key's colour without blending. This
            // stub always blends linearly.
            Color result = Color.white;
            int colorCount = _colorKeys.Length;
            if (colorCount > 0)
            {
                int i = 0;
                while (i < colorCount && _colorKeys[i].time < time)
                {
                    i++;
                }
                if (i == 0)
                {
                    result = _colorKeys[0].color;
                }
                else if (i == colorCount)
                {
                    result = _colorKeys[colorCount - 1].color;
                }
                else
                {
                    GradientColorKey from = _colorKeys[i - 1];
                    GradientColorKey to = _colorKeys[i];
                    float span = to.time - from.time;
                    float t = span > 0f ? (time - from.time) / span : 1f;
                    result = Color.Lerp(from.color, to.color, t);
                }
            }

            float alpha = 1f;
            int alphaCount = _alphaKeys.Length;
            if (alphaCount > 0)
            {
                int i = 0;
                while (i < alphaCount && _alphaKeys[i].time < time)
                {
                    i++;
                }
                if (i == 0)
                {
                    alpha = _alphaKeys[0].alpha;
                }
                else if (i == alphaCount)
                {
                    alpha = _alphaKeys[alphaCount - 1].alpha;
                }
                else
                {
                    GradientAlphaKey from = _alphaKeys[i - 1];
                    GradientAlphaKey to = _alphaKeys[i];
                    float span = to.time - from.time;
                    float t = span > 0f ? (time - from.time) / span : 1f;
                    alpha = Mathf.Lerp(from.alpha, to.alpha, t);
                }
            }

            result.a = alpha;
            return result;
        }
    }
}
