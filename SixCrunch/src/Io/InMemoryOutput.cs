namespace SixCrunch.Io;

/// <summary>
/// A <see cref="ICodecOutput"/> that keeps every output member in memory, in creation order,
/// together with the info it was created with.
/// </summary>
public sealed class InMemoryOutput : ICodecOutput
{
    /// <summary>
    /// Each member keeps its stream open so bytes can still be written after Create returns; the
    /// snapshot properties copy them out later.
    /// </summary>
    private readonly List<(string Name, MemoryStream Stream, CodecMemberInfo Info)> _members = new();

    /// <summary>Creates a member with no extra info.</summary>
    public Stream Create(string name) => Create(name, CodecMemberInfo.None);

    /// <summary>Creates a member backed by a fresh memory buffer and remembers its info.</summary>
    public Stream Create(string name, CodecMemberInfo info)
    {
        var stream = new MemoryStream();
        // A null info is stored as CodecMemberInfo.None, so MembersWithInfo never hands back null.
        _members.Add((name, stream, info ?? CodecMemberInfo.None));
        return stream;
    }

    /// <summary>Every member's name and bytes, in creation order.</summary>
    public IReadOnlyList<(string Name, byte[] Data)> Members
    {
        get
        {
            var result = new List<(string Name, byte[] Data)>(_members.Count);
            foreach (var member in _members)
                result.Add((member.Name, member.Stream.ToArray()));
            return result;
        }
    }

    /// <summary>Every member's name, bytes and info, in creation order.</summary>
    public IReadOnlyList<(string Name, byte[] Data, CodecMemberInfo Info)> MembersWithInfo
    {
        get
        {
            var result = new List<(string Name, byte[] Data, CodecMemberInfo Info)>(_members.Count);
            foreach (var member in _members)
                result.Add((member.Name, member.Stream.ToArray(), member.Info));
            return result;
        }
    }

    /// <summary>The bytes of the one and only member; throws when there is not exactly one.</summary>
    public byte[] Single
    {
        get
        {
            // Both zero members and two or more members throw, which separates "nothing produced"
            // from "several produced".
            if (_members.Count != 1)
                throw new InvalidOperationException(
                    $"expected exactly one output member, got {_members.Count}");
            return _members[0].Stream.ToArray();
        }
    }
}
