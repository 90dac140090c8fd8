// Stand-in for the ProGif asset: it parses a GIF (colour tables, graphic control extensions, image
// descriptors, LZW data), has the project's ProGifTextureBuilderV2 (or V1, when UseBuilderV1 is
// set) build each frame's pixels, and shows the frames in turn on its MeshRenderer.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ProGifDecoder;

namespace ProGifDecoder
{
    public class ImageBlock
    {
        public ushort m_imageLeftPosition;
        public ushort m_imageTopPosition;
        public ushort m_imageWidth;
        public ushort m_imageHeight;
        public bool m_interlaceFlag;
    }

    public class GifData
    {
        public ushort m_logicalScreenWidth;
        public ushort m_logicalScreenHeight;
        public List<ImageBlock> m_imageBlockList = new List<ImageBlock>();
    }

    public class GifTexture
    {
        public Color32[] m_Colors;
    }

    public class GifInfo
    {
        public int m_Width;
        public int m_Height;
    }
}

public static class PGif
{
    public static GifInfo GetGifInfo(byte[] bytes)
    {
        return new GifInfo { m_Width = bytes[6] | bytes[7] << 8, m_Height = bytes[8] | bytes[9] << 8 };
    }
}

public class ProGifPlayerRenderer : MonoBehaviour
{
    public bool UseBuilderV1;
    private byte[] _bytes;

    /// <summary>The frames built from the loaded bytes, each with its delay in seconds.</summary>
    public List<(Texture2D texture, float delay)> Frames { get; } = new List<(Texture2D, float)>();

    public void SetBytes(byte[] bytes, bool unusedOption)
    {
        _bytes = bytes;
    }

    public void PlayWithLoadedBytes(bool unusedOption)
    {
        Stop();
        Frames.Clear();
        Decode(_bytes);
        StartCoroutine(Play());
    }

    public void Stop()
    {
        StopAllCoroutines();
    }

    private IEnumerator Play()
    {
        for (int i = 0; Frames.Count > 0; i = (i + 1) % Frames.Count)
        {
            GetComponent<MeshRenderer>().material.mainTexture = Frames[i].texture;
            yield return new WaitForSeconds(Frames[i].delay);
        }
    }

    private void Decode(byte[] bytes)
    {
        var gifData = new GifData { m_logicalScreenWidth = Read16(bytes, 6), m_logicalScreenHeight = Read16(bytes, 8) };
        int pos = 13;
        List<byte[]> globalTable = null;
        Color32? bgColor = new Color32(0, 0, 0, 255);
        if ((bytes[10] & 0x80) != 0)
        {
            globalTable = ReadTable(bytes, ref pos, bytes[10]);
            if (bytes[11] < globalTable.Count)
            {
                var bg = globalTable[bytes[11]];
                bgColor = new Color32(bg[0], bg[1], bg[2], 255);
            }
        }
        var textures = new List<GifTexture>();
        var disposals = new List<ushort>();
        var v1 = new ProGifTextureBuilderV1(false);
        var v2 = new ProGifTextureBuilderV2(false);
        ushort disposal = 0;
        int transparentIndex = -1;
        float delay = 0.1f;
        while (pos < bytes.Length && bytes[pos] != 0x3B)
        {
            if (bytes[pos] == 0x21)
            {
                if (bytes[pos + 1] == 0xF9)
                {
                    byte packed = bytes[pos + 3];
                    disposal = (ushort)((packed >> 2) & 7);
                    delay = Read16(bytes, pos + 4) / 100f;
                    transparentIndex = (packed & 1) != 0 ? bytes[pos + 6] : -1;
                }
                pos += 2;
                SkipBlocks(bytes, ref pos);
                continue;
            }
            var block = new ImageBlock
            {
                m_imageLeftPosition = Read16(bytes, pos + 1),
                m_imageTopPosition = Read16(bytes, pos + 3),
                m_imageWidth = Read16(bytes, pos + 5),
                m_imageHeight = Read16(bytes, pos + 7),
                m_interlaceFlag = (bytes[pos + 9] & 0x40) != 0
            };
            byte descriptor = bytes[pos + 9];
            pos += 10;
            var table = (descriptor & 0x80) != 0 ? ReadTable(bytes, ref pos, descriptor) : globalTable;
            int minCodeSize = bytes[pos++];
            int start = pos;
            SkipBlocks(bytes, ref pos);
            var data = Lzw(Unblock(bytes, start), minCodeSize, block.m_imageWidth * block.m_imageHeight);

            gifData.m_imageBlockList.Add(block);
            disposals.Add(disposal);
            int index = gifData.m_imageBlockList.Count - 1;
            var pixels = UseBuilderV1
                ? v1.SetPixel(gifData, textures, index, disposals, index, data, table, bgColor, transparentIndex)
                : v2.SetPixel(gifData, textures, index, disposals, index, data, table, bgColor, transparentIndex);
            textures.Add(new GifTexture { m_Colors = pixels });
            var texture = new Texture2D(gifData.m_logicalScreenWidth, gifData.m_logicalScreenHeight);
            texture.SetPixels32(pixels);
            texture.Apply();
            Frames.Add((texture, delay));
            disposal = 0;
            transparentIndex = -1;
            delay = 0.1f;
        }
    }

    private static ushort Read16(byte[] bytes, int pos)
    {
        return (ushort)(bytes[pos] | bytes[pos + 1] << 8);
    }

    private static List<byte[]> ReadTable(byte[] bytes, ref int pos, byte packed)
    {
        var table = new List<byte[]>();
        for (int i = 0; i < 2 << (packed & 7); i++, pos += 3)
        {
            table.Add(new[] { bytes[pos], bytes[pos + 1], bytes[pos + 2] });
        }
        return table;
    }

    private static void SkipBlocks(byte[] bytes, ref int pos)
    {
        while (bytes[pos] != 0)
        {
            pos += bytes[pos] + 1;
        }
        pos++;
    }

    private static List<byte> Unblock(byte[] bytes, int pos)
    {
        var data = new List<byte>();
        for (; bytes[pos] != 0; pos += bytes[pos] + 1)
        {
            data.AddRange(new ArraySegment<byte>(bytes, pos + 1, bytes[pos]));
        }
        return data;
    }

    /// <summary>Variable-width LZW decoding of GIF image data into colour indexes.</summary>
    private static byte[] Lzw(List<byte> data, int minCodeSize, int pixelCount)
    {
        int clear = 1 << minCodeSize, end = clear + 1;
        var output = new List<byte>(pixelCount);
        var table = new List<byte[]>();
        int codeSize = minCodeSize + 1;
        byte[] previous = null;
        int bitPos = 0;
        while (bitPos + codeSize <= data.Count * 8)
        {
            int code = 0;
            for (int i = 0; i < codeSize; i++, bitPos++)
            {
                code |= ((data[bitPos >> 3] >> (bitPos & 7)) & 1) << i;
            }
            if (code == clear)
            {
                table.Clear();
                for (int i = 0; i < clear + 2; i++)
                {
                    table.Add(new[] { (byte)i });
                }
                codeSize = minCodeSize + 1;
                previous = null;
                continue;
            }
            if (code == end)
            {
                break;
            }
            byte[] entry;
            if (code < table.Count)
            {
                entry = table[code];
                if (previous != null)
                {
                    table.Add(Append(previous, entry[0]));
                }
            }
            else
            {
                entry = Append(previous, previous[0]);
                table.Add(entry);
            }
            output.AddRange(entry);
            previous = entry;
            if (table.Count == 1 << codeSize && codeSize < 12)
            {
                codeSize++;
            }
        }
        return output.ToArray();
    }

    private static byte[] Append(byte[] prefix, byte last)
    {
        var entry = new byte[prefix.Length + 1];
        prefix.CopyTo(entry, 0);
        entry[prefix.Length] = last;
        return entry;
    }
}
