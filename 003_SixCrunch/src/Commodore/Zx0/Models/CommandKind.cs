namespace SixCrunch.Commodore.Zx0.Models
{
    /// <summary>Discriminator between the parser command kinds.</summary>
    internal enum CommandKind { Literals, RepeatMatch, NewOffsetMatch }
}
