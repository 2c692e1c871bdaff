/*
 * Opens the app assembly in a collectible load context, copies out its embedded ONNX model, and
 * walks the protobuf wire format by hand to find the "character" metadata table. Varint decodes
 * one base-128 integer and Fields uses it to collect the payloads of one field number, applied
 * first to the model and then to each metadata entry.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using Xunit;

namespace WeekDesk.Tests
{
    public sealed class OcrModelTests
    {
        /// <summary>
        /// Each byte gives seven low bits, least significant first, and a clear high bit ends the
        /// number: 0xAC 0x02 gives 0x2C | 2 &lt;&lt; 7 = 300.
        /// </summary>
        static ulong Varint(Stream stream)
        {
            ulong value = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = stream.ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80) return value;
            }
        }

        /// <summary>
        /// The length-delimited fields of a serialized protobuf message with this field number.
        /// </summary>
        static byte[][] Fields(byte[] message, int number)
        {
            var stream = new MemoryStream(message);
            var found = new System.Collections.Generic.List<byte[]>();
            while (stream.Position < stream.Length)
            {
                ulong key = Varint(stream);
                byte[] data = null;
                // The key's low three bits are the wire type and the rest the field number; fields
                // of other numbers are skipped by their type's length.
                switch (key & 7)
                {
                    case 0: Varint(stream); break;
                    case 1: stream.Position += 8; break;
                    case 5: stream.Position += 4; break;
                    case 2: data = new byte[Varint(stream)]; stream.ReadExactly(data); break;
                    default: throw new InvalidDataException("wire type " + (key & 7));
                }
                if (data != null && (int)(key >> 3) == number) found.Add(data);
            }
            return found.ToArray();
        }

        [Fact]
        public void AppEmbedsModelWithCharacterTable()
        {
            // The app's types need WPF, so the assembly is only opened for its resources.
            string app = typeof(OcrModelTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AppAssembly").Value;
            var context = new AssemblyLoadContext("app", true);
            byte[] model;
            using (var stream = context.LoadFromAssemblyPath(Path.GetFullPath(app)).GetManifestResourceStream("WeekDesk.OCR.onnx"))
            {
                Assert.NotNull(stream);
                model = new byte[stream.Length];
                stream.ReadExactly(model);
            }
            // The model bytes are already copied, so the collectible context can be unloaded here.
            context.Unload();
            // ModelProto.metadata_props (14) holds key (1) and value (2), read as ImageText does.
            var table = Fields(model, 14).Select(entry => (Key: Encoding.UTF8.GetString(Fields(entry, 1).Single()), Value: Encoding.UTF8.GetString(Fields(entry, 2).Single())))
                .Single(entry => entry.Key == "character").Value;
            // Trimming first keeps a final line break from counting as an extra line.
            Assert.Equal(6623, table.TrimEnd('\r', '\n').Split('\n').Length);
            // Field 7 of ModelProto is the graph.
            Assert.NotEmpty(Fields(model, 7));
        }
    }
}
