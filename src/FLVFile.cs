using System;
using System.IO;

/// <summary>
/// Returns true when destPath has been set to where the output should go.
/// </summary>
public delegate bool OverwriteDelegate(ref string destPath);

/// <summary>
/// Reads an FLV file tag by tag and writes its MP3 sound to a file of its own.
/// </summary>
internal class FLVFile : IDisposable
{
    private const int TagAudio = 8;
    private const int SoundFormatMP3 = 2;

    private string _inputPath;
    private BinaryReader _reader;
    private IAudioWriter _audioWriter;
    private bool _audioProposed;

    public FLVFile(string inputPath)
    {
        _inputPath = inputPath;
        _reader = new BinaryReader(new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read));
    }

    public void Dispose()
    {
        _reader.Close();
    }

    /// <summary>
    /// The first MP3 audio tag proposes the input path with the extension ".mp3" to overwrite. When
    /// it answers true, the sound of every audio tag goes to the path it set.
    /// </summary>
    public void ExtractStreams(OverwriteDelegate overwrite)
    {
        Stream fs = _reader.BaseStream;
        fs.Seek(0, SeekOrigin.Begin);
        // The header is "FLV", a version byte, a flags byte and the offset of the first tag's
        // previous tag size.
        byte[] header = _reader.ReadBytes(9);
        if (header.Length < 9 || header[0] != 'F' || header[1] != 'L' || header[2] != 'V')
            throw new Exception("The file is not an FLV file.");
        fs.Seek(ToUInt(header, 5, 4) + 4, SeekOrigin.Begin);

        try
        {
            // Each tag is an 11 byte header, its data and the size of the tag before the next one.
            while (fs.Position + 11 <= fs.Length)
            {
                byte[] tagHeader = _reader.ReadBytes(11);
                int tagType = tagHeader[0];
                int dataSize = (int)ToUInt(tagHeader, 1, 3);
                // The fourth timestamp byte is the extended, upper one.
                uint timeStamp = ToUInt(tagHeader, 4, 3) | ((uint)tagHeader[7] << 24);
                byte[] data = _reader.ReadBytes(dataSize);
                fs.Seek(4, SeekOrigin.Current);

                // Video and script tags are skipped.
                if (tagType == TagAudio)
                    ReadAudioTag(data, timeStamp, overwrite);
            }
        }
        finally
        {
            if (_audioWriter != null)
                _audioWriter.Finish();
        }
    }

    private void ReadAudioTag(byte[] data, uint timeStamp, OverwriteDelegate overwrite)
    {
        int format = data[0] >> 4;
        if (format != SoundFormatMP3)
            throw new Exception("The audio format " + format + " is not supported. Only MP3 audio can be extracted.");

        if (!_audioProposed)
        {
            _audioProposed = true;
            string path = Path.ChangeExtension(_inputPath, ".mp3");
            if (overwrite(ref path))
                _audioWriter = new MP3Writer(path);
        }
        if (_audioWriter != null)
        {
            byte[] chunk = new byte[data.Length - 1];
            Array.Copy(data, 1, chunk, 0, chunk.Length);
            _audioWriter.WriteChunk(chunk, timeStamp);
        }
    }

    /// <summary>
    /// FLV numbers are big-endian.
    /// </summary>
    private static uint ToUInt(byte[] buffer, int offset, int length)
    {
        uint value = 0;
        for (int i = 0; i < length; i++)
            value = (value << 8) | buffer[offset + i];
        return value;
    }
}
