// Stand-in for RhinoCommon's geometry primitives: plain value types with the members MeshCommands and the host call.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rhino.Geometry
{
  public struct Point3d : IEquatable<Point3d>, IComparable<Point3d>, IComparable
  {
    const double UnsetValue = -1.23432101234321e+308;
    double m_x, m_y, m_z;

    public Point3d(double x, double y, double z) { m_x = x; m_y = y; m_z = z; }

    public double X { get { return m_x; } set { m_x = value; } }
    public double Y { get { return m_y; } set { m_y = value; } }
    public double Z { get { return m_z; } set { m_z = value; } }

    public static Point3d Origin { get { return new Point3d(0, 0, 0); } }
    public static Point3d Unset { get { return new Point3d(UnsetValue, UnsetValue, UnsetValue); } }

    // A coordinate is valid when it is finite and not one of the unset values (NaN fails both comparisons).
    public bool IsValid { get { return Ok(m_x) && Ok(m_y) && Ok(m_z); } }
    static bool Ok(double v) { return v > UnsetValue && v < -UnsetValue; }

    public double DistanceTo(Point3d other) { return Math.Sqrt(DistanceToSquared(other)); }
    public double DistanceToSquared(Point3d other)
    {
      double dx = other.m_x - m_x, dy = other.m_y - m_y, dz = other.m_z - m_z;
      return dx * dx + dy * dy + dz * dz;
    }

    public void Transform(Transform xf) { this = xf * this; }

    public static Point3d Interpolate(Point3d a, Point3d b, double t)
    {
      return new Point3d(a.m_x + t * (b.m_x - a.m_x), a.m_y + t * (b.m_y - a.m_y), a.m_z + t * (b.m_z - a.m_z));
    }

    public static Point3d operator +(Point3d p, Vector3d v) { return new Point3d(p.m_x + v.X, p.m_y + v.Y, p.m_z + v.Z); }
    public static Point3d operator -(Point3d p, Vector3d v) { return new Point3d(p.m_x - v.X, p.m_y - v.Y, p.m_z - v.Z); }
    public static Vector3d operator -(Point3d a, Point3d b) { return new Vector3d(a.m_x - b.m_x, a.m_y - b.m_y, a.m_z - b.m_z); }
    public static Point3d operator +(Point3d a, Point3d b) { return new Point3d(a.m_x + b.m_x, a.m_y + b.m_y, a.m_z + b.m_z); }
    public static Point3d operator *(double t, Point3d p) { return new Point3d(p.m_x * t, p.m_y * t, p.m_z * t); }
    public static Point3d operator /(Point3d p, double t) { return new Point3d(p.m_x / t, p.m_y / t, p.m_z / t); }
    public static bool operator ==(Point3d a, Point3d b) { return a.m_x == b.m_x && a.m_y == b.m_y && a.m_z == b.m_z; }
    public static bool operator !=(Point3d a, Point3d b) { return !(a == b); }

    public bool Equals(Point3d other) { return this == other; }
    public override bool Equals(object obj) { return obj is Point3d && this == (Point3d)obj; }
    public override int GetHashCode()
    {
      unchecked { return (m_x.GetHashCode() * 397 ^ m_y.GetHashCode()) * 397 ^ m_z.GetHashCode(); }
    }

    public int CompareTo(Point3d other)
    {
      if (m_x < other.m_x) return -1;
      if (m_x > other.m_x) return 1;
      if (m_y < other.m_y) return -1;
      if (m_y > other.m_y) return 1;
      if (m_z < other.m_z) return -1;
      if (m_z > other.m_z) return 1;
      return 0;
    }
    public int CompareTo(object obj)
    {
      if (obj is Point3d) return CompareTo((Point3d)obj);
      throw new ArgumentException("Input must be of type Point3d", "obj");
    }

    public override string ToString()
    {
      var c = CultureInfo.InvariantCulture;
      return m_x.ToString(c) + "," + m_y.ToString(c) + "," + m_z.ToString(c);
    }
  }

  public struct Vector3f
  {
    float m_x, m_y, m_z;
    public Vector3f(float x, float y, float z) { m_x = x; m_y = y; m_z = z; }
    public float X { get { return m_x; } set { m_x = value; } }
    public float Y { get { return m_y; } set { m_y = value; } }
    public float Z { get { return m_z; } set { m_z = value; } }
  }

  public struct Vector3d : IEquatable<Vector3d>
  {
    const double UnsetValue = -1.23432101234321e+308;
    double m_x, m_y, m_z;

    public Vector3d(double x, double y, double z) { m_x = x; m_y = y; m_z = z; }
    public Vector3d(Vector3f v) { m_x = v.X; m_y = v.Y; m_z = v.Z; }
    public Vector3d(Point3d p) { m_x = p.X; m_y = p.Y; m_z = p.Z; }

    public double X { get { return m_x; } set { m_x = value; } }
    public double Y { get { return m_y; } set { m_y = value; } }
    public double Z { get { return m_z; } set { m_z = value; } }

    public static Vector3d YAxis { get { return new Vector3d(0, 1, 0); } }
    public static Vector3d Zero { get { return new Vector3d(0, 0, 0); } }

    public double Length { get { return Math.Sqrt(SquareLength); } }
    public double SquareLength { get { return m_x * m_x + m_y * m_y + m_z * m_z; } }

    // Scales to unit length; false (and unchanged) when the length is zero or not finite.
    public bool Unitize()
    {
      double len = Length;
      if (!(len > 0) || double.IsInfinity(len)) return false;
      m_x /= len; m_y /= len; m_z /= len;
      return true;
    }

    public static Vector3d CrossProduct(Vector3d a, Vector3d b)
    {
      return new Vector3d(a.m_y * b.m_z - a.m_z * b.m_y, a.m_z * b.m_x - a.m_x * b.m_z, a.m_x * b.m_y - a.m_y * b.m_x);
    }

    // Angle between the two directions in [0, pi]; unset value when either vector has no direction.
    public static double VectorAngle(Vector3d a, Vector3d b)
    {
      if (!a.Unitize() || !b.Unitize()) return UnsetValue;
      return Math.Atan2(CrossProduct(a, b).Length, a * b);
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.m_x + b.m_x, a.m_y + b.m_y, a.m_z + b.m_z); }
    public static Vector3d operator -(Vector3d v) { return new Vector3d(-v.m_x, -v.m_y, -v.m_z); }
    public static Vector3d operator *(Vector3d v, double t) { return new Vector3d(v.m_x * t, v.m_y * t, v.m_z * t); }
    public static double operator *(Vector3d a, Vector3d b) { return a.m_x * b.m_x + a.m_y * b.m_y + a.m_z * b.m_z; }
    public static bool operator ==(Vector3d a, Vector3d b) { return a.m_x == b.m_x && a.m_y == b.m_y && a.m_z == b.m_z; }
    public static bool operator !=(Vector3d a, Vector3d b) { return !(a == b); }

    public bool Equals(Vector3d other) { return this == other; }
    public override bool Equals(object obj) { return obj is Vector3d && this == (Vector3d)obj; }
    public override int GetHashCode()
    {
      unchecked { return (m_x.GetHashCode() * 397 ^ m_y.GetHashCode()) * 397 ^ m_z.GetHashCode(); }
    }

    public override string ToString()
    {
      var c = CultureInfo.InvariantCulture;
      return m_x.ToString(c) + "," + m_y.ToString(c) + "," + m_z.ToString(c);
    }
  }

  public struct Line
  {
    Point3d m_from, m_to;

    public Line(Point3d from, Point3d to) { m_from = from; m_to = to; }
    public Line(double x0, double y0, double z0, double x1, double y1, double z1)
    {
      m_from = new Point3d(x0, y0, z0); m_to = new Point3d(x1, y1, z1);
    }

    public Point3d From { get { return m_from; } set { m_from = value; } }
    public Point3d To { get { return m_to; } set { m_to = value; } }
    public double FromX { get { return m_from.X; } set { m_from.X = value; } }
    public double FromY { get { return m_from.Y; } set { m_from.Y = value; } }
    public double ToX { get { return m_to.X; } set { m_to.X = value; } }
    public double ToY { get { return m_to.Y; } set { m_to.Y = value; } }

    public double Length { get { return m_from.DistanceTo(m_to); } }
    public Vector3d Direction { get { return m_to - m_from; } }

    public Point3d PointAt(double t) { return Point3d.Interpolate(m_from, m_to, t); }

    // Parameter of the closest point on the infinite line (0 at From, 1 at To).
    public double ClosestParameter(Point3d point)
    {
      var d = Direction;
      double dd = d * d;
      return dd > 0 ? ((point - m_from) * d) / dd : 0.0;
    }

    public Point3d ClosestPoint(Point3d point, bool limitToFiniteSegment)
    {
      double t = ClosestParameter(point);
      if (limitToFiniteSegment) t = t < 0 ? 0 : (t > 1 ? 1 : t);
      return PointAt(t);
    }

    public double DistanceTo(Point3d point, bool limitToFiniteSegment)
    {
      return ClosestPoint(point, limitToFiniteSegment).DistanceTo(point);
    }

    public BoundingBox BoundingBox { get { return new BoundingBox(new[] { m_from, m_to }); } }

    public bool Transform(Transform xf)
    {
      if (!xf.IsValid) return false;
      m_from.Transform(xf); m_to.Transform(xf);
      return true;
    }
  }

  public class Polyline : Rhino.Collections.RhinoList<Point3d>
  {
    public Polyline() : base() { }
    public Polyline(IEnumerable<Point3d> points) : base(points) { }

    public bool IsClosed { get { return Count >= 3 && this[0].DistanceTo(this[Count - 1]) <= 1e-12; } }

    // Unset when the polyline is empty.
    public Point3d First
    {
      get { return Count > 0 ? this[0] : Point3d.Unset; }
      set { this[0] = value; }
    }
    public Point3d Last
    {
      get { return Count > 0 ? this[Count - 1] : Point3d.Unset; }
      set { this[Count - 1] = value; }
    }

    public double Length
    {
      get
      {
        double len = 0;
        for (int i = 1; i < Count; i++) len += this[i - 1].DistanceTo(this[i]);
        return len;
      }
    }

    public BoundingBox BoundingBox { get { return new BoundingBox(this); } }

    public Polyline Duplicate() { return new Polyline(this); }
  }

  public struct BoundingBox
  {
    Point3d m_min, m_max;

    public BoundingBox(Point3d min, Point3d max) { m_min = min; m_max = max; }

    // Box of the valid points; Empty when there are none.
    public BoundingBox(IEnumerable<Point3d> points)
    {
      m_min = new Point3d(1, 0, 0); m_max = new Point3d(-1, 0, 0);
      if (points == null) return;
      foreach (var p in points) Union(p);
    }

    public Point3d Min { get { return m_min; } set { m_min = value; } }
    public Point3d Max { get { return m_max; } set { m_max = value; } }

    public static BoundingBox Empty { get { return new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0)); } }

    public bool IsValid
    {
      get
      {
        return m_min.IsValid && m_max.IsValid
          && m_min.X <= m_max.X && m_min.Y <= m_max.Y && m_min.Z <= m_max.Z;
      }
    }

    public Point3d Center { get { return 0.5 * (m_min + m_max); } }
    public Vector3d Diagonal { get { return m_max - m_min; } }

    public void Union(BoundingBox other)
    {
      if (!other.IsValid) return;
      if (!IsValid) { this = other; return; }
      m_min = new Point3d(Math.Min(m_min.X, other.m_min.X), Math.Min(m_min.Y, other.m_min.Y), Math.Min(m_min.Z, other.m_min.Z));
      m_max = new Point3d(Math.Max(m_max.X, other.m_max.X), Math.Max(m_max.Y, other.m_max.Y), Math.Max(m_max.Z, other.m_max.Z));
    }

    public void Union(Point3d point)
    {
      if (!point.IsValid) return;
      if (!IsValid) { m_min = point; m_max = point; return; }
      m_min = new Point3d(Math.Min(m_min.X, point.X), Math.Min(m_min.Y, point.Y), Math.Min(m_min.Z, point.Z));
      m_max = new Point3d(Math.Max(m_max.X, point.X), Math.Max(m_max.Y, point.Y), Math.Max(m_max.Z, point.Z));
    }

    // Invalid boxes are left alone.
    public void Inflate(double amount) { Inflate(amount, amount, amount); }
    public void Inflate(double xAmount, double yAmount, double zAmount)
    {
      if (!IsValid) return;
      m_min = new Point3d(m_min.X - xAmount, m_min.Y - yAmount, m_min.Z - zAmount);
      m_max = new Point3d(m_max.X + xAmount, m_max.Y + yAmount, m_max.Z + zAmount);
    }

    public bool Contains(Point3d point) { return Contains(point, false); }
    public bool Contains(Point3d point, bool strict)
    {
      if (!IsValid || !point.IsValid) return false;
      if (strict)
        return point.X > m_min.X && point.X < m_max.X && point.Y > m_min.Y && point.Y < m_max.Y
          && point.Z > m_min.Z && point.Z < m_max.Z;
      return point.X >= m_min.X && point.X <= m_max.X && point.Y >= m_min.Y && point.Y <= m_max.Y
        && point.Z >= m_min.Z && point.Z <= m_max.Z;
    }

    public bool Transform(Transform xf)
    {
      if (!IsValid || !xf.IsValid) return false;
      var corners = GetCorners();
      var box = Empty;
      for (int i = 0; i < corners.Length; i++) { corners[i].Transform(xf); box.Union(corners[i]); }
      this = box;
      return IsValid;
    }

    // Bottom face (Min.Z) counter-clockwise from Min, then the top face (Max.Z) in the same order.
    public Point3d[] GetCorners()
    {
      double x0 = m_min.X, y0 = m_min.Y, z0 = m_min.Z, x1 = m_max.X, y1 = m_max.Y, z1 = m_max.Z;
      return new[]
      {
        new Point3d(x0, y0, z0), new Point3d(x1, y0, z0), new Point3d(x1, y1, z0), new Point3d(x0, y1, z0),
        new Point3d(x0, y0, z1), new Point3d(x1, y0, z1), new Point3d(x1, y1, z1), new Point3d(x0, y1, z1),
      };
    }

    // Overlap of the two boxes; Empty when either is invalid or they do not overlap.
    public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
    {
      if (!a.IsValid || !b.IsValid) return Empty;
      var r = new BoundingBox(
        new Point3d(Math.Max(a.m_min.X, b.m_min.X), Math.Max(a.m_min.Y, b.m_min.Y), Math.Max(a.m_min.Z, b.m_min.Z)),
        new Point3d(Math.Min(a.m_max.X, b.m_max.X), Math.Min(a.m_max.Y, b.m_max.Y), Math.Min(a.m_max.Z, b.m_max.Z)));
      return r.IsValid ? r : Empty;
    }

    public Brep ToBrep() { return new Brep(this); }
  }

  public struct Transform : IEquatable<Transform>
  {
    const double UnsetValue = -1.23432101234321e+308;
    double m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

    /// <summary>
    /// This stub names only six of the sixteen matrix entries as properties, while RhinoCommon's
    /// Transform has a property for every entry from M00 to M33; here the other ten can be read or
    /// set only through the row-column indexer.
    /// </summary>
    public double M00 { get { return m00; } set { m00 = value; } }
    public double M03 { get { return m03; } set { m03 = value; } }
    public double M11 { get { return m11; } set { m11 = value; } }
    public double M13 { get { return m13; } set { m13 = value; } }
    public double M22 { get { return m22; } set { m22 = value; } }
    public double M23 { get { return m23; } set { m23 = value; } }

    public double this[int row, int column]
    {
      get
      {
        if (row < 0 || row > 3 || column < 0 || column > 3) throw new IndexOutOfRangeException();
        switch (row * 4 + column)
        {
          case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m03;
          case 4: return m10; case 5: return m11; case 6: return m12; case 7: return m13;
          case 8: return m20; case 9: return m21; case 10: return m22; case 11: return m23;
          case 12: return m30; case 13: return m31; case 14: return m32; default: return m33;
        }
      }
      set
      {
        if (row < 0 || row > 3 || column < 0 || column > 3) throw new IndexOutOfRangeException();
        switch (row * 4 + column)
        {
          case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break;
          case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break;
          case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break;
          case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; default: m33 = value; break;
        }
      }
    }

    public static Transform Identity
    {
      get { var t = new Transform(); t.m00 = t.m11 = t.m22 = t.m33 = 1.0; return t; }
    }

    // Uniform scale about the anchor point.
    public static Transform Scale(Point3d anchor, double scaleFactor)
    {
      var t = Identity;
      t.m00 = t.m11 = t.m22 = scaleFactor;
      double k = 1.0 - scaleFactor;
      t.m03 = anchor.X * k; t.m13 = anchor.Y * k; t.m23 = anchor.Z * k;
      return t;
    }

    public static Point3d operator *(Transform m, Point3d p)
    {
      double x = p.X, y = p.Y, z = p.Z;
      double w = m.m30 * x + m.m31 * y + m.m32 * z + m.m33;
      double s = w != 0 ? 1.0 / w : 1.0;
      return new Point3d(
        s * (m.m00 * x + m.m01 * y + m.m02 * z + m.m03),
        s * (m.m10 * x + m.m11 * y + m.m12 * z + m.m13),
        s * (m.m20 * x + m.m21 * y + m.m22 * z + m.m23));
    }

    // Every entry is finite and none is the unset value.
    public bool IsValid
    {
      get
      {
        for (int r = 0; r < 4; r++)
          for (int c = 0; c < 4; c++)
          {
            double v = this[r, c];
            if (!(v > UnsetValue && v < -UnsetValue)) return false;
          }
        return true;
      }
    }

    public bool Equals(Transform other)
    {
      for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (this[r, c] != other[r, c]) return false;
      return true;
    }
    public override bool Equals(object obj) { return obj is Transform && Equals((Transform)obj); }
    public override int GetHashCode()
    {
      unchecked
      {
        int h = 17;
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) h = h * 31 + this[r, c].GetHashCode();
        return h;
      }
    }
  }

  public struct Plane
  {
    /// <summary>
    /// This stub's Plane stores only a normal vector, while RhinoCommon's Plane also has an Origin,
    /// XAxis, YAxis and ZAxis; here WorldXY sets only the normal, and a default Plane has a zero
    /// normal and no origin or in-plane axes.
    /// </summary>
    Vector3d m_z;

    public Vector3d Normal { get { return m_z; } }

    public static Plane WorldXY { get { var p = new Plane(); p.m_z = new Vector3d(0, 0, 1); return p; } }
  }

  public struct Sphere
  {
    Point3d m_center;
    double m_radius;

    public Sphere(Point3d center, double radius) { m_center = center; m_radius = radius; }
    public Point3d Center { get { return m_center; } set { m_center = value; } }
    public double Radius { get { return m_radius; } set { m_radius = value; } }
  }

  public struct IndexPair
  {
    int m_i, m_j;
    public IndexPair(int i, int j) { m_i = i; m_j = j; }
    public int I { get { return m_i; } set { m_i = value; } }
    public int J { get { return m_j; } set { m_j = value; } }
  }
}
