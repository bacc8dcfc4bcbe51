// Stand-in for UnityEngine.Matrix4x4 (Unity engine maths), written from the plug-in's calls.
namespace UnityEngine
{
    /// <summary>A 4x4 matrix, mRC = row R, column C; points are column vectors (M * p).</summary>
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        /// <summary>Translation * rotation * scale.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            float n = x * x + y * y + z * z + w * w;
            float k = n > 0f ? 2f / n : 0f;
            float xx = x * x * k, yy = y * y * k, zz = z * z * k;
            float xy = x * y * k, xz = x * z * k, yz = y * z * k;
            float wx = w * x * k, wy = w * y * k, wz = w * z * k;
            var m = new Matrix4x4();
            m.m00 = (1f - yy - zz) * s.x; m.m01 = (xy - wz) * s.y;      m.m02 = (xz + wy) * s.z;      m.m03 = pos.x;
            m.m10 = (xy + wz) * s.x;      m.m11 = (1f - xx - zz) * s.y; m.m12 = (yz - wx) * s.z;      m.m13 = pos.y;
            m.m20 = (xz - wy) * s.x;      m.m21 = (yz + wx) * s.y;      m.m22 = (1f - xx - yy) * s.z; m.m23 = pos.z;
            m.m33 = 1f;
            return m;
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] x = a.ToArray(), y = b.ToArray(), r = new float[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++) sum += x[i * 4 + k] * y[k * 4 + j];
                    r[i * 4 + j] = sum;
                }
            return FromArray(r);
        }

        /// <summary>The inverse; the zero matrix when this one is singular.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                // Gauss-Jordan elimination with partial pivoting, in double precision.
                float[] src = ToArray();
                var a = new double[4, 8];
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++) a[i, j] = src[i * 4 + j];
                    a[i, 4 + i] = 1.0;
                }
                for (int c = 0; c < 4; c++)
                {
                    int pivot = c;
                    for (int r = c + 1; r < 4; r++)
                        if (System.Math.Abs(a[r, c]) > System.Math.Abs(a[pivot, c])) pivot = r;
                    if (System.Math.Abs(a[pivot, c]) < 1e-12) return new Matrix4x4();
                    if (pivot != c)
                        for (int j = 0; j < 8; j++) { double t = a[c, j]; a[c, j] = a[pivot, j]; a[pivot, j] = t; }
                    double inv = 1.0 / a[c, c];
                    for (int j = 0; j < 8; j++) a[c, j] *= inv;
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == c || a[r, c] == 0.0) continue;
                        double f = a[r, c];
                        for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                    }
                }
                var res = new float[16];
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++) res[i * 4 + j] = (float)a[i, 4 + j];
                return FromArray(res);
            }
        }

        float[] ToArray() => new[]
        {
            m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33,
        };

        static Matrix4x4 FromArray(float[] r) => new Matrix4x4
        {
            m00 = r[0], m01 = r[1], m02 = r[2], m03 = r[3],
            m10 = r[4], m11 = r[5], m12 = r[6], m13 = r[7],
            m20 = r[8], m21 = r[9], m22 = r[10], m23 = r[11],
            m30 = r[12], m31 = r[13], m32 = r[14], m33 = r[15],
        };
    }
}
