/*
 * Composes GIF frames onto a logical-screen Color32 array with bottom-up rows, keeping the last
 * call's frame rectangle and finished pixels in fields. Each SetPixel call starts from that kept
 * image, or after disposal method 3 from an earlier stored frame. It clears the old rectangle for
 * method 2, then writes the frame's rows, walking the interlace passes when needed. Because the
 * kept state comes from the previous call, frames have to go through one instance in decode order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ProGifDecoder;

class ProGifTextureBuilderV2 
{
    private bool _debugLog;

    public ProGifTextureBuilderV2(bool debugLog)
    {
        _debugLog = debugLog;
    }
    /// <summary>
    /// Rectangle of the last frame drawn, in top-down GIF coordinates. Method 2 clears this area on
    /// the next call.
    /// </summary>
    ushort lastRectX;
    ushort lastRectY;
    ushort lastRectWidth;
    ushort lastRectHeight;
    /// <summary>
    /// The array returned by the last successful call, reused as the next base. It is only copied
    /// from, never written.
    /// </summary>
    Color32[] lastImageColors;
    
    public Color32[] SetPixel(GifData gifData, List<GifTexture> gifTexList, int decodeIndex, List<ushort> disposalMethodList, int imageIndex, byte[] decodedData, List<byte[]> colorTable, Color32? bgColor, int transparentIndex)
    {
        var logicW = gifData.m_logicalScreenWidth;
        var logicH = gifData.m_logicalScreenHeight;
        var area = gifData.m_logicalScreenWidth * gifData.m_logicalScreenHeight;
        
        var x0 = gifData.m_imageBlockList[imageIndex].m_imageLeftPosition;
        var y0 = gifData.m_imageBlockList[imageIndex].m_imageTopPosition;
        var imageWidth = gifData.m_imageBlockList[imageIndex].m_imageWidth;
        var imageHeight = gifData.m_imageBlockList[imageIndex].m_imageHeight;
        var pixels = new Color32[area];

        var isTransparency = transparentIndex >= 0;
        var isInterlaced = gifData.m_imageBlockList[imageIndex].m_interlaceFlag;
        // The first frame counts as disposal 2. lastRectHeight is still 0 then, so nothing is
        // cleared.
        var lastDisposalMethod = decodeIndex > 0 ? disposalMethodList[decodeIndex - 1] : (ushort)2;

        try
        {
            if (lastDisposalMethod >= 0)
            {
                // Method 3 replaces the base with a copy of the newest earlier frame whose method
                // was 0 or 1. Without such a frame, the canvas starts as all zeros.
                if (decodeIndex > 0 && lastDisposalMethod == 3)
                {
                    var fill = false;
                    for (var i = decodeIndex - 1; i >= 0; i--)
                    {
                        if (disposalMethodList[i] == 0 || disposalMethodList[i] == 1)
                        {
                            lastImageColors = (Color32[])gifTexList[i].m_Colors.Clone();
                            fill = true;
                            break;
                        }
                    }

                    if (!fill)
                    {
                        lastImageColors = null;
                    }
                }

                if (lastImageColors != null)
                {
                    Array.Copy(lastImageColors, pixels, area);
                }

                // Paints the old rectangle transparent black if this frame has a transparent
                // index, otherwise with bgColor, which then needs a value.
                if (lastDisposalMethod == 2)
                {
                    var c = isTransparency ? new Color32(0, 0, 0, 0) : bgColor.Value;

                    for (var i = 0; i < lastRectHeight; i++)
                    {
                        // Start of the old rectangle's i-th row, flipped to bottom-up. For
                        // example, logicH 10, lastRectY 2, i 0, logicW 20 and lastRectX 3 give (9
                        // - 2) * 20 + 3 = 143.
                        var c0 = ((logicH - 1) - lastRectY - i) * logicW + lastRectX;
                        for (var j = c0 + lastRectWidth; c0 < j; ++c0)
                        {
                            if (c0 >= 0 && c0 < pixels.Length)
                            {
                                pixels[c0] = c;
                            }
                        }
                    }
                }
            }
            
      
            // Pass 1 reads rows 0, 8, 16…; pass 2 starts at 4 with step 8; pass 3 starts at 2 with
            // step 4; pass 4 starts at 1 with step 2.
            var pass = 1;
            var interlaceInc = 8;
            var interlacey = 0;

            var k = 0;
   
            for (var i = 0; i < imageHeight; i++)
            {
                var row = i;

                if (isInterlaced)
                {
                    
                    // A loop, because small frames can have empty passes. For height 3, pass 2's
                    // start of 4 is already past the end, so the rows come out 0, 2, 1.
                    while (interlacey >= imageHeight)
                    {
                        pass++;
                        switch (pass)
                        {
                            case 2:
                                interlacey = 4;
                                break;
                            case 3:
                                interlacey = 2;
                                interlaceInc = 4;
                                break;
                            case 4:
                                interlacey = 1;
                                interlaceInc = 2;
                                break;
                        }
                    }

                    row = interlacey;
                    interlacey += interlaceInc;
                }

                // Converts the frame row to a bottom-up canvas row.
                row = logicH - 1 - y0 - row;

                // Rows below the canvas are skipped, their pixels still read from the data.
                if (row < 0 || row >= logicH)
                {
                    k += imageWidth;
                    continue;
                }

                var ofs = row * logicW;
                var i0 = ofs + x0;
                var i1 = i0 + imageWidth;
                var rowEnd = k + imageWidth;

                // Clips the span at the canvas row's right edge so it can't wrap into the next
                // row; the clipped pixels are still skipped in the data.
                if (ofs + logicW < i1) i1 = ofs + logicW;

                while (i0 < i1)
                {

                    var index = decodedData[k++];

                    // A transparent index leaves the base pixel unchanged. Any other index writes
                    // an opaque color.
                    if (index != transparentIndex)
                    {
                        var code = colorTable[index];
                        pixels[i0].a = 255;
                        pixels[i0].r = code[0];
                        pixels[i0].g = code[1];
                        pixels[i0].b = code[2];
                    }

                    i0++;
                }
                // Moves the read position to the next frame row even when the span was clipped.
                k = rowEnd;
            }
            
            // Saved only after every row is written. pixels itself becomes the next base.
            lastRectY = y0;
            lastRectX = x0;
            lastRectWidth = imageWidth;
            lastRectHeight = imageHeight;
            lastImageColors = pixels;
            return pixels;
        }
        catch (Exception e)
        {
            Debug.LogWarning("SetPixel error: " + e.Message);
            return pixels;
        }
    }
}
