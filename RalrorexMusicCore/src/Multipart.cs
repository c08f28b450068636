using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace Ralrorex.Music.Core;

/// <summary>
/// Pulls apart a multipart/mixed body into its parts. The boundary is the one declared in the
/// Content-Type header the response arrived with.
/// </summary>
public static class Multipart
{
   /// <summary>The boundary of a Content-Type such as multipart/mixed; boundary=abc123.</summary>
   public static string? Boundary(string contentType)
   {
      foreach (var part in contentType.Split(';'))
      {
         var trimmed = part.Trim();

         if (trimmed.StartsWith("boundary=", System.StringComparison.OrdinalIgnoreCase))
         {
            return trimmed.Substring("boundary=".Length).Trim('"');
         }
      }

      return null;
   }


   /// <summary>Every part of the body, headers and content apart.</summary>
   public static IReadOnlyList<MultipartPart> Parse(byte[] body, string boundary)
   {
      var parts = new List<MultipartPart>();
      // The marker is "--" plus the boundary; a boundary of "abc" matches the bytes "--abc" at
      // each part start and at the closing "--abc--".
      var marker = Encoding.ASCII.GetBytes("--" + boundary);
      var start = IndexOf(body, marker, 0);

      while (start >= 0)
      {
         var partStart = start + marker.Length;

         /* "--" after the boundary is the closing marker, nothing follows it. */
         if (partStart + 1 < body.Length && body[partStart] == (byte)'-' && body[partStart + 1] == (byte)'-')
         {
            break;
         }

         partStart = SkipLineEnd(body, partStart);
         // The search starts past the line end, so a part ends at the next marker; without one the
         // body is cut short and the unfinished part is dropped.
         var partEnd = IndexOf(body, marker, partStart);

         if (partEnd < 0)
         {
            break;
         }

         /* The headers end at the first empty line; after it comes the content. */
         var blankLine = IndexOf(body, [13, 10, 13, 10], partStart);
         var blankLength = 4;

         // A CRLF blank line found only after the part's end belongs to a later part, so the
         // LF-only form is tried instead.
         if (blankLine < 0 || blankLine > partEnd)
         {
            blankLine = IndexOf(body, [10, 10], partStart);
            blankLength = 2;
         }

         if (blankLine < 0 || blankLine > partEnd)
         {
            /* A part without an empty line states no content at all. */
            start = partEnd;
            continue;
         }

         var headers = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

         foreach (var line in Encoding.UTF8.GetString(body, partStart, blankLine - partStart).Split('\n'))
         {
            var colon = line.IndexOf(':');

            if (colon > 0)
            {
               // Later duplicates of a header replace earlier ones; lines without a colon or
               // starting with one are ignored.
               headers[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
            }
         }

         var contentStart = blankLine + blankLength;
         var contentEnd = partEnd;

         /* The CRLF right before the boundary belongs to the framing, not the content. */
         if (contentEnd >= 2 && body[contentEnd - 2] == 13 && body[contentEnd - 1] == 10)
         {
            contentEnd -= 2;
         }
         else if (contentEnd >= 1 && body[contentEnd - 1] == 10)
         {
            contentEnd -= 1;
         }

         // The Max keeps the range valid when the content is empty and the trimmed end falls
         // before its start.
         parts.Add(new MultipartPart(headers, body[contentStart..System.Math.Max(contentStart, contentEnd)]));
         start = partEnd;
      }

      return parts;
   }


   /// <summary>The audio parts, in the order they appear in the body.</summary>
   public static IReadOnlyList<MultipartPart> Audio(IReadOnlyList<MultipartPart> parts) =>
      parts.Where(part => part.ContentType.StartsWith("audio/", System.StringComparison.OrdinalIgnoreCase)).ToList();


   /// <summary>Steps over a CRLF or lone LF at the current position.</summary>
   private static int SkipLineEnd(byte[] body, int i)
   {
      if (i < body.Length && body[i] == 13)
      {
         i++;
      }

      if (i < body.Length && body[i] == 10)
      {
         i++;
      }

      return i;
   }


   /// <summary>The first position of the needle in the haystack, on or after the given one.</summary>
   private static int IndexOf(byte[] haystack, byte[] needle, int from)
   {
      // A needle longer than the haystack skips the loop and gives -1.
      for (var i = from; i <= haystack.Length - needle.Length; i++)
      {
         if (haystack.AsSpan(i, needle.Length).SequenceEqual(needle))
         {
            return i;
         }
      }

      return -1;
   }
}
