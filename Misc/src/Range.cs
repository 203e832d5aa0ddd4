namespace Misc
{
    /// <summary>
    /// Index range [Begin, End]; a new Range holds NULL_VALUE at both ends and is not valid until
    /// both are set.
    /// </summary>
    public class Range
    {
        public int Begin = MyBase.NULL_VALUE;
        public int End = MyBase.NULL_VALUE;

        public bool IsValid => MyBase.ISVALIDATA(Begin) && MyBase.ISVALIDATA(End);
    }
}
