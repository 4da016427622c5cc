// Part of the host stand-in's geometry: the small standard algorithms that the kernel's
// intersections, booleans and splits share (ray and triangle, triangle and triangle).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  static class TriangleMath
  {
    /// <summary>Ray (or segment, with maxT) against a triangle (Möller-Trumbore); t along dir.</summary>
    public static bool RayTriangle(Point3d origin, Vector3d dir, Point3d a, Point3d b, Point3d c, out double t)
    {
      t = 0;
      Vector3d e1 = b - a, e2 = c - a;
      Vector3d p = Vector3d.CrossProduct(dir, e2);
      double det = e1 * p;
      if (Math.Abs(det) < 1e-14)
        return false;
      double inv = 1.0 / det;
      Vector3d s = origin - a;
      double u = (s * p) * inv;
      if (u < 0 || u > 1)
        return false;
      Vector3d q = Vector3d.CrossProduct(s, e1);
      double v = (dir * q) * inv;
      if (v < 0 || u + v > 1)
        return false;
      t = (e2 * q) * inv;
      return true;
    }

    /// <summary>The point of the triangle closest to p.</summary>
    public static Point3d ClosestPoint(Point3d p, Point3d a, Point3d b, Point3d c)
    {
      Vector3d ab = b - a, ac = c - a, ap = p - a, bp = p - b, cp = p - c;
      double d1 = ab * ap, d2 = ac * ap, d3 = ab * bp, d4 = ac * bp, d5 = ab * cp, d6 = ac * cp;
      if (d1 <= 0 && d2 <= 0) return a;
      if (d3 >= 0 && d4 <= d3) return b;
      if (d6 >= 0 && d5 <= d6) return c;
      double vc = d1 * d4 - d3 * d2, vb = d5 * d2 - d1 * d6, va = d3 * d6 - d5 * d4;
      if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
      if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
      if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
      double den = 1 / (va + vb + vc);
      return a + ab * (vb * den) + ac * (vc * den);
    }

    /// <summary>Parameters along the line where it crosses the mesh's faces, sorted.</summary>
    public static List<double> LineHits(Mesh mesh, Line line)
    {
      var hits = new List<double>();
      Vector3d dir = line.Direction;
      for (int fi = 0; fi < mesh.m_faces.Count; fi++)
        foreach (Point3d[] tri in mesh.FaceTriangles(fi))
          if (RayTriangle(line.From, dir, tri[0], tri[1], tri[2], out double t) && t >= 0 && t <= 1)
            hits.Add(t);
      hits.Sort();
      // A crossing through a shared edge of two triangles counts once.
      var distinct = new List<double>();
      foreach (double t in hits)
        if (distinct.Count == 0 || t - distinct[distinct.Count - 1] > 1e-12)
          distinct.Add(t);
      return distinct;
    }

    /// <summary>
    /// Inside a closed mesh by ray parity: the majority of three skewed rays that cross the
    /// mesh an odd number of times.
    /// </summary>
    public static bool IsInside(Mesh closedMesh, Point3d point)
    {
      BoundingBox box = closedMesh.GetBoundingBox(true);
      if (!box.IsValid || !box.Contains(point))
        return false;
      double reach = box.Diagonal.Length * 4 + 1;
      Vector3d[] dirs = { new Vector3d(0.5773, 0.5774, 0.5775), new Vector3d(-0.6234, 0.3112, 0.7174), new Vector3d(0.2113, -0.8661, -0.4532) };
      int odd = 0;
      foreach (Vector3d d in dirs)
      {
        Vector3d dir = d;
        dir.Unitize();
        if (LineHits(closedMesh, new Line(point, point + dir * reach)).Count % 2 == 1)
          odd++;
      }
      return odd >= 2;
    }

    /// <summary>
    /// The segment where two triangles cross, if they do; coplanar triangles give none.
    /// </summary>
    public static bool TriangleTriangle(Point3d[] t1, Point3d[] t2, double tolerance, out Line segment)
    {
      segment = default;
      if (!ClipAgainstPlane(t1, t2, tolerance, out Point3d a0, out Point3d a1) ||
          !ClipAgainstPlane(t2, t1, tolerance, out Point3d b0, out Point3d b1))
        return false;
      // Both segments lie on the line where the planes meet: keep their overlap.
      Vector3d dir = a1 - a0;
      if (dir.Length < 1e-14)
        dir = b1 - b0;
      if (dir.Length < 1e-14)
      {
        if (a0.DistanceTo(b0) > tolerance)
          return false;
        segment = new Line(a0, a0);
        return true;
      }
      dir.Unitize();
      double sa0 = (a0 - a0) * dir, sa1 = (a1 - a0) * dir, sb0 = (b0 - a0) * dir, sb1 = (b1 - a0) * dir;
      double lo = Math.Max(Math.Min(sa0, sa1), Math.Min(sb0, sb1));
      double hi = Math.Min(Math.Max(sa0, sa1), Math.Max(sb0, sb1));
      if (hi < lo - tolerance)
        return false;
      if (hi < lo)
        hi = lo;
      segment = new Line(a0 + dir * lo, a0 + dir * hi);
      return true;
    }

    /// <summary>The part of triangle t that lies on the plane of triangle p.</summary>
    static bool ClipAgainstPlane(Point3d[] t, Point3d[] p, double tolerance, out Point3d from, out Point3d to)
    {
      from = to = Point3d.Unset;
      Vector3d n = Vector3d.CrossProduct(p[1] - p[0], p[2] - p[0]);
      if (!n.Unitize())
        return false;
      double[] d = t.Select(q => (q - p[0]) * n).ToArray();
      if (d.All(x => x > tolerance) || d.All(x => x < -tolerance))
        return false;
      if (d.All(x => Math.Abs(x) <= tolerance))
        return false; // coplanar
      var points = new List<Point3d>();
      for (int i = 0; i < 3; i++)
      {
        int j = (i + 1) % 3;
        if (Math.Abs(d[i]) <= tolerance)
          points.Add(t[i]);
        if ((d[i] > tolerance && d[j] < -tolerance) || (d[i] < -tolerance && d[j] > tolerance))
          points.Add(t[i] + (t[j] - t[i]) * (d[i] / (d[i] - d[j])));
      }
      if (points.Count == 0)
        return false;
      from = points[0];
      to = points.OrderByDescending(q => q.DistanceTo(points[0])).First();
      return true;
    }

    /// <summary>Joins segments that share end points (within tolerance) into polylines.</summary>
    public static List<Polyline> Chain(IEnumerable<Line> segments, double tolerance)
    {
      var open = segments.Where(s => s.Length > tolerance).ToList();
      var result = new List<Polyline>();
      while (open.Count > 0)
      {
        var chain = new LinkedList<Point3d>();
        chain.AddLast(open[0].From);
        chain.AddLast(open[0].To);
        open.RemoveAt(0);
        bool grown = true;
        while (grown)
        {
          grown = false;
          for (int i = 0; i < open.Count; i++)
          {
            Line s = open[i];
            if (s.From.DistanceTo(chain.Last.Value) <= tolerance) chain.AddLast(s.To);
            else if (s.To.DistanceTo(chain.Last.Value) <= tolerance) chain.AddLast(s.From);
            else if (s.To.DistanceTo(chain.First.Value) <= tolerance) chain.AddFirst(s.From);
            else if (s.From.DistanceTo(chain.First.Value) <= tolerance) chain.AddFirst(s.To);
            else continue;
            open.RemoveAt(i);
            grown = true;
            break;
          }
        }
        if (chain.Count > 3 && chain.First.Value.DistanceTo(chain.Last.Value) <= tolerance)
          chain.Last.Value = chain.First.Value;
        result.Add(new Polyline(chain));
      }
      return result;
    }
  }
}
