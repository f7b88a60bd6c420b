// Stand-in for the CAD host's geometry types: plain 2D/3D points, vectors and affine matrices.
using System;

#if AUTOCAD
namespace Autodesk.AutoCAD.Geometry
#elif GSTARCAD
namespace GrxCAD.Geometry
#elif ZWCAD
namespace ZwSoft.ZwCAD.Geometry
#endif
{
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public static Point2d Origin => new Point2d(0, 0);

        public double X { get; }

        public double Y { get; }

        public double GetDistanceTo(Point2d other)
        {
            return Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
        }

        public override string ToString()
        {
            return "(" + X + "," + Y + ")";
        }
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);

        public static Vector3d YAxis => new Vector3d(0, 1, 0);

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3d operator *(Vector3d v, double factor)
        {
            return new Vector3d(v.X * factor, v.Y * factor, v.Z * factor);
        }

        public static Vector3d operator +(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }
    }

    public struct Scale3d
    {
        public Scale3d(double factor)
            : this(factor, factor, factor)
        {
        }

        public Scale3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public double DistanceTo(Point3d other)
        {
            return (this - other).Length;
        }

        public Point3d TransformBy(Matrix3d matrix)
        {
            return matrix.Apply(this);
        }

        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;

        public static bool operator !=(Point3d a, Point3d b) => !(a == b);

        public override bool Equals(object obj) => obj is Point3d other && this == other;

        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();

        public static Vector3d operator -(Point3d a, Point3d b)
        {
            return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Point3d operator +(Point3d p, Vector3d v)
        {
            return new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        }

        public override string ToString()
        {
            return "(" + X + "," + Y + "," + Z + ")";
        }
    }

    /// <summary>
    /// Affine transform as a 3x4 matrix (rotation/scale part and translation).
    /// </summary>
    public sealed class LineSegment3d
    {
        public LineSegment3d(Point3d startPoint, Point3d endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Point3d StartPoint { get; }

        public Point3d EndPoint { get; }

        public double Length => StartPoint.DistanceTo(EndPoint);
    }

    public struct Matrix3d
    {
        private readonly double[] _m;

        private Matrix3d(double[] m)
        {
            _m = m;
        }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 });

        private double[] M => _m ?? Identity._m;

        public static Matrix3d Displacement(Vector3d v)
        {
            return new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z });
        }

        /// <summary>
        /// Rotation about an axis parallel to Z through the centre point (the plug-ins rotate in plan).
        /// </summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var a = axis.Z < 0 ? -angle : angle;
            var c = Math.Cos(a);
            var s = Math.Sin(a);
            return new Matrix3d(new double[]
            {
                c, -s, 0, center.X - c * center.X + s * center.Y,
                s, c, 0, center.Y - s * center.X - c * center.Y,
                0, 0, 1, 0
            });
        }

        public static Matrix3d Scaling(double scale, Point3d center)
        {
            return new Matrix3d(new double[]
            {
                scale, 0, 0, center.X * (1 - scale),
                0, scale, 0, center.Y * (1 - scale),
                0, 0, scale, center.Z * (1 - scale)
            });
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var x = a.M;
            var y = b.M;
            var r = new double[12];
            for (var row = 0; row < 3; row++)
            {
                for (var col = 0; col < 4; col++)
                {
                    var sum = col == 3 ? x[row * 4 + 3] : 0d;
                    for (var k = 0; k < 3; k++)
                    {
                        sum += x[row * 4 + k] * y[k * 4 + col];
                    }

                    r[row * 4 + col] = sum;
                }
            }

            return new Matrix3d(r);
        }

        public Matrix3d Inverse()
        {
            var m = M;
            var det = m[0] * (m[5] * m[10] - m[6] * m[9]) - m[1] * (m[4] * m[10] - m[6] * m[8]) + m[2] * (m[4] * m[9] - m[5] * m[8]);
            var r = new double[12];
            r[0] = (m[5] * m[10] - m[6] * m[9]) / det;
            r[1] = (m[2] * m[9] - m[1] * m[10]) / det;
            r[2] = (m[1] * m[6] - m[2] * m[5]) / det;
            r[4] = (m[6] * m[8] - m[4] * m[10]) / det;
            r[5] = (m[0] * m[10] - m[2] * m[8]) / det;
            r[6] = (m[2] * m[4] - m[0] * m[6]) / det;
            r[8] = (m[4] * m[9] - m[5] * m[8]) / det;
            r[9] = (m[1] * m[8] - m[0] * m[9]) / det;
            r[10] = (m[0] * m[5] - m[1] * m[4]) / det;
            for (var row = 0; row < 3; row++)
            {
                r[row * 4 + 3] = -(r[row * 4] * m[3] + r[row * 4 + 1] * m[7] + r[row * 4 + 2] * m[11]);
            }

            return new Matrix3d(r);
        }

        internal Point3d Apply(Point3d p)
        {
            var m = M;
            return new Point3d(
                m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }

        internal double ScaleFactor => Math.Sqrt(Math.Abs(M[0] * M[5] - M[1] * M[4]));

        internal double RotationAngle => Math.Atan2(M[4], M[0]);
    }
}
