/*
 * Keeps a fixed, ordered catalogue of image output formats and maps between a file path, a format
 * and its list position. GetFormatForFilePath picks a format from a path's extension and falls
 * back to the PNG default. GetFormatIndex and GetFormatForIndex translate to and from positions,
 * which the list order keeps stable. ImageFormatInfo is the entry type, and its value-based Equals
 * lets a copied entry still be found by index.
 */
using FireRender.Types.Common;
using System;
using System.Collections.Generic;
using System.IO;

namespace FireRender.Types.Data
{
    public class ImageFormatsInfo
    {
        List<ImageFormatInfo> _formats;
        public List<ImageFormatInfo> Formats { get { return _formats; } }

        ImageFormatInfo _defaultFormat;
        public ImageFormatInfo DefaultFormat { get { return _defaultFormat; } }

        public ImageFormatsInfo()
        {
            // The default is the same instance stored first in the list, so it resolves to index
            // 0.
            _defaultFormat = new ImageFormatInfo("PNG Image", "png", ImageFileFlags.None, ImageFileWriter.PNG);

            // Making a single truth so that indices are stable in the UI. Adding entries is ok (without removing).
            _formats = new List<ImageFormatInfo>
            {
                _defaultFormat,
                new ImageFormatInfo("BMP Image", "bmp", ImageFileFlags.None, ImageFileWriter.BMP),
                new ImageFormatInfo("JPEG Image", "jpg", ImageFileFlags.None, ImageFileWriter.Jpeg),
				new ImageFormatInfo("TIFF Image", "tiff", ImageFileFlags.None, ImageFileWriter.TIFF),
       new ImageFormatInfo("64bpp PNG Image", "png", ImageFileFlags.HDR, ImageFileWriter.PNG),
                new ImageFormatInfo("64bpp TIFF Image", "tiff", ImageFileFlags.HDR, ImageFileWriter.TIFF),
            }; // Make sure 'PNG Image' appears first
        }

        // For preserving extension when user does not know it:
        public ImageFormatInfo GetFormatForFilePath(string filePath)
        {
            ImageFormatInfo retVal = null;
            string extension = "";
            try
            {
                // Strips the dot and lowercases, so "shot.PNG" yields "png". A null path makes
                // GetExtension return null and TrimStart then throws, which lands in the fallback
                // below, as does any exception GetExtension raises.
                extension = Path.GetExtension(filePath).TrimStart('.').ToLower();
            }
            catch(Exception)
            {
                Log.Debug(string.Format("ImageFormatsInfo::GetFormatForFilePath(): Failed to get extension for {0}", filePath), true);
                return DefaultFormat;
            }

            // For "png", the plain PNG entry is taken first and then replaced by the later 64bpp
            // PNG entry, so the result is the HDR variant. "tiff" likewise gives 64bpp TIFF, while
            // "jpeg" or "tif" match nothing.
            foreach (ImageFormatInfo format in _formats)
            {
                if (format.Extension == extension)
                {
                    // Always set for non-hdr, unless hdr is available
                    if (format.IsHDR || retVal == null)
                    {
                        retVal = format;
                    }
                }
            }
            // An empty or unrecognized extension falls back to the PNG default.
            if (retVal == null)
            {
                retVal = DefaultFormat;
            }

            return retVal;
        }

        public int GetFormatIndex(ImageFormatInfo format)
        {
            // List lookups use ImageFormatInfo.Equals, so an equal copy made with the copy
            // constructor finds the same index. No two entries here compare equal, so each index
            // is unique.
            if (_formats.Contains(format))
            {
                return _formats.IndexOf(format);
            }
            else
            {
                throw new ArgumentException(string.Format("ImageFormatsInfo::GetFormatIndex(): Format '{0}' not in list.", format));
            }
        }

        public ImageFormatInfo GetFormatForIndex(int index)
        {
            // An out-of-range index, negative included, surfaces as ArgumentException rather than
            // ArgumentOutOfRangeException.
            try
            {
                return _formats[index];
            }
            catch (Exception)
            {
                throw new ArgumentException(string.Format("ImageFormatsInfo::GetFormatForIndex(): Index '{0}' out of bounds.", index));
            }
        }

    }

    public class ImageFormatInfo : IEquatable<ImageFormatInfo>
    {
        public string LongName { get; set; }
        public string Extension { get; set; }
        public ImageFileFlags Flags { get; set; }
        public ImageFileWriter FileWriter { get; set; }

        /// <summary>
        /// True whenever the HDR bit is set, regardless of any other flags.
        /// </summary>
        public bool IsHDR { get { return (Flags & ImageFileFlags.HDR) != 0; } }

        public ImageFormatInfo(string longName, string extension, ImageFileFlags flags, ImageFileWriter fileWriter)
        {
            LongName = longName;
            // Only the constructor lowercases the extension. Assigning Extension later keeps its
            // case, while GetFormatForFilePath compares against a lowercased path extension.
            Extension = extension.ToLower();
            Flags = flags;
            FileWriter = fileWriter;
        }

        public ImageFormatInfo(ImageFormatInfo other)
            : this(other.LongName, other.Extension, other.Flags, other.FileWriter)
        {
        }

        public override string ToString()
        {
            return string.Format("LongName: {0}, Extension: {1}", LongName, Extension);
        }

        /// <summary>
        /// Compares all four fields, with strings compared case-sensitively. A null argument gives
        /// false.
        /// </summary>
        public bool Equals(ImageFormatInfo other)
        {
            if(other != null)
            {
                if( LongName.Equals(other.LongName) && Extension.Equals(other.Extension) )
                {
                    if (Flags.Equals(other.Flags))
                    {
                        return FileWriter.Equals(other.FileWriter);
                    }
                }
            }

            return false;
        }
    }
}
