/*
 * Builds small FLV files byte by byte in a temporary folder, runs them through
 * FLVFile.ExtractStreams, and checks the files written or the exceptions thrown. Tag encodes one
 * tag, WriteFlv puts the file header in front of the tags, and Extract opens the FLVFile, extracts
 * and disposes it. xUnit makes a new instance for each test, so each test gets its own folder,
 * which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace iTube_Lite.Tests
{
    /// <summary>
    /// Download Audio's extraction, as toMp3 runs it: FLVFile.ExtractStreams with a delegate that
    /// picks the .mp3 path.
    /// </summary>
    public class FLVFileTests : IDisposable
    {
        private const int TagAudio = 8, TagVideo = 9, TagScript = 18;
        /// <summary>
        /// In an FLV audio tag's flags byte, the high nibble is the sound format: 2 is MP3 and 10
        /// is AAC.
        /// </summary>
        private const byte Mp3Flags = 0x2F, AacFlags = 0xAF;

        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The 11-byte header holds the type, a 24-bit big-endian data size, the low 24 bits of the
        /// timestamp, its top byte, and a zero stream id. The trailing size is 11 plus the data
        /// size, so flags plus three payload bytes give 4 and then 15.
        /// </summary>
        private static byte[] Tag(int type, uint timeStamp, byte flags, params byte[] payload)
        {
            byte[] data = new[] { flags }.Concat(payload).ToArray();
            int size = data.Length;
            byte[] header =
            {
                (byte)type, (byte)(size >> 16), (byte)(size >> 8), (byte)size,
                (byte)(timeStamp >> 16), (byte)(timeStamp >> 8), (byte)timeStamp, (byte)(timeStamp >> 24),
                0, 0, 0
            };
            int tagSize = header.Length + size;
            return header.Concat(data)
                .Concat(new[] { (byte)(tagSize >> 24), (byte)(tagSize >> 16), (byte)(tagSize >> 8), (byte)tagSize })
                .ToArray();
        }

        private string WriteFlv(params byte[][] tags)
        {
            // The header is the signature, version 1, flags 5 (audio and video), a header length
            // of 9, then a first previous-tag size of 0.
            byte[] header = { (byte)'F', (byte)'L', (byte)'V', 1, 5, 0, 0, 0, 9, 0, 0, 0, 0 };
            string path = Path.Combine(_dir, "download.tmp");
            File.WriteAllBytes(path, header.Concat(tags.SelectMany(t => t)).ToArray());
            return path;
        }

        private static void Extract(string inputPath, OverwriteDelegate overwrite)
        {
            using (FLVFile file = new FLVFile(Path.GetFullPath(inputPath)))
            {
                file.ExtractStreams(overwrite);
            }
        }

        [Fact]
        public void Mp3TagsAreWrittenInOrderToTheChosenPath()
        {
            // The script and video tags lie between the audio tags. The timestamp 0x01000000 can
            // only be stored in the top byte.
            string input = WriteFlv(
                Tag(TagScript, 0, 2, 1, 2, 3),
                Tag(TagVideo, 0, 0x17, 9, 9, 9, 9),
                Tag(TagAudio, 0, Mp3Flags, 0xFF, 0xFB, 1),
                Tag(TagVideo, 40, 0x27, 8, 8),
                Tag(TagAudio, 26, Mp3Flags, 0xFF, 0xFB, 2),
                Tag(TagAudio, 0x01000000, Mp3Flags, 0xFF, 0xFB, 3, 4));
            string chosen = Path.Combine(_dir, "song.mp3");
            string offered = null;

            // The delegate records the offered path and sends the output to chosen instead.
            Extract(input, delegate(ref string path)
            {
                offered = path;
                path = chosen;
                return true;
            });

            Assert.Equal(".mp3", Path.GetExtension(offered));
            Assert.Equal(new byte[] { 0xFF, 0xFB, 1, 0xFF, 0xFB, 2, 0xFF, 0xFB, 3, 4 }, File.ReadAllBytes(chosen));
        }

        [Fact]
        public void CancelledPromptWritesNothing()
        {
            string input = WriteFlv(Tag(TagAudio, 0, Mp3Flags, 0xFF, 0xFB, 1), Tag(TagAudio, 26, Mp3Flags, 0xFF, 0xFB, 2));

            Extract(input, delegate(ref string path) { return false; });

            // Only the input is left, so no output file was created.
            Assert.Equal(new[] { input }, Directory.GetFiles(_dir));
        }

        [Fact]
        public void NotFlvOrNotMp3Throws()
        {
            string input = Path.Combine(_dir, "page.tmp");
            File.WriteAllText(input, "<html>not a video</html>");
            Exception notFlv = Assert.ThrowsAny<Exception>(() => Extract(input, delegate(ref string path) { return true; }));
            Assert.Contains("not an FLV", notFlv.Message);

            // One AAC tag must be rejected.
            input = WriteFlv(Tag(TagAudio, 0, AacFlags, 1, 0x12, 0x10));
            Exception aac = Assert.ThrowsAny<Exception>(() => Extract(input, delegate(ref string path) { return true; }));
            Assert.Contains("audio format", aac.Message);
        }
    }
}
