using System;

using Rhino.DocObjects;
using Rhino.Geometry;

namespace MeshCommands
{
  enum OutputType
  {
    Unset = 0,
    LimitSurfaceMesh = 1,
    SubD = 2,
    NurbsSurfaces = 3
  }

  class SubDFromMeshCommandParameters : ICloneable
  {
    #region Unset, Defaults, and Factory methods

    /// <summary>
    /// Unset is a command parameter class that represents an invalid
    /// command with all settings intialized to default (unset) values.
    /// </summary>
    public static SubDFromMeshCommandParameters Unset { get; private set; }

    /// <summary>
    /// Unset must exist before Defaults is built. CreateFromParameters calls SetInputObject(null),
    /// which copies fields from Unset and would throw if it were still null. g_saved starts as a
    /// fresh Defaults.
    /// </summary>
    static SubDFromMeshCommandParameters()
    {
      Unset = new SubDFromMeshCommandParameters();
      g_saved = Defaults;
    }

    /// <summary>
    /// Defaults is a command parameter class that represents an valid
    /// command with all settings intialized to their default values.
    /// </summary>
    public static SubDFromMeshCommandParameters Defaults
    {
      // Builds a new instance on every call, so changing it never affects later calls. It reads
      // the current DefaultDisplayDensity.
      get
      {
        return CreateFromParameters(
            null,
            null,
            SubD.SubDType.DefaultQuad,
            OutputType.LimitSurfaceMesh,
            RhinoSubDDisplay.DefaultDisplayDensity
            );
      }
    }

    /// <summary>
    /// This is the private low level factory method that all other factory methods
    /// use to create valid SubDFromMeshCommandParameters objects.
    /// </summary>
    static private SubDFromMeshCommandParameters CreateFromParameters(
      RhinoObject inputObject,
      SubDFromMeshOptions fmo,
      SubD.SubDType type, OutputType outputType,
      int limitMeshDensity
      )
    {
      var p = new SubDFromMeshCommandParameters();

      p.RhinoObject = inputObject;
      p.SetInputObject(inputObject);
      p.SubDType = type;
      p.OutputType = outputType;
      p.LimitMeshDensity = limitMeshDensity;
      if (null != fmo)
        p.SubDFromMeshOptions = fmo;
      else
        p.SubDFromMeshOptions = new SubDFromMeshOptions();

      return p;
    }
    #endregion

    #region constructed properties

    public RhinoObject RhinoObject
    {
      get { return m_rhino_object; }
      set { SetInputObject(value); }
    }
    RhinoObject m_rhino_object; // Access this data member ONLY via the RhinoObject property!

    #endregion

    /// <summary>
    /// InputObject and InputMesh look the input up by this runtime serial number on every access
    /// rather than keeping the reference.
    /// </summary>
    uint m_input_object_sn;

    #region run-stage attributes

    public SubDFromMeshOptions SubDFromMeshOptions { get; set; }
    public SubD.SubDType SubDType { get; set; }
    public OutputType OutputType { get; set; }

    /// <summary>
    /// Gets or sets the mesh density used when creating a limit surface
    /// mesh from subd.
    /// </summary>
    public int LimitMeshDensity { get; set; }

    /// <summary>
    /// Gets or sets the nurbs patch density used if creating nurbs
    /// surfaces from subd objects at this Rhino session.
    /// </summary>
    public int NurbsPatchLevel { get; set; }

    /// <summary>
    /// Gets or sets the serial number of the RhinoDoc which contained
    /// the input mesh.
    /// </summary>
    public uint RhinoDocSerialNumber { get; set; }
    #endregion run-stage attributes

    internal static SubDFromMeshCommandParameters GetSaved()
    {
      return g_saved;
    }

    static SubDFromMeshCommandParameters g_saved;

    /// <summary>
    /// MemberwiseClone is shallow, so the clone shares the SubDFromMeshOptions instance and the
    /// RhinoObject reference with the original.
    /// </summary>
    internal SubDFromMeshCommandParameters Clone()
    {
      return (SubDFromMeshCommandParameters)MemberwiseClone();
    }

    #region ICloneable Members
    object ICloneable.Clone()
    {
      return Clone();
    }
    #endregion

    /// <summary>
    /// Gets the maximum value of the limit mesh density. This is used when validating
    /// the command parameters.
    /// </summary>
    public static int MaxLimitMeshDensity
    {
      // Only an upper bound is checked, by IsValid and GetOutputMeshFromSubD; there is no lower
      // bound.
      get { return 8; }
    }

    /// <summary>
    /// Gets the maximum value of the nurbs patch level.
    /// </summary>
    public static int MaxNurbsPatchLevel
    {
      get { return 8; }
    }

    /// <summary>
    /// This is the private low level function that all sets of m_rhino_object
    /// should use. It updates m_rhino_object and its dependent properties.
    /// </summary>
    internal bool SetInputObject(RhinoObject inputObject)
    {
      m_rhino_object = inputObject;
      // Only mesh objects set the serial numbers. A non-mesh object is still stored in
      // m_rhino_object, but it gets Unset's serials and a false return. Null returns true.
      if (null != inputObject && inputObject.Geometry is Mesh)
      {
        RhinoDocSerialNumber = inputObject.Document.RuntimeSerialNumber;
        m_input_object_sn = inputObject.RuntimeSerialNumber;
        m_input_object_id = inputObject.Attributes.ObjectId;
        return true;
      }

      RhinoDocSerialNumber = Unset.RhinoDocSerialNumber;
      m_input_object_sn = Unset.m_input_object_sn;
      m_input_object_id = Unset.m_input_object_id;

      return (null == inputObject);
    }

    internal static void SetSaved(SubDFromMeshCommandParameters cp)
    {
      g_saved = cp;
    }

    /// <summary>
    /// This method  determine  if the command's current parameter settings
    /// are enough to allow the command to run.
    /// </summary>
    /// <param name="requireInputObject">
    /// If requireInputObject is true and InputObject is not set
    /// the method will return false.
    /// </param>
    internal bool IsValid(bool requireInputObject)
    {
      if (requireInputObject && null == InputMesh)
        return false;
      // Only LimitSurfaceMesh has a density limit. SubD and NurbsSurfaces pass, while Unset or any
      // other output type fails.
      if (OutputType.LimitSurfaceMesh == OutputType)
      {
        if (LimitMeshDensity > MaxLimitMeshDensity)
          return false;
      }
      else if (OutputType.SubD != OutputType && OutputType.NurbsSurfaces != OutputType)
      {
        return false;
      }

      switch(SubDType)
      {
        case Rhino.Geometry.SubD.SubDType.DefaultQuad:
        case Rhino.Geometry.SubD.SubDType.CornerTri:
          break;
        default:
          return false;
      }

      return true;
    }

    /// <summary>
    /// Gets a valid Mesh or null. You must check the return value for null
    /// BEFORE using it.
    /// </summary>
    public Mesh InputMesh
    {
      get
      {
        var input_object = InputObject;
        if (null == input_object)
          return null;
        return input_object.Geometry as Mesh;
      }
    }

    /// <summary>
    /// Gets the object whose serial number is m_input_object_sn.
    /// </summary>
    public RhinoObject InputObject
    {
      get
      {
        return RhinoObject.FromRuntimeSerialNumber(m_input_object_sn);
      }
    }
    private Guid m_input_object_id = Guid.Empty;

    /// <summary>
    /// Creates a SubD from the mesh. Intended to be
    /// usable on any thread ( no Rhino user interface ). 
    /// </summary>
    /// <returns>
    /// a valid SubD reference on success, 
    /// null if the SubD cannot be created.
    /// </returns>
    internal SubD GetSubDFromInputMesh()
    {
      if ( null == InputMesh )
        return null;

      return SubD.CreateFromMesh(InputMesh,SubDFromMeshOptions.InteriorCreaseTest);
    }

    public Mesh GetOutputMeshFromSubD( SubD subd )
    {
      Mesh limit_surface_mesh = null;

      // Only LimitSurfaceMesh output yields a mesh; every other output type returns null.
      if (OutputType.LimitSurfaceMesh == OutputType)
      {
        if (LimitMeshDensity > MaxLimitMeshDensity)
          return null;

        // Changes the SubD type of the caller's subd in place when it differs.
        if ((SubDType != subd.ActiveLevelSubDType)
          && (false == subd.SetSubDType(SubDType)))
        {
          return null; // this should never happen
        }

        var displayParameters = SubDDisplayParameters.CreateFromDisplayDensity(LimitMeshDensity);
        limit_surface_mesh = subd.ToLimitSurfaceMesh(displayParameters);
      }

      return limit_surface_mesh;
    }

    /// <summary>
    /// Writes the command parameters to the history record.
    /// </summary>
    /// <param name="history">The history record to write to.</param>
    internal bool WriteHistory(HistoryRecord history)
    {
      // Invalid parameters write version 0, which CreateFromHistoryRecord does not accept, so
      // replay gives Unset.
      if (false == IsValid(true))
      {
        history.SetHistoryVersion(0);
        return false;
      }

      history.SetHistoryVersion(HistoryVersion);

      // 1 Oct. 2014 - object id.
      var or = new ObjRef(InputObject);
      // Slot layout: 1 is the input object, 2 the output type, 3 the SubD type, 4 the density
      // (only for limit meshes), and 100 to 104 the options. CreateFromHistoryRecord reads the
      // same slots.
      if (false == history.SetObjRef(1, or))
        return false;

      // Sub-D Input Index,Ouput Type & SubD type & optional LimitMeshDensity
      if (false == history.SetInt(2, (int)OutputType))
        return false;

      if (false == history.SetInt(3, (int)SubDType))
        return false;

      // Only SubD and LimitSurfaceMesh are written; NurbsSurfaces or any other type makes the
      // write fail.
      switch(OutputType)
      {
      case OutputType.SubD:
        break;
      case OutputType.LimitSurfaceMesh:
        if (false == history.SetInt(4, LimitMeshDensity))
          return false;
        break;
      default:
        return false;
      }

      if (!FromMeshOptionsWriteToHistory(history))
        return false;

      return true;
    }

    private bool FromMeshOptionsWriteToHistory(HistoryRecord history )
    {
      var fmo = SubDFromMeshOptions;
      // Options take consecutive slots from 100 in this order: crease test, crease angle, corner
      // test, corner edge count, corner angle. FromMeshOptionsReadFromHistory must keep the same
      // order.
      int eIndex = 100;
      if (false == history.SetInt(eIndex++, (int)fmo.InteriorCreaseTest))
        return false;
      if (false == history.SetDouble(eIndex++, fmo.MinimumCreaseAngleRadians))
        return false;
      if (false == history.SetInt(eIndex++, (int)fmo.ConvexCornerTest))
        return false;
      if (false == history.SetInt(eIndex++, fmo.MaximumConvexCornerEdgeCount))
        return false;
      if (false == history.SetDouble(eIndex++, fmo.MaximumConvexCornerAngleRadians))
        return false;
      return true;
    }

    /// <summary>
    /// Reads the command parameters from a history stream of the current history version.
    /// </summary>
    /// <param name="replayData">Pass a valid ReplayHistoryData.</param>
    internal static SubDFromMeshCommandParameters CreateFromHistoryRecord(ReplayHistoryData replayData)
    {
      // Only the current HistoryVersion is understood; any other version returns Unset.
      switch(replayData.HistoryVersion)
      {
        case 201503200:
          {
            ObjRef or = replayData.GetRhinoObjRef(1);
            if (null != or)
            {
              var input_rhinoobject = or.Object();
              if (null != input_rhinoobject)
              {
                // 2 Oct. 2014 - Integer enumerations.
                // 21 Nov. 2014 - Integer enumerations.
                // 17 June 2014 - Input Index, Ouput Type & SubD type & optional LimitMeshDensity

                int input_output_type;
                if(replayData.TryGetInt(2,out input_output_type))
                {
                  OutputType output_type = OutputTypeFromUnsigned(input_output_type);

                  int subd_type_as_int;
                  if (replayData.TryGetInt(3, out subd_type_as_int))
                  {
                    SubD.SubDType subd_type = SubD.SubDTypeFromInt(subd_type_as_int);

                    // SubD output keeps Unset's density, because slot 4 is only written for limit
                    // meshes.
                    int limit_mesh_density = Unset.LimitMeshDensity;
                    if (OutputType.LimitSurfaceMesh == output_type)
                    {
                      if (false == replayData.TryGetInt(4, out limit_mesh_density))
                        break;
                    }
                    else if (OutputType.SubD != output_type)
                    {
                      break;
                    }

                    SubDFromMeshOptions fmo;
                    if (FromMeshOptionsReadFromHistory(replayData, out fmo))
                    {
                      var cp = CreateFromParameters(input_rhinoobject, fmo, subd_type, output_type, limit_mesh_density);
                      // A record that decodes but fails IsValid(true) still yields Unset.
                      if (cp.IsValid(true))
                        return cp;
                    }
                  }
                }
              }
            }
          }
          break;
      }
      return Unset;
    }

    private static bool FromMeshOptionsReadFromHistory(ReplayHistoryData replayData, out SubDFromMeshOptions fmo)
    {
      fmo = new SubDFromMeshOptions();
      {
        int eIndex = 100;
        double d;
        int i;
        // Negative values are refused before conversion for the option enums and the edge count.
        if (false == replayData.TryGetInt(eIndex++, out i) || i < 0)
          return false;
        fmo.InteriorCreaseOption = SubDFromMeshOptions.InteriorCreaseOptionFromInt(i);

        if (false == replayData.TryGetDouble(eIndex++, out d))
          return false;
        fmo.MinimumCreaseAngleRadians = d;

        if (false == replayData.TryGetInt(eIndex++, out i) || i < 0)
          return false;
        fmo.ConvexCornerOption = SubDFromMeshOptions.ConvexCornerOptionFromInt(i);

        if (false == replayData.TryGetInt(eIndex++, out i) || i < 0)
          return false;
        fmo.MaximumConvexCornerEdgeCount = i;

        if (false == replayData.TryGetDouble(eIndex++, out d))
          return false;
        fmo.MaximumConvexCornerAngleRadians = d;
      }
      return true;
    }

    static OutputType OutputTypeFromUnsigned(int outputTypeAsInt)
    {
      // Unknown values map to Unset, which IsValid rejects.
      if (Enum.IsDefined(typeof(OutputType), outputTypeAsInt))
        return (OutputType)outputTypeAsInt;
      return OutputType.Unset;
    }

    public static int HistoryVersion
    {
      // Must match the case label in CreateFromHistoryRecord, or records written by this class
      // cannot be read back.
      get { return 201503200; }
    }

  }

  class RhinoSubDDisplay
  {
    /// <summary>
    /// Settable at run time; Defaults picks up the value current at each call.
    /// </summary>
    public static int DefaultDisplayDensity { get; set; } = 4;
  }

  class SubDFromMeshOptions
  {
    public SubD.InteriorCreaseOption InteriorCreaseTest { get; set; }
    /// <summary>
    /// Alias of InteriorCreaseTest, so both read and write the same value. ConvexCornerOption below
    /// works the same way.
    /// </summary>
    public SubD.InteriorCreaseOption InteriorCreaseOption{ get { return InteriorCreaseTest; } set { InteriorCreaseTest = value; } }
    public static SubD.InteriorCreaseOption InteriorCreaseOptionFromInt( int i )
    {
      if ( System.Enum.IsDefined(typeof(SubD.InteriorCreaseOption), (byte)i))
        return (SubD.InteriorCreaseOption)i;
      return SubD.InteriorCreaseOption.Unset;
    }

    public double MinimumCreaseAngleRadians { get; set; }

    public SubD.ConvexCornerOption ConvexCornerOption { get { return ConvexCornerTest; } set { ConvexCornerTest = value; } }
    public SubD.ConvexCornerOption ConvexCornerTest { get; set; }
    public static SubD.ConvexCornerOption ConvexCornerOptionFromInt( int i )
    {
      if ( System.Enum.IsDefined(typeof(SubD.ConvexCornerOption), (byte)i))
        return (SubD.ConvexCornerOption)i;
      return SubD.ConvexCornerOption.Unset;
    }

    public int MaximumConvexCornerEdgeCount { get; set; }
    public double MaximumConvexCornerAngleRadians { get; set; }
  }
}
