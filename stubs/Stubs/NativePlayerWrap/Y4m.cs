/*
 * Part of the stand-ins, shared by NativePlayer and the GarvolixVssDec stand-in: the YUV4MPEG2
 * header (the plain uncompressed format they play) and a grey-scale PNG writer for snapshots.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Text;

namespace NativePlayerWrap
{
    public class Y4mHeader
    {
        public int Width;
        public int Height;
        public int FpsNumerator;
        public int FpsDenominator;

        /// <summary>
        /// Reads a header line such as "YUV4MPEG2 W320 H240 F25:1 Ip"; null when it is none.
        /// </summary>
        public static Y4mHeader Parse(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0] != "YUV4MPEG2")
                return null;
            var header = new Y4mHeader();
            foreach (var word in words)
            {
                var value = word.Substring(1);
                if (word[0] == 'W')
                    int.TryParse(value, out header.Width);
                else if (word[0] == 'H')
                    int.TryParse(value, out header.Height);
                else if (word[0] == 'F' && value.Contains(':'))
                {
                    int.TryParse(value.Split(':')[0], out header.FpsNumerator);
                    int.TryParse(value.Split(':')[1], out header.FpsDenominator);
                }
            }
            bool valid = header.Width > 0 && header.Height > 0 && header.FpsNumerator > 0 && header.FpsDenominator > 0;
            return valid ? header : null;
        }

        /// <summary>
        /// A 4:2:0 frame: the Y plane and two quarter-size chroma planes.
        /// </summary>
        public int FrameBytes
        {
            get { return Width * Height * 3 / 2; }
        }

        public double FrameMilliseconds
        {
            get { return 1000.0 * FpsDenominator / FpsNumerator; }
        }

        public int Fps
        {
            get { return (int)Math.Round((double)FpsNumerator / FpsDenominator); }
        }
    }

    public static class GreyPng
    {
        /// <summary>
        /// Writes the Y plane of a frame as an 8-bit grey-scale PNG file.
        /// </summary>
        public static void Save(string path, int width, int height, byte[] luma)
        {
            var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            {
                for (int row = 0; row < height; row++)
                {
                    zlib.WriteByte(0);
                    zlib.Write(luma, row * width, width);
                }
            }
            var imageHeader = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(imageHeader, width);
            BinaryPrimitives.WriteInt32BigEndian(imageHeader.AsSpan(4), height);
            imageHeader[8] = 8;
            using (var file = File.Create(path))
            {
                file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
                WriteChunk(file, "IHDR", imageHeader);
                WriteChunk(file, "IDAT", pixels.ToArray());
                WriteChunk(file, "IEND", new byte[0]);
            }
        }

        private static void WriteChunk(Stream file, string type, byte[] data)
        {
            var chunk = new byte[12 + data.Length];
            BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
            data.CopyTo(chunk, 8);
            uint crc = Crc32.HashToUInt32(chunk.AsSpan(4, 4 + data.Length));
            BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + data.Length), crc);
            file.Write(chunk);
        }
    }
}
