// Part of the host stand-in: the conduits and mouse callbacks that are enabled.
using System.Collections.Generic;

namespace Rhino.Runtime
{
  /// <summary>The objects of a kind that are enabled, in the order they were enabled.</summary>
  class EnabledList<T> where T : class
  {
    readonly List<T> m_items = new List<T>();

    public bool Contains(T item)
    {
      lock (m_items)
        return m_items.Contains(item);
    }

    public void Set(T item, bool enabled)
    {
      lock (m_items)
      {
        m_items.Remove(item);
        if (enabled)
          m_items.Add(item);
      }
    }

    public T[] ToArray()
    {
      lock (m_items)
        return m_items.ToArray();
    }
  }
}
