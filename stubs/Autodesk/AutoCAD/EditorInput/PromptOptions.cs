// Stand-in for AutoCAD's prompt options: the message, keywords and the limits the host checks the typed answer against.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public class Keyword
    {
        internal Keyword(string globalName, string localName, string displayName) { GlobalName = globalName; LocalName = localName; DisplayName = displayName; }
        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public class KeywordCollection : IEnumerable<Keyword>
    {
        private readonly List<Keyword> _items = new List<Keyword>();
        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName);
        public void Add(string globalName, string localName, string displayName) => _items.Add(new Keyword(globalName, localName, displayName));
        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled)
            => _items.Add(new Keyword(globalName, localName, displayName) { Visible = visible, Enabled = enabled });
        public void Clear() => _items.Clear();
        public int Count => _items.Count;
        public Keyword this[int i] => _items[i];
        public string Default { get; set; }
        public string GetDisplayString(bool showNoDefault) => "[" + string.Join("/", _items.ConvertAll(k => k.DisplayName)) + "]";

        /// <summary>The keyword that a typed answer names (whole name or unique prefix, case-insensitive), or null.</summary>
        internal string Match(string typed)
        {
            if (string.IsNullOrEmpty(typed)) return null;
            foreach (var k in _items) if (string.Equals(k.LocalName, typed, StringComparison.OrdinalIgnoreCase) || string.Equals(k.GlobalName, typed, StringComparison.OrdinalIgnoreCase)) return k.GlobalName;
            var hits = _items.FindAll(k => k.LocalName.StartsWith(typed, StringComparison.OrdinalIgnoreCase));
            return hits.Count == 1 ? hits[0].GlobalName : null;
        }
        public IEnumerator<Keyword> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public bool IsReadOnly => false;
        /// <summary>
        /// The whole text, bracket list included, becomes Message, and each global name is also its
        /// local and display name; AutoCAD instead takes the local names from the bracket list in
        /// the message and pairs them with these global names.
        /// </summary>
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            Keywords.Clear();
            foreach (var k in globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
        }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public bool LimitsChecked { get; set; }
    }

    public class PromptCornerOptions : PromptPointOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; UseBasePoint = true; }
    }

    public class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool AllowArbitraryInput { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
    }

    public class PromptDistanceOptions : PromptDoubleOptions
    {
        public PromptDistanceOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool Only2d { get; set; }
        public bool UseDashedLine { get; set; }
    }

    public class PromptAngleOptions : PromptDoubleOptions
    {
        public PromptAngleOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public PromptIntegerOptions(string message, int defaultValue, int lowerLimit, int upperLimit) : base(message) { DefaultValue = defaultValue; LowerLimit = lowerLimit; UpperLimit = upperLimit; }
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }

    public class PromptEntityOptions : PromptOptions
    {
        private readonly List<Type> _allowed = new List<Type>();
        public PromptEntityOptions(string message) : base(message) { }
        public PromptEntityOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public bool AllowNone { get; set; }
        public bool AllowObjectOnLockedLayer { get; set; }
        public string RejectMessage { get; private set; }
        public void SetRejectMessage(string message) => RejectMessage = message;
        /// <summary>
        /// The exactMatch argument is ignored, so derived classes always pass Allows; in AutoCAD,
        /// true admits only that exact class, and calling AddAllowedClass before SetRejectMessage
        /// throws.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => _allowed.Add(type);
        public void RemoveAllowedClass(Type type) => _allowed.Remove(type);
        internal bool Allows(object entity) => _allowed.Count == 0 || _allowed.Exists(t => t.IsInstanceOfType(entity));
    }

    public class PromptNestedEntityOptions : PromptEntityOptions
    {
        public PromptNestedEntityOptions(string message) : base(message) { }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public string MessageForRemoval { get; set; }
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
        public bool RejectObjectsFromNonCurrentSpace { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }
}
