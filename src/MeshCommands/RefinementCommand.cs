/*
 * Exposes a dictionary to property-grid style editors through ICustomTypeDescriptor.
 * DictionaryGridAdapter reports one property per key when GetProperties is called. Each
 * DictionaryPropertyDescriptor reads and writes the wrapped dictionary directly by key, so edits
 * land in the live dictionary rather than in a copy. ColorAdapter builds VertexColorDescr
 * descriptors instead, whose description text comes from HelpInfoAttribute for the key. Every
 * other descriptor query is handed to TypeDescriptor for the adapter itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PrivateMeshCommands;
using Rhino.PrivateMeshCommands.MeshTypes;

namespace MeshCommands
{
  internal class ColorAdapter : DictionaryGridAdapter<LogicVertexType, Color>
  {
    public ColorAdapter(IDictionary<LogicVertexType, Color> dict)
      : base(dict)
    {
    }

    public override PropertyDescriptorCollection GetProperties()
    {
      // Descriptors are built from the keys present at this moment; a key added later appears only
      // on the next GetProperties call.
      PropertyDescriptorCollection propCollection = new PropertyDescriptorCollection(null);
      var dict = this.Dictionary;
      foreach (var item in dict)
      {
        DictionaryPropertyDescriptor<LogicVertexType, Color> prop = new VertexColorDescr(this, item.Key);
        propCollection.Add(prop);
      }
      return propCollection;
    }
  }

  internal class VertexColorDescr : DictionaryPropertyDescriptor<LogicVertexType, Color>
  {
    public VertexColorDescr(DictionaryGridAdapter<LogicVertexType, Color> referenceCollection, LogicVertexType key)
      : base(referenceCollection, key)
    {
    }

    public override string Description
    {
      // Help text for the key value is looked up anew on each request.
      get { return HelpInfoAttribute.HelpValue(Key).Description; }
    }
  }

  internal class DictionaryGridAdapter<T, Tn> : ICustomTypeDescriptor
  {
    /// <summary>
    /// The dictionary is held by reference; the adapter never copies it.
    /// </summary>
    private IDictionary<T, Tn> _dict;
    public IDictionary<T, Tn> Dictionary { get { return _dict; } }

    public DictionaryGridAdapter(IDictionary<T, Tn> dict)
    {
      _dict = dict;
    }

    public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
    {
      // The attribute filter is ignored, so all keys are always returned.
      return GetProperties();
    }

    public virtual PropertyDescriptorCollection GetProperties()
    {
      PropertyDescriptorCollection propCollection = new PropertyDescriptorCollection(null);
      foreach (KeyValuePair<T, Tn> item in _dict)
      {
        DictionaryPropertyDescriptor<T, Tn> prop = new DictionaryPropertyDescriptor<T, Tn>(this, item.Key);
        propCollection.Add(prop);
      }
      return propCollection;
    }

    public AttributeCollection GetAttributes()
    {
      // Passing true skips custom type description, so these calls describe the adapter class
      // without recursing back into this ICustomTypeDescriptor.
      return TypeDescriptor.GetAttributes(this, true);
    }

    public string GetClassName()
    {
      return TypeDescriptor.GetClassName(this, true);
    }

    public string GetComponentName()
    {
      return TypeDescriptor.GetComponentName(this, true);
    }

    public TypeConverter GetConverter()
    {
      return TypeDescriptor.GetConverter(this, true);
    }

    public EventDescriptor GetDefaultEvent()
    {
      return TypeDescriptor.GetDefaultEvent(this, true);
    }

    public PropertyDescriptor GetDefaultProperty()
    {
      return TypeDescriptor.GetDefaultProperty(this, true);
    }

    public object GetEditor(Type editorBaseType)
    {
      return TypeDescriptor.GetEditor(this, editorBaseType, true);
    }

    public EventDescriptorCollection GetEvents(Attribute[] attributes)
    {
      return TypeDescriptor.GetEvents(this, attributes, true);
    }

    public EventDescriptorCollection GetEvents()
    {
      return TypeDescriptor.GetEvents(this, true);
    }

    public object GetPropertyOwner(PropertyDescriptor pd)
    {
      // Returning the adapter means GetValue and SetValue receive it as their component, though
      // they work through _ref instead.
      return this;
    }
  }

  internal class DictionaryPropertyDescriptor<T, Tn> : PropertyDescriptor
  {
    private DictionaryGridAdapter<T, Tn> _ref;
    private T _key;

    public DictionaryPropertyDescriptor(DictionaryGridAdapter<T, Tn> referenceCollection, T key)
      : base(key.ToString(), null)
    {
      _ref = referenceCollection;
      _key = key;
    }

    public DictionaryGridAdapter<T, Tn> Reference { get { return _ref; } }
    public T Key { get { return _key; } }

    public override AttributeCollection Attributes
    {
      get { return new AttributeCollection(null); }
    }

    public override bool CanResetValue(object component)
    {
      return true;
    }

    public override Type ComponentType
    {
      get { return typeof(T); }
    }

    public override object GetValue(object component)
    {
      var dict = _ref.Dictionary;
      // The dictionary is indexed by the stored key; the component argument plays no part.
      return dict[_key];
    }

    public override bool IsReadOnly
    {
      get { return false; }
    }

    public override string Name
    {
      get { return _key.ToString(); }
    }

    public override Type PropertyType
    {
      get { return typeof(Tn); }
    }

    public override void ResetValue(object component)
    {
    }

    public override void SetValue(object component, object value)
    {
      var dict = _ref.Dictionary;
      // The boxed value is cast to Tn, so a value of any other type throws InvalidCastException.
      dict[_key] = (Tn)value;
    }

    public override bool ShouldSerializeValue(object component)
    {
      return true;
    }
  }
}
