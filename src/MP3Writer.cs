using System.IO;

/// <summary>
/// The IAudioWriter for MP3 sound: the data of an FLV's MP3 audio tags is whole MP3 frames, so
/// they are written to the file as they come.
/// </summary>
internal class MP3Writer : IAudioWriter
{
    private string _path;
    private FileStream _fs;

    public MP3Writer(string path)
    {
        _path = path;
        _fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
    }

    public void WriteChunk(byte[] chunk, uint timeStamp)
    {
        _fs.Write(chunk, 0, chunk.Length);
    }

    public void Finish()
    {
        _fs.Close();
    }

    public string Path
    {
        get { return _path; }
    }
}
