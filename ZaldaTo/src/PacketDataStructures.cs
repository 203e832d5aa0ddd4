/*
 * Plain field-only classes named as the response types in the CallBack attributes on GetParam and
 * GetCurrentValue.
 */
namespace ZaldaTo
{
    public class GetParam_Response
    {
        public uint HvSet;
        public uint IanSet;
        public uint IlimSet;
        public uint HvMax;
        public uint IanMax;
        public uint IpreSet;


    }

    public class GetCurrentValue_Response
    {
        public uint HvCurrent;
        public uint IanCurrent;

    }
}
