/*
 * Composes one GIF frame into a full logical-screen Color32 array whose rows run bottom-up, as
 * Unity textures do. SetPixel first puts interlaced index data into plain row order, then picks a
 * base image from the previous frame's disposal method, then calls SetPixelRow once per canvas
 * row, starting with the top GIF row. The ref dataIndex carries the read position in decodedData
 * from one row call to the next, so the rows must be processed in that order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ProGifDecoder;

class ProGifTextureBuilderV1 
{
    private bool _debugLog;

    public ProGifTextureBuilderV1(bool debugLog)
    {
        _debugLog = debugLog;
    }

    public Color32[] SetPixel(GifData gifData, List<GifTexture> gifTexList, int decodeIndex, List<ushort> disposalMethodList, int imageIndex, byte[] decodedData, List<byte[]> colorTable, Color32? bgColor, int transparentIndex)
    {
        var imgData = gifData.m_imageBlockList[imageIndex];
        if (imgData.m_interlaceFlag)
            decodedData = SortInterlace(decodedData, imgData.m_imageWidth);

        var logicW = gifData.m_logicalScreenWidth;
        var logicH = gifData.m_logicalScreenHeight;
        var keepBeforeTex = false;
        var useBeforeTex = false;
        var beforeIndex = -1;
        // The first frame is treated as method 2. Methods 0 and 1 copy the previous frame's
        // colors, and method 3 copies the newest earlier frame whose method was 0 or 1. Method 2
        // starts from a zero array but sets keepBeforeTex, so nothing outside the frame's
        // rectangle is painted and it stays transparent black.
        var lastDisposalMethod = decodeIndex > 0 ? disposalMethodList[decodeIndex - 1] : (ushort)2;
        if (decodeIndex > 0 && lastDisposalMethod == 0 || lastDisposalMethod == 1)
        {
            beforeIndex = decodeIndex - 1;
        }
        else if (lastDisposalMethod == 2)
        {
            keepBeforeTex = true;
        }
        else if (decodeIndex > 1 && lastDisposalMethod == 3)
        {
            // If no such frame exists, both flags stay false and the whole canvas is painted, with
            // bgColor or transparent black outside the frame.
            for (var i = decodeIndex - 1; i >= 0; i--)
            {
                if (disposalMethodList[i] == 0 || disposalMethodList[i] == 1)
                {
                    beforeIndex = i;
                    break;
                }
            }
        }
        
        if(_debugLog)Debug.Log($" lastDisposalMethod: {lastDisposalMethod} W: {imgData.m_imageWidth} H: {imgData.m_imageHeight} T: {imgData.m_imageTopPosition} L: {imgData.m_imageLeftPosition} Logic W: {gifData.m_logicalScreenWidth} Logic H: {gifData.m_logicalScreenHeight} | DecodedData: {decodedData.Length}");

        Color32[] pixels;
        if (beforeIndex >= 0)
        {
            // Cloned so the stored colors of the earlier frame don't change when this frame is
            // drawn over them.
            pixels = (Color32[])gifTexList[beforeIndex].m_Colors.Clone();
            useBeforeTex = true;
            keepBeforeTex = true;
        }
        else
        {
            pixels = new Color32[logicW * logicH];
        }

        var dataIndex = 0;
        // y counts bottom-up, so the first call, with y = logicH - 1, handles GIF row 0, which
        // matches the order of decodedData.
        for (var row = logicH - 1; row >= 0; row--)
        {
            SetPixelRow(ref pixels, logicW, logicH, row, gifData.m_imageBlockList[imageIndex], decodedData, ref dataIndex, colorTable, bgColor, transparentIndex, useBeforeTex, keepBeforeTex);
        }

        return pixels;
    }
    
     /// <summary>
     /// Draws GIF row texHeight - 1 - y into canvas row y. Pixels inside the frame's rectangle take
     /// the next byte of decodedData. filledPixels blocks the background, black and unknown-index
     /// fallbacks from overwriting the base.
     /// </summary>
     public void SetPixelRow(ref Color32[] pixels, int texWidth, int texHeight, int y, ImageBlock imgBlock, byte[] decodedData, ref int dataIndex, List<byte[]> colorTable, Color32? bgColor, int transparentIndex, bool useBeforeTex, bool filledPixels)
    {
        var currentRowIndex = texHeight - 1 - y;
        var x0 = imgBlock.m_imageLeftPosition;
        var y0 = imgBlock.m_imageTopPosition;
        var x1 = imgBlock.m_imageLeftPosition + imgBlock.m_imageWidth;
        var y1 = imgBlock.m_imageTopPosition + imgBlock.m_imageHeight;
        var transparentColor = new Color32(0, 0, 0, 0);
        for (var x = 0; x < texWidth; x++)
        {
            if (currentRowIndex < y0 || currentRowIndex >= y1 || (x < x0 || x >= x1))
            {
                // On a freshly painted canvas, bgColor needs a value here whenever the frame has
                // no transparent index.
                if (!useBeforeTex && !filledPixels)
                    pixels[x + (y * texWidth)] = transparentIndex < 0 ? bgColor.Value : transparentColor;
            }
            else
            {
                if (dataIndex >= decodedData.Length)
                {
                    // Data ran out before the rectangle was filled, so the rest turns opaque
                    // black.
                    if(!filledPixels)pixels[x + (y * texWidth)] = Color.black;
                }
                else
                {
                    var index = decodedData[dataIndex];
                    if (colorTable == null || colorTable.Count <= index)
                    {
                        if(!filledPixels)pixels[x + (y * texWidth)] = bgColor.Value;
                    }
                    else
                    {
                        
                        var code = colorTable[index];
                        var opacity = (byte)(transparentIndex >= 0 && transparentIndex == index ? 0 : 255);
                        // Only a transparent index over a copied earlier frame is skipped, which
                        // lets that frame show through. On a new canvas it is written with alpha
                        // 0.
                        if (!filledPixels || opacity != 0 || !useBeforeTex)
                            pixels[x + (y * texWidth)] = new Color32(code[0], code[1], code[2], opacity);
                    }
                    dataIndex++;
                }
            }
        }
        // Pixels of the row past the canvas's right edge are skipped in the data.
        if (currentRowIndex >= y0 && currentRowIndex < y1 && x1 > texWidth)
            dataIndex += x1 - Math.Max(x0, texWidth);
    }
     
    /// <summary>
    /// Reorders interlaced data, stored as passes of rows 0, 8, 16…; 4, 12…; 2, 6, 10…; then the
    /// odd rows, into plain top-to-bottom rows of xNum pixels. counter is the output row of
    /// position i, and step reads the input in sequence across all four loops. For 8 rows, the
    /// input rows land on output rows 0, 4, 2, 6, 1, 3, 5, 7.
    /// </summary>
    public byte[] SortInterlace(byte[] decodedData, int xNum)
    {
        var counter = 0;
        var step = 0;
        var newData = new byte[decodedData.Length];
        for (var i = 0; i < newData.Length; i++)
        {
            if (counter % 8 == 0)
            {
                newData[i] = decodedData[step];
                step++;
            }

            if ((i + 1) % xNum == 0)
                counter++;
        }
        counter = 0;
        for (var i = 0; i < newData.Length; i++)
        {
            if (counter % 8 == 4)
            {
                newData[i] = decodedData[step];
                step++;
            }
            
            if ((i + 1) % xNum == 0)
                counter++;
        }
        counter = 0;
        for (var i = 0; i < newData.Length; i++)
        {
            if (counter % 4 == 2)
            {
                newData[i] = decodedData[step];
                step++;
            }
            if ((i + 1) % xNum == 0)
                counter++;
        }
        counter = 0;
        for (var i = 0; i < newData.Length; i++)
        {
            // The rows left after the first three passes are exactly the odd ones.
            if (counter % 8 != 0 && counter % 8 != 4 && counter % 4 != 2)
            {
                newData[i] = decodedData[step];
                step++;
            }

            if ((i + 1) % xNum == 0)
                counter++;
        }
     
        return newData;
    }
    
}
