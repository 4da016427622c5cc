/*
 * Hidden test command that prompts for one or more meshes, allowing group and preselected picks.
 * It collects the mesh geometry of each picked object into a local list and then returns Success.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.DocObjects;
using System.Collections.Concurrent;
using Rhino.Collections;

using Rhino.FileIO;
using Rhino.PlugIns;



namespace MeshCommands
{
    [CommandStyle(Style.Hidden)]
    public class TestBlastBadMeshCommand : Command
    {
        public override string EnglishName => "TestBlastBadMesh";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Rhino.Input.Custom.GetObject go = new Rhino.Input.Custom.GetObject();
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
            go.SetCommandPrompt(Localization.LocalizeString("Select meshes that are bad:", 22));
            // At least one object is required; a maximum of 0 means there is no upper limit.
            go.GetMultiple(1, 0);

            List<Mesh> list = new List<Mesh>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                // References that do not resolve to a mesh return null and are skipped.
                Mesh mesh = go.Object(i)?.Mesh();
                if (mesh != null)
                {
                    list.Add(mesh);
                }
            }

      return Rhino.Commands.Result.Success;
    }
      
    }
}
