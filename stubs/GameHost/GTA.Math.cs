// Stand-in for ScriptHookVDotNet v3's GTA.Math vectors (the members that src/scripts calls).
using System;

namespace GTA.Math
{
    /// <summary>
    /// Unlike ScriptHookVDotNet's Vector3, ToString prints one decimal per axis in the invariant
    /// culture, with no X:, Y: or Z: labels.
    /// </summary>
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);

        public float DistanceToSquared(Vector3 position)
        {
            float dx = X - position.X, dy = Y - position.Y, dz = Z - position.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public float DistanceTo(Vector3 position)
        {
            return (float)System.Math.Sqrt(DistanceToSquared(position));
        }

        public override string ToString()
        {
            return FormattableString.Invariant($"{X:0.0}, {Y:0.0}, {Z:0.0}");
        }
    }

    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static float DistanceSquared(Vector2 value1, Vector2 value2)
        {
            float dx = value1.X - value2.X, dy = value1.Y - value2.Y;
            return dx * dx + dy * dy;
        }
    }
}
