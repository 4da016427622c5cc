using Rhino.Collections;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace MeshCommands
{
    /// <summary>
    /// A list of meshes that also keeps, for each mesh, an original index (Item1).
    /// </summary>
    class InvisibleTupleAdapter: RhinoList<Mesh>, IList<Mesh>
    {
        Mesh IList<Mesh>.this[int index]
        {
            get { return m_base[index].Item2; }
            set {
                m_base[index] = Tuple.Create(m_base[index].Item1, value);
                base[index] = value;
            }
        }
        RhinoList<Tuple<int, Mesh>> m_base = new RhinoList<Tuple<int, Mesh>>();
        public void Add(int oindex, Mesh mesh)
        {
            m_base.Add(Tuple.Create(oindex, mesh));
            base.Add(mesh);
        }
        /// <summary>
        /// Returns the original index stored with the mesh at <paramref name="fullindex"/>.
        /// </summary>
        public int OriginalIndexAt(int fullindex)
        {
            return m_base[fullindex].Item1; 
        }
    }
}
