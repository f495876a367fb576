/*
 * A named lookup-table entry with its file path, size, 3D texture, and input domain (0 to 1 by
 * default).
 */
using UnityEngine;

namespace TSCustomLut;

internal sealed class LutEntry
{
    public string Name;
    public string DisplayLabel;
    public string FilePath;
    public bool IsBuiltIn;
    public int Size;
    public Texture3D Texture;
    public Vector3 DomainMin = Vector3.zero;
    public Vector3 DomainMax = Vector3.one;
}
