/*
 * Decides whether a file is a PDF by comparing its first bytes with a fixed signature, then maps
 * that answer to a MIME type or an extension; the file name and extension play no part.
 */
using System;
using System.IO;

namespace PDF_Split_and_Merge.Models
{
    /// <summary>
    /// Detects MIME type and file extension based on file content signature.
    /// </summary>
    public static class MimeDetectionService
    {
        private static readonly byte[] PdfSignature = [0x25, 0x50, 0x44, 0x46];

        public static string DetectMimeType(string filePath)
        {
            if (!IsPdf(filePath)) return "application/octet-stream";
            return "application/pdf";
        }

        public static string DetectFileExtension(string filePath)
        {
            if (!IsPdf(filePath)) return string.Empty;
            return "pdf";
        }

        private static bool IsPdf(string filePath)
        {
            // A missing file, a file shorter than the signature, or any I/O error all give false,
            // so callers get application/octet-stream or an empty extension instead of an
            // exception.
            if (!File.Exists(filePath)) return false;
            try
            {
                using var fs = File.OpenRead(filePath);
                if (fs.Length < PdfSignature.Length) return false;
                var buffer = new byte[PdfSignature.Length];
                fs.Read(buffer, 0, buffer.Length);
                return buffer.AsSpan().SequenceEqual(PdfSignature);
            }
            catch { return false; }
        }
    }
}
