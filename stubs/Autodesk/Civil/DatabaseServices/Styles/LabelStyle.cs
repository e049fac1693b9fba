// Stand-in for Civil 3D's LabelStyle: named components (text, line, tick, ...) kept in the drawing.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class LabelStyle : StyleBase
    {
        private readonly List<LabelStyleComponent> _components = new List<LabelStyleComponent>();

        /// <summary>A new label style has one text component, "Label", as Civil 3D's default does.</summary>
        internal LabelStyle() { }

        public ObjectIdCollection GetComponents(LabelStyleComponentType type)
        {
            if (Database != null && _components.Count == 0 && !_seeded) { _seeded = true; AddComponent("Label", LabelStyleComponentType.Text); }
            var ids = new ObjectIdCollection();
            foreach (var c in _components) if (!c.IsErased && c.Type == type) ids.Add(c.ObjectId);
            return ids;
        }
        private bool _seeded;

        public ObjectId AddComponent(string name, LabelStyleComponentType type)
        {
            if (_components.Exists(c => !c.IsErased && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Component exists: " + name);
            var component = type == LabelStyleComponentType.Text ? new LabelStyleTextComponent() : new LabelStyleComponent();
            component.Name = name;
            component.Type = type;
            _components.Add(component);
            return Database.AddObject(component, ObjectId);
        }

        public void RemoveComponent(string name)
        {
            var c = _components.Find(x => !x.IsErased && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (c == null) throw new ArgumentException("No component named " + name);
            c.Erase();
        }
    }

    public class LabelStyleComponent : DBObject
    {
        public string Name { get; set; }
        public LabelStyleComponentType Type { get; internal set; }
    }

    public class LabelStyleTextComponent : LabelStyleComponent
    {
        public LabelStyleTextComponentText Text { get; } = new LabelStyleTextComponentText();
    }

    /// <summary>A text component's settings, each a property with a Value.</summary>
    public class LabelStyleTextComponentText
    {
        public Property<string> Contents { get; } = new Property<string> { Value = "" };
        public Property<double> Height { get; } = new Property<double> { Value = 0.0025 };
        public Property<Autodesk.AutoCAD.Colors.Color> Color { get; } = new Property<Autodesk.AutoCAD.Colors.Color> { Value = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7) };
        public Property<double> Angle { get; } = new Property<double>();
        public Property<double> MaxWidth { get; } = new Property<double>();
    }

    public class Property<T>
    {
        public T Value { get; set; }
    }

    public enum LabelStyleComponentType { Text = 0, Line = 1, Block = 2, Tick = 3, DirectionArrow = 4, TextForEach = 5, ReferenceText = 6 }
}
