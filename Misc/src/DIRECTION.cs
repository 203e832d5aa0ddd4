namespace Misc
{
    /// <summary>
    /// Scan direction of a grid or a run.
    /// </summary>
    public enum DIRECTION
    {
        FORWARD = 0,
        BACKWARD = 1
    }
}
