/// <summary>
/// Receives sound chunks with timestamps, then finishes writing to a path.
/// </summary>
internal interface IAudioWriter
{
    void WriteChunk(byte[] chunk, uint timeStamp);
    void Finish();
    string Path { get; }
}
