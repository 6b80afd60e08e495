/*
 * Holds one enumerated camera and prints as its name.
 */
namespace LedMirror;

public sealed record CameraDevice(int Index, string Name, string Id)
{
    public override string ToString() => Name;
}
