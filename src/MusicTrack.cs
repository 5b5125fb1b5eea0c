/*
 * Holds a music file's source number and path, titled by its file name.
 */
using System.IO;

namespace QuaroZo;

public sealed record MusicTrack(int Source, string FilePath)
{
    public string Title => Path.GetFileNameWithoutExtension(FilePath);
}
