/*
 * Writes a layered 8-bit RGB PSD file, using SkiaSharp bitmaps as the pixel source. Write emits
 * the sections in the order the format requires: the fixed header, empty color-mode and
 * image-resource sections, the layer-and-mask section, then the flattened composite. Every
 * variable-length section goes through WriteSectionLength, which buffers the body in memory so its
 * byte count can be written in front of it. Sections inside sections are built by nesting that
 * call. Multi-byte integers are written big-endian by WriteInt16 and WriteInt32, and
 * ExtractChannels splits each bitmap into separate R, G, B and A planes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SkiaSharp;

namespace Bribevo.Core.SmartRender
{
    // Lightweight PSD writer: produces an RGB PSD file with a flattened composite and
    // one layer per simple layer (bitmap + name). Uses raw (uncompressed) channel data.
    internal sealed class SimplePsdLayer
    {
        /// <summary>
        /// A null, empty or whitespace-only name is replaced by a fixed default name, so every
        /// layer record gets a non-empty name string.
        /// </summary>
        public SimplePsdLayer(string name, SKBitmap bitmap)
        {
            Name = string.IsNullOrWhiteSpace(name) ? "图层" : name;
            Bitmap = bitmap;
        }

        public string Name { get; private set; }
        public SKBitmap Bitmap { get; private set; }
    }

    internal static class SimplePsdWriter
    {
        /// <summary>
        /// width and height describe the whole canvas and are also used as every layer's rectangle.
        /// Each layer bitmap and the composite therefore need to be exactly width by height pixels,
        /// so the channel byte counts match what the records declare.
        /// </summary>
        public static void Write(string path, int width, int height, IReadOnlyList<SimplePsdLayer> layers, SKBitmap composite)
        {
            using (var stream = File.Create(path))
            using (var writer = new BinaryWriter(stream, Encoding.ASCII))
            {
                WriteHeader(writer, width, height);
                // The color-mode data and image-resource sections are each written as a bare zero
                // length, since RGB mode has no color-mode data and this writer adds no resources.
                WriteSectionLength(writer, _ => { });
                WriteSectionLength(writer, _ => { });
                WriteLayerAndMaskSection(writer, width, height, layers);
                WriteCompositeImage(writer, composite);
            }
        }

        private static void WriteHeader(BinaryWriter writer, int width, int height)
        {
            // Header fields in order: signature, version 1, six reserved zero bytes, four channels
            // (RGB plus alpha), height before width, 8 bits per channel, and color mode 3 for RGB.
            writer.Write(Encoding.ASCII.GetBytes("8BPS"));
            WriteInt16(writer, 1);
            writer.Write(new byte[6]);
            WriteInt16(writer, 4);
            WriteInt32(writer, height);
            WriteInt32(writer, width);
            WriteInt16(writer, 8);
            WriteInt16(writer, 3);
        }

        private static void WriteLayerAndMaskSection(BinaryWriter writer, int width, int height, IReadOnlyList<SimplePsdLayer> layers)
        {
            WriteSectionLength(writer, layerAndMaskWriter =>
            {
                WriteSectionLength(layerAndMaskWriter, layerInfoWriter =>
                {
                    WriteInt16(layerInfoWriter, unchecked((short)layers.Count));
                    // Channels are extracted once, while the records are written, and kept here.
                    // All records must precede the channel image data, yet each record needs its
                    // channel's byte length up front.
                    var channelCache = new List<byte[][]>();
                    foreach (var layer in layers)
                    {
                        var channels = ExtractChannels(layer.Bitmap);
                        channelCache.Add(channels);
                        // Layer rectangle as top, left, bottom, right, so every layer covers the
                        // full canvas from (0,0) to (height,width).
                        WriteInt32(layerInfoWriter, 0);
                        WriteInt32(layerInfoWriter, 0);
                        WriteInt32(layerInfoWriter, height);
                        WriteInt32(layerInfoWriter, width);
                        WriteInt16(layerInfoWriter, 4);
                        // Each length is the raw plane size plus 2 for the compression field
                        // written before the plane, and channel id -1 marks the transparency
                        // plane. For a 100 by 50 canvas, each entry is 5000 + 2 = 5002.
                        WriteChannelHeader(layerInfoWriter, 0, channels[0].Length + 2);
                        WriteChannelHeader(layerInfoWriter, 1, channels[1].Length + 2);
                        WriteChannelHeader(layerInfoWriter, 2, channels[2].Length + 2);
                        WriteChannelHeader(layerInfoWriter, -1, channels[3].Length + 2);
                        // Blend signature and normal blend mode, followed by opacity 255, clipping
                        // 0, flags 0 and one filler byte.
                        layerInfoWriter.Write(Encoding.ASCII.GetBytes("8BIM"));
                        layerInfoWriter.Write(Encoding.ASCII.GetBytes("norm"));
                        layerInfoWriter.Write((byte)0xFF);
                        layerInfoWriter.Write((byte)0);
                        layerInfoWriter.Write((byte)0);
                        layerInfoWriter.Write((byte)0);
                        // Extra data holds a zero-length layer mask block, a zero-length
                        // blending-ranges block, the padded Pascal name and the Unicode name
                        // block, all under one length prefix.
                        WriteSectionLength(layerInfoWriter, extraWriter =>
                        {
                            WriteInt32(extraWriter, 0);
                            WriteInt32(extraWriter, 0);
                            WritePascalString(extraWriter, layer.Name);
                            WriteUnicodeLayerName(extraWriter, layer.Name);
                        });
                    }

                    // Channel image data follows all records in the same layer order. Each plane
                    // is prefixed by compression 0 (raw), which matches the +2 in its header.
                    for (var i = 0; i < layers.Count; i++)
                    {
                        var channels = channelCache[i];
                        foreach (var channel in channels)
                        {
                            WriteInt16(layerInfoWriter, 0);
                            layerInfoWriter.Write(channel);
                        }
                    }
                });
                // A zero-length global layer mask info block closes the layer-and-mask section.
                WriteInt32(layerAndMaskWriter, 0);
            });
        }

        private static void WriteCompositeImage(BinaryWriter writer, SKBitmap bitmap)
        {
            var channels = ExtractChannels(bitmap);
            // The composite has a single compression field (0, raw) shared by all planes, followed
            // by the planes in R, G, B, A order with no per-channel prefix.
            WriteInt16(writer, 0);
            foreach (var channel in channels)
            {
                writer.Write(channel);
            }
        }

        /// <summary>
        /// Returns planar R, G, B, A arrays in row-major order, one byte per pixel each, as raw PSD
        /// channel data needs. The pixels are read in one call; per-pixel reads cross into the
        /// native library each time and take minutes on a large canvas.
        /// </summary>
        private static byte[][] ExtractChannels(SKBitmap bitmap)
        {
            var pixelCount = bitmap.Width * bitmap.Height;
            var red = new byte[pixelCount];
            var green = new byte[pixelCount];
            var blue = new byte[pixelCount];
            var alpha = new byte[pixelCount];

            var pixels = bitmap.Pixels;
            for (var index = 0; index < pixelCount; index++)
            {
                var color = pixels[index];
                red[index] = color.Red;
                green[index] = color.Green;
                blue[index] = color.Blue;
                alpha[index] = color.Alpha;
            }
            // The plane order R, G, B, A matches channel ids 0, 1, 2, -1 in the layer records and
            // the channel order of the composite.
            return new[] { red, green, blue, alpha };
        }

        private static void WriteChannelHeader(BinaryWriter writer, short channelId, int length)
        {
            WriteInt16(writer, channelId);
            WriteInt32(writer, length);
        }

        private static void WritePascalString(BinaryWriter writer, string text)
        {
            // Encoding.ASCII turns each non-ASCII character into '?', so a name such as the
            // default layer name appears here only as question marks. The full name is kept in the
            // luni block.
            var bytes = Encoding.ASCII.GetBytes(text ?? string.Empty);
            var length = Math.Min(255, bytes.Length);
            writer.Write((byte)length);
            writer.Write(bytes, 0, length);
            // Padding makes the length byte plus the text a multiple of 4. "ab" takes 3 bytes and
            // gets 1 zero byte, while a 7-character name takes 8 bytes and gets none. Text longer
            // than 255 bytes is cut at 255.
            for (var i = length + 1; i % 4 != 0; i++)
            {
                writer.Write((byte)0);
            }
        }

        private static void WriteUnicodeLayerName(BinaryWriter writer, string text)
        {
            // A tagged block that holds the name as a 4-byte character count followed by UTF-16
            // big-endian code units. For a two-character name, that is 4 + 4 = 8 bytes of data.
            writer.Write(Encoding.ASCII.GetBytes("8BIM"));
            writer.Write(Encoding.ASCII.GetBytes("luni"));

            WriteSectionLength(writer, blockWriter =>
            {
                var name = text ?? string.Empty;
                WriteInt32(blockWriter, name.Length);
                var data = Encoding.BigEndianUnicode.GetBytes(name);
                blockWriter.Write(data);
            }, padEven: true);
        }

        private static void WriteSectionLength(BinaryWriter writer, Action<BinaryWriter> body)
        {
            WriteSectionLength(writer, body, false);
        }

        private static void WriteSectionLength(BinaryWriter writer, Action<BinaryWriter> body, bool padEven)
        {
            using (var section = new MemoryStream())
            using (var sectionWriter = new BinaryWriter(section, Encoding.ASCII))
            {
                // The body writes into its own in-memory writer, so it may call WriteSectionLength
                // again to nest a section. Its length is known only after the body finishes.
                body(sectionWriter);
                sectionWriter.Flush();
                var data = section.ToArray();
                WriteInt32(writer, data.Length);
                writer.Write(data);
                // The pad byte comes after the data and is not counted in the written length.
                if (padEven && data.Length % 2 != 0)
                {
                    writer.Write((byte)0);
                }
            }
        }

        /// <summary>
        /// BinaryWriter writes little-endian, so the bytes are split by hand with the high byte
        /// first: 3 becomes 00 03 and -1 becomes FF FF.
        /// </summary>
        private static void WriteInt16(BinaryWriter writer, short value)
        {
            writer.Write(new[]
            {
                (byte)((value >> 8) & 0xFF),
                (byte)(value & 0xFF)
            });
        }

        /// <summary>
        /// Same big-endian order for 32 bits, so 5002 becomes 00 00 13 8A.
        /// </summary>
        private static void WriteInt32(BinaryWriter writer, int value)
        {
            writer.Write(new[]
            {
                (byte)((value >> 24) & 0xFF),
                (byte)((value >> 16) & 0xFF),
                (byte)((value >> 8) & 0xFF),
                (byte)(value & 0xFF)
            });
        }
    }
}
