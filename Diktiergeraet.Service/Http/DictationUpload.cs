/*
 * Reads a multipart/form-data request body part by part. It collects exactly one metadata part as
 * a UTF-8 string and up to options.MaxSegments audio parts as byte arrays. Each part goes through
 * Api.ReadLimitedAsync, which returns null once the part passes its byte cap. An oversized part,
 * an unknown part name, a duplicate metadata part or a missing metadata part each throws
 * DictationRequestException with an error code.
 */
using Diktiergeraet.Core.Pipeline;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Diktiergeraet.Service.Http;

/// <summary>
/// Liest die mehrteilige Hochladung der Diktier-Route: ein Teil mit den schlanken Metadaten
/// und einer oder mehreren Audiodateien.
/// </summary>
internal static class DictationUpload
{
    /// <summary>Der eine Metadaten-Teil (JSON).</summary>
    public const string MetadataField = "metadata";

    /// <summary>Der wiederholte Audio-Teil.</summary>
    public const string SegmentField = "audio_segments[]";

    private const int MaxMetadataBytes = 16 * 1024;

    /// <summary>
    /// Because ReadLimitedAsync rejects only when the total exceeds this cap, a segment of
    /// 26,214,399 bytes passes and one of 26,214,400 bytes fails.
    /// </summary>
    private const int MaxSegmentBytes = 25 * 1024 * 1024 - 1;

    public static async Task<(string Metadata, List<ReadOnlyMemory<byte>> Segments)> ReadAsync(
        HttpRequest request, PipelineOptions options, CancellationToken cancellationToken)
    {
        // A missing or unparsable Content-Type, another media type, or a boundary that is empty or
        // longer than 200 characters after removing quotes all give INVALID_REQUEST.
        if (!MediaTypeHeaderValue.TryParse(request.ContentType, out MediaTypeHeaderValue? media)
            || !media.MediaType.Equals("multipart/form-data", StringComparison.OrdinalIgnoreCase)
            || HeaderUtilities.RemoveQuotes(media.Boundary).Value is not { Length: > 0 and <= 200 } boundary)
        {
            throw new DictationRequestException("INVALID_REQUEST", "Erwartet wird multipart/form-data.");
        }

        var reader = new MultipartReader(boundary, request.Body);
        string? metadata = null;
        var segments = new List<ReadOnlyMemory<byte>>();

        MultipartSection? section;
        while ((section = await reader.ReadNextSectionAsync(cancellationToken).ConfigureAwait(false)) is not null)
        {
            string? name = ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out ContentDispositionHeaderValue? disposition)
                ? HeaderUtilities.RemoveQuotes(disposition.Name).Value
                : null;

            // A second metadata part fails this check, skips the segment branch and is rejected by
            // the final else.
            if (name == MetadataField && metadata is null)
            {
                byte[] raw = await Api.ReadLimitedAsync(section.Body, MaxMetadataBytes, cancellationToken)
                    .ConfigureAwait(false) ?? throw new DictationRequestException("INVALID_REQUEST", "Die Metadaten sind zu groß.");
                metadata = System.Text.Encoding.UTF8.GetString(raw);
            }
            else if (name == SegmentField)
            {
                // The count is checked before reading, so the excess segment is never buffered.
                if (segments.Count >= options.MaxSegments)
                {
                    throw new DictationRequestException("PAYLOAD_TOO_LARGE", "Zu viele Audiosegmente.");
                }

                byte[] raw = await Api.ReadLimitedAsync(section.Body, MaxSegmentBytes, cancellationToken)
                    .ConfigureAwait(false) ?? throw new DictationRequestException("PAYLOAD_TOO_LARGE", "Ein Audiosegment überschreitet 25 MB.");
                segments.Add(raw);
            }
            else
            {
                throw new DictationRequestException("INVALID_REQUEST", "Unerwarteter Teil im Upload.");
            }
        }

        // No audio segments at all is accepted here.
        return metadata is null
            ? throw new DictationRequestException("INVALID_REQUEST", "Der Teil metadata fehlt.")
            : (metadata, segments);
    }
}
