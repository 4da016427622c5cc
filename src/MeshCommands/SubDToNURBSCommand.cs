/*
 * Declares the kinds of output a conversion can produce, with Unset at zero so a default value
 * selects none.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace MeshCommands
{
    enum OutputType
    {
        Unset = 0,
        SubD = 1,
        LimitSurfaceMesh = 2,
        NurbsSurfaces = 3,

    }


}
