// Stand-in for RhinoCommon's Rhino.DocObjects.Custom: user data kept on object attributes.
using System.Collections;
using Rhino.FileIO;

namespace Rhino.DocObjects.Custom;

public abstract class UserData
{
    public virtual string Description => "";
    public virtual bool ShouldWrite => false;

    protected virtual void OnDuplicate(UserData source) { }

    protected virtual bool Write(BinaryArchiveWriter archive) => false;

    protected virtual bool Read(BinaryArchiveReader archive) => false;

    internal UserData Duplicate()
    {
        var copy = (UserData)Activator.CreateInstance(GetType())!;
        copy.OnDuplicate(this);
        return copy;
    }

    internal bool CallWrite(BinaryArchiveWriter archive) => Write(archive);

    internal bool CallRead(BinaryArchiveReader archive) => Read(archive);

    // A new instance of the loaded user-data type whose Guid is the given one.
    internal static UserData? Create(Guid id) => AppDomain.CurrentDomain.GetAssemblies()
        .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == "RhinoCommon"))
        .SelectMany(a => a.GetTypes())
        .Where(t => t.IsSubclassOf(typeof(UserData)) && !t.IsAbstract && t.GUID == id)
        .Select(t => (UserData)Activator.CreateInstance(t)!)
        .FirstOrDefault();
}

public class UserDataList : IEnumerable<UserData>
{
    private readonly List<UserData> _items = [];

    public UserData? Find(Type userdataType) => _items.Find(d => d.GetType() == userdataType);

    public bool Add(UserData userdata)
    {
        _items.Add(userdata);
        return true;
    }

    public IEnumerator<UserData> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
