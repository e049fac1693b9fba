// Stand-in for AutoCAD's TypedValue: a group code with its value.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => "(" + TypeCode + "," + Value + ")";

        /// <summary>The value as the drawing keeps it: integer group codes hold 16- or 32-bit integers, real codes doubles.</summary>
        internal TypedValue Stored()
        {
            int c = TypeCode;
            if (Value == null || Value is string) return this;
            bool int16 = (c >= 60 && c <= 79) || (c >= 170 && c <= 179) || (c >= 270 && c <= 289) || (c >= 370 && c <= 389) || (c >= 400 && c <= 409) || (c >= 1060 && c <= 1070);
            bool int32 = (c >= 90 && c <= 99) || (c >= 420 && c <= 429) || (c >= 440 && c <= 459) || c == 1071;
            bool real = (c >= 40 && c <= 59) || (c >= 140 && c <= 149) || (c >= 460 && c <= 469) || (c >= 1040 && c <= 1042);
            try
            {
                if (int16) return new TypedValue(c, System.Convert.ToInt16(Value));
                if (int32) return new TypedValue(c, System.Convert.ToInt32(Value));
                if (real) return new TypedValue(c, System.Convert.ToDouble(Value));
            }
            catch (System.Exception) { }
            return this;
        }
    }
}
