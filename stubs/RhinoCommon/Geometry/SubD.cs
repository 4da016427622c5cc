// Stand-in for RhinoCommon's SubD: a control net whose limit surface is approximated by
// Catmull-Clark refinement.
using System;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
  public enum DistancingMode { Linear, CommonDistance }

  public class SubDDisplayParameters
  {
    internal const int DefaultDensity = 2;
    public static SubDDisplayParameters CreateFromDisplayDensity(int density) => throw new NotImplementedException();
  }

  public struct SubDVertexPtr
  {
    public static SubDVertexPtr Default => default;
    public SubDVertexPtr Next => throw new NotImplementedException();
    public Point3d Location { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public static bool operator ==(SubDVertexPtr a, SubDVertexPtr b) => throw new NotImplementedException();
    public static bool operator !=(SubDVertexPtr a, SubDVertexPtr b) => !(a == b);
    public override bool Equals(object obj) => obj is SubDVertexPtr p && p == this;
    public override int GetHashCode() => 0;
  }

  public class SubDVertexList
  {
    public SubDVertexPtr First => throw new NotImplementedException();
  }

  public abstract class SubDPatchGetter
  {
  }

  public class SubD : GeometryBase
  {
    public enum SubDType { Unset, DefaultQuad, CornerTri, QuadCatmullClark }
    public enum InteriorCreaseOption : byte { Unset, None, AtMeshCrease, MeshNormalRequired, MeshUvRequired }
    public enum ConvexCornerOption : byte { Unset, None, AtMeshCorner }

    public override ObjectType ObjectType => ObjectType.SubD;
    public SubDVertexList Vertices => throw new NotImplementedException();
    public bool IsSolid => throw new NotImplementedException();
    public SubDType ActiveLevelSubDType => throw new NotImplementedException();
    public bool SetSubDType(SubDType type) => throw new NotImplementedException();
    public static SubDType SubDTypeFromInt(int value) => throw new NotImplementedException();
    public static SubD CreateFromMesh(Mesh mesh, InteriorCreaseOption crease) => throw new NotImplementedException();
    public Mesh ToLimitSurfaceMesh(int level, SubDType type) => throw new NotImplementedException();
    public Mesh ToLimitSurfaceMesh(SubDDisplayParameters parameters) => throw new NotImplementedException();
    public bool ChamferVertex(int vertexIndex, DistancingMode mode, double distance) => throw new NotImplementedException();
    public bool IsValidWithLog(out string log) => throw new NotImplementedException();
    public int GetLimitSurfaceInPatches(SubDDisplayParameters parameters, SubDPatchGetter patchGetter) => throw new NotImplementedException();
    public override GeometryBase Duplicate() => throw new NotImplementedException();
    public override BoundingBox GetBoundingBox(bool accurate) => throw new NotImplementedException();
    internal override Mesh ControlNet() => throw new NotImplementedException();
  }
}
