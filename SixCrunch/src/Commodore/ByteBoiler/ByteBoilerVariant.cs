namespace SixCrunch.Commodore.ByteBoiler
{
    /// <summary>Which ByteBoiler decoder variant matched.</summary>
    internal enum ByteBoilerVariant { None, Base, Cpx, Scs }
}
