/*
 * Saves and loads a SessionDocument as XML, gzip-compressed when the path ends in ".gz" in any
 * letter case. Save stamps the save time, writes through SecureFileHelper.WriteReplacingOwnerOnly,
 * logs the final file size, and rethrows any failure after logging it. Load returns null for a
 * missing file or for any read or parse failure, so a caller scanning a directory can skip bad
 * files without catching exceptions. Both directions share one static XmlSerializer.
 */
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Session;

/// <summary>
/// XML read/write for the TelvoMex session document, plain or gzip-compressed
/// depending on whether the file name ends in `.gz`.
/// </summary>
public class XmlSessionSerializer(ILogger<XmlSessionSerializer> logger)
{
    private readonly ILogger<XmlSessionSerializer> _logger = logger;

    /// <summary>Single serializer instance reused across every save/load.</summary>
    private static readonly XmlSerializer _serializer = new(typeof(SessionDocument));

    public void Save(SessionDocument document, string filePath)
    {
        // This runs before the write, so the caller's document gets the new SavedAt even when the
        // save then fails.
        document.SavedAt = DateTimeOffset.UtcNow;
        var isGzip = filePath.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);
        _logger.LogDebug("Session save: path={Path}, gzip={Gzip}", filePath, isGzip);

        try
        {
            SecureFileHelper.WriteReplacingOwnerOnly(filePath, stream =>
            {
                if (isGzip)
                {
                    // Disposing the gzip stream at the end of this block flushes the remaining
                    // compressed data before the write callback returns.
                    using var gzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionLevel.Optimal);
                    _serializer.Serialize(gzip, document);
                }
                else
                {
                    _serializer.Serialize(stream, document);
                }
            });
            // Read after the write finishes, so for gzip this is the compressed size on disk.
            var size = new FileInfo(filePath).Length;
            _logger.LogInformation("Session saved to {Path} ({Size} bytes, gzip={Gzip})", filePath, size, isGzip);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Session save failed: path={Path}, error={Error}", filePath, ex.Message);
            // The exception is rethrown so callers still see the failure; logging only adds the
            // path.
            throw;
        }
    }

    public SessionDocument? Load(string filePath)
    {
        if (!File.Exists(filePath))
        {
            _logger.LogWarning("Session load: file not found at {Path}", filePath);
            return null;
        }

        try
        {
            var fileSize = new FileInfo(filePath).Length;
            var isGzip = filePath.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);
            _logger.LogDebug("Session load: path={Path}, size={Size} bytes, gzip={Gzip}", filePath, fileSize, isGzip);

            using var stream = File.OpenRead(filePath);

            // Protect against XXE (XML External Entity) attacks and DTD expansion bombs.
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            };

            SessionDocument? doc;
            if (isGzip)
            {
                using var gzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress);
                // The reader reads decompressed text, so the same prohibited-DTD settings apply to
                // gzip files as to plain files.
                using var xmlReader = XmlReader.Create(gzip, readerSettings);  // Gzip-encoded bytes decompressed inline
                doc = _serializer.Deserialize(xmlReader) as SessionDocument;
            }
            else
            {
                using var xmlReader = XmlReader.Create(stream, readerSettings); // Plain XML
                doc = _serializer.Deserialize(xmlReader) as SessionDocument;
            }

            _logger.LogInformation("Session loaded from {Path}: savedAt={SavedAt}", filePath, doc?.SavedAt);
            return doc;
        }
        catch (Exception ex)
        {
            // XML errors, a rejected DTD and corrupt gzip data all end here and become null.
            _logger.LogWarning(ex, "Session load failed for {Path} — file may be corrupt or incompatible", filePath);
            return null;
        }
    }
}
