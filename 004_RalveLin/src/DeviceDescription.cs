/*
 * Turns free-form description text into structured entries. Each line is classified as a single
 * bit, a bit range, an enum value, an enum range or plain information text. Parse strips
 * whitespace and lowercases every line for matching, decides the line types for the whole text at
 * once, then re-parses each typed line, taking the description from the unmodified line so its
 * casing survives. Enum lines that follow a bit line are nested under the latest bit field, and
 * enum lines before any bit line stay at the top level. Parse and Sort both return the same
 * instance so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalveLin
{
  public class DeviceDescription
  {
    /// <summary>
    /// How a line is read: bit kinds become parents for the enum lines after them, and Information
    /// lines are kept only as text.
    /// </summary>
    private enum LineType
    {
      Information,
      Bit,
      BitRange,
      Enum,
      EnumRange
    }

    /// <summary>
    /// The decimal branch accepts a leading minus sign; the match is anchored, so the number must
    /// start at the read position.
    /// </summary>
    private static readonly Regex DecimalOrHexadecimalNumberRegex =
      new Regex("^(0x[0-9a-f]+|-?\\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Top-level entries in text order until Sort runs; each Parse replaces the list rather than
    /// appending to it.
    /// </summary>
    public List<EntryBase> Entries { get; private set; } = new List<EntryBase>();

    /// <summary>
    /// Lines not recognised as entries, blank lines included, with trailing whitespace (such as a
    /// '\r' from CRLF text) removed but leading indentation kept.
    /// </summary>
    public string[] Information { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Set by Parse from the final line types: Mixed when both kinds survive classification,
    /// BitField or Enum when only one kind does, Normal when there are none.
    /// </summary>
    public ODDescriptionType Type { get; private set; }

    /// <summary>
    /// The lines, processedLines and lineTypes arrays share indexes, so a typed line is re-parsed
    /// from its processed form while its description comes from the original. Example: "Bit 2:
    /// Ready", "0: Off", "1: On" gives one BitFieldEntry for bit 2 holding two EnumEntry children,
    /// and Type Mixed.
    /// </summary>
    public DeviceDescription Parse(string aDescription)
    {
      var lines = aDescription.Split('\n');
      var processedLines = RemoveWhitespaceAndToLower(lines);
      var lineTypes = DetermineLineTypes(processedLines);
      var entries = new List<EntryBase>();
      var information = new List<string>();
      // Never reset, so every enum line after the first bit line attaches to the latest bit field,
      // even across information lines in between.
      BitFieldEntryBase currentBitField = null;

      for (int i = 0; i < lines.Length; i++)
      {
        var lineType = lineTypes[i];

        switch (lineType)
        {
          case LineType.Information:
            information.Add(lines[i].TrimEnd());
            break;
          case LineType.Bit:
            var bitFieldEntry = ProcessBitLine(processedLines[i], lines[i]);

            // The line was classified by running this same parser on the same processed text, so
            // the null check only guards the add.
            if (bitFieldEntry != null)
            {
              currentBitField = bitFieldEntry;
              entries.Add(currentBitField);
            }

            break;
          case LineType.BitRange:
            var bitFieldRangeEntry = ProcessBitRangeLine(processedLines[i], lines[i]);

            if (bitFieldRangeEntry != null)
            {
              currentBitField = bitFieldRangeEntry;
              entries.Add(currentBitField);
            }

            break;
          case LineType.Enum:
            var enumEntry = ProcessEnumLine(processedLines[i], lines[i]);

            if (enumEntry != null)
            {
              // Enum lines seen before any bit line become top-level entries.
              if (currentBitField == null)
              {
                entries.Add(enumEntry);
              }
              else
              {
                currentBitField.Enums.Add(enumEntry);
              }
            }

            break;
          case LineType.EnumRange:
            var enumRangeEntry = ProcessEnumRangeLine(processedLines[i], lines[i]);

            if (enumRangeEntry != null)
            {
              if (currentBitField == null)
              {
                entries.Add(enumRangeEntry);
              }
              else
              {
                currentBitField.Enums.Add(enumRangeEntry);
              }
            }

            break;
          default:
            throw new ArgumentOutOfRangeException();
        }
      }

      Information = information.ToArray();
      Entries = entries;

      // Read after DetermineLineTypes has demoted the conflicting kind, so Mixed only arises when
      // the first real line is a bit line and no enum line is negative.
      var containsBitFields = lineTypes.Any(l => l == LineType.Bit || l == LineType.BitRange);
      var containsEnums = lineTypes.Any(l => l == LineType.Enum || l == LineType.EnumRange);

      if (containsBitFields && containsEnums)
      {
        Type = ODDescriptionType.Mixed;
      }
      else if (containsBitFields && !containsEnums)
      {
        Type = ODDescriptionType.BitField;
      }
      else if (!containsBitFields && containsEnums)
      {
        Type = ODDescriptionType.Enum;
      }
      else
      {
        Type = ODDescriptionType.Normal;
      }

      return this;
    }

    /// <summary>
    /// Sorts in place by each entry's index or value key; for non-Enum types the nested enum list
    /// of every bit field is sorted too.
    /// </summary>
    public DeviceDescription Sort()
    {
      if (Entries.Count == 0)
      {
        return this;
      }

      if (Type == ODDescriptionType.Enum)
      {
        DeviceDescriptionEntryHelper.Sort(Entries);
      }
      else
      {
        DeviceDescriptionEntryHelper.Sort(Entries);

        foreach (var entry in Entries)
        {
          if (entry is BitFieldEntryBase bitFieldEntryBase)
          {
            DeviceDescriptionEntryHelper.Sort(bitFieldEntryBase.Enums);
          }
        }
      }

      return this;
    }

    /// <summary>
    /// Accepts processed text of the form "bit", an index and a colon, e.g. "bit0x1a:ready" gives
    /// index 26. Returns null on any mismatch, which lets IsBitLine use it as a test. Text after
    /// the colon is not checked.
    /// </summary>
    private static BitFieldEntry ProcessBitLine(string aProcessedLine, string aOriginalLine)
    {
      int readPos = 0;

      if (!ExpectBit(aProcessedLine, ref readPos)
          || !ExpectDecimalOrHexadecimalInteger(aProcessedLine, ref readPos, out long bitIndex)
          || !ExpectColon(aProcessedLine, ref readPos))
      {
        return null;
      }

      // The number regex allows a minus sign, so negative indexes are rejected here instead.
      if (bitIndex < 0)
      {
        return null;
      }

      // Read from the original line so casing and inner spaces survive.
      var description = ReadTextAfterColon(aOriginalLine);

      return new BitFieldEntry(description, (int) bitIndex);
    }

    /// <summary>
    /// Like a bit line but with a start index, a "-" or ".." marker and an end index:
    /// "bit4..7:mode" and "bit4-7:mode" both give 4 to 7. "bit4--7:x" reads the end as -7 and so
    /// yields null.
    /// </summary>
    private static BitFieldRangeEntry ProcessBitRangeLine(string aProcessedLine, string aOriginalLine)
    {
      int readPos = 0;

      if (!ExpectBit(aProcessedLine, ref readPos)
          || !ExpectDecimalOrHexadecimalInteger(aProcessedLine, ref readPos, out long bitIndexStart)
          || !ExpectRangeMarker(aProcessedLine, ref readPos)
          || !ExpectDecimalOrHexadecimalInteger(aProcessedLine, ref readPos, out long bitIndexEnd)
          || !ExpectColon(aProcessedLine, ref readPos))
      {
        return null;
      }

      if (bitIndexStart < 0 || bitIndexEnd < 0)
      {
        return null;
      }

      // Equal bounds pass, so "bit3-3:x" is a one-bit range.
      if (bitIndexStart > bitIndexEnd)
      {
        return null;
      }

      var description = ReadTextAfterColon(aOriginalLine);

      return new BitFieldRangeEntry(description, (int) bitIndexStart, (int) bitIndexEnd);
    }

    /// <summary>
    /// Enum lines have no prefix, just a number and a colon; "-1:error" gives -1. Negative values
    /// are kept because DetermineLineTypes uses them to decide whether enums may mix with bit
    /// fields.
    /// </summary>
    private static EnumEntry ProcessEnumLine(string aProcessedLine, string aOriginalLine)
    {
      int readPos = 0;

      if (!ExpectDecimalOrHexadecimalInteger(aProcessedLine, ref readPos, out long enumValue)
          || !ExpectColon(aProcessedLine, ref readPos))
      {
        return null;
      }

      var description = ReadTextAfterColon(aOriginalLine);

      return new EnumEntry(description, enumValue);
    }

    /// <summary>
    /// "0x10..0x1f:reserved" gives 16 to 31. Negatives are allowed: in "-5--3:x" the first number
    /// takes "-5", the marker takes one '-', and the regex takes "-3". A start above the end yields
    /// null.
    /// </summary>
    private static EnumRangeEntry ProcessEnumRangeLine(string aProcessedLine, string aOriginalLine)
    {
      int readPos = 0;

      if (!ExpectDecimalOrHexadecimalInteger(aProcessedLine, ref readPos, out long enumValueStart)
          || !ExpectRangeMarker(aProcessedLine, ref readPos)
          || !ExpectDecimalOrHexadecimalInteger(aProcessedLine, ref readPos, out long enumValueEnd)
          || !ExpectColon(aProcessedLine, ref readPos))
      {
        return null;
      }

      if (enumValueStart > enumValueEnd)
      {
        return null;
      }

      var description = ReadTextAfterColon(aOriginalLine);

      return new EnumRangeEntry(description, enumValueStart, enumValueEnd);
    }

    /// <summary>
    /// Drops every whitespace character, including a '\r' left by splitting CRLF text on '\n', and
    /// lowercases the rest so matching ignores spacing and case: " Bit 3 : On\r" becomes "bit3:on".
    /// </summary>
    private static string[] RemoveWhitespaceAndToLower(string[] aLines)
    {
      var processedLines = new string[aLines.Length];

      for (int i = 0; i < aLines.Length; i++)
      {
        processedLines[i] = new string(
          aLines[i].Where(c => !char.IsWhiteSpace(c))
            .ToArray()).ToLower().Trim();
      }

      return processedLines;
    }

    /// <summary>
    /// Tries range forms before single forms and bit forms before enum forms, and flags negative
    /// enum lines; a range counts as negative only when both bounds are. The result lets bit and
    /// enum lines coexist only when the first real line is a bit line and no enum line is negative.
    /// </summary>
    private static LineType[] DetermineLineTypes(string[] aLines)
    {
      // The negative flag rides with each type because the mixed-kind check below needs it.
      var lineTypes = new (LineType lineType, bool negative)[aLines.Length];

      for (int i = 0; i < aLines.Length; i++)
      {
        var line = aLines[i];

        if (IsBitRangeLine(line))
        {
          lineTypes[i] = (LineType.BitRange, false);
        }
        else if (IsBitLine(line))
        {
          lineTypes[i] = (LineType.Bit, false);
        }
        else if (IsEnumRangeLine(line, out bool negative))
        {
          lineTypes[i] = (LineType.EnumRange, negative);
        }
        else if (IsEnumLine(line, out negative))
        {
          lineTypes[i] = (LineType.Enum, negative);
        }
        else
        {
          lineTypes[i] = (LineType.Information, false);
        }
      }

      var plainLineTypes = lineTypes.Select(lt => lt.lineType).ToArray();
      var realLineTypes = lineTypes.Where(lt => lt.lineType != LineType.Information).ToList();

      // A text with no entry lines, or with entries of only one kind, needs no resolution.
      if (realLineTypes.Count == 0) // No real lines
      {
        return plainLineTypes;
      }

      if (realLineTypes.All(ul => ul.lineType == LineType.Enum || ul.lineType == LineType.EnumRange))
      {
        return plainLineTypes;
      }

      if (realLineTypes.All(ul => ul.lineType == LineType.Bit || ul.lineType == LineType.BitRange))
      {
        return plainLineTypes;
      }

      // Reaching here means both kinds are present.
      var firstLineType = realLineTypes.First().lineType;

      // Example: "bit0:enable", "0:off", "1:on" keeps all three lines. Adding "-1:error" turns
      // every enum line into information, not just the negative one.
      if (firstLineType == LineType.Bit || firstLineType == LineType.BitRange)
      {
        if (realLineTypes.Any(ul => ul.lineType == LineType.Enum || ul.lineType == LineType.EnumRange))
        {
          // Check if there are only enums without negative values
          if (realLineTypes.Where(ul => ul.lineType == LineType.Enum || ul.lineType == LineType.EnumRange)
            .All(ul => !ul.negative))
          {
            return plainLineTypes;
          }
        }
      }

      // E.g. "0:off" followed by "bit1:x" leaves the bit line as information text.
      var firstIsBit = firstLineType == LineType.Bit || firstLineType == LineType.BitRange;

      // Otherwise every real line of the other kind (bit or enum) than the first real line is
      // demoted to information text.
      for (int i = 0; i < aLines.Length; i++)
      {
        var isBit = lineTypes[i].lineType == LineType.Bit || lineTypes[i].lineType == LineType.BitRange;

        if (lineTypes[i].lineType != LineType.Information && isBit != firstIsBit)
        {
          lineTypes[i] = (LineType.Information, false);
        }
      }

      return lineTypes.Select(lt => lt.lineType).ToArray();
    }

    /// <summary>
    /// Compares the literal "bit" at readPos. Processed text is lowercased, so "BIT" and "Bit" in
    /// the source also match. readPos moves only on success.
    /// </summary>
    private static bool ExpectBit(string aProcessedLine, ref int readPos)
    {
      const string expected = "bit";

      if (aProcessedLine.Length >= readPos + expected.Length &&
          aProcessedLine.Substring(readPos, expected.Length).Equals(expected))
      {
        readPos += expected.Length;
        return true;
      }

      return false;
    }

    /// <summary>
    /// Matches a number at readPos and advances by the match length; on failure result is 0 and
    /// readPos is unchanged. The decimal branch stops at the first non-digit, so in "1-3" it leaves
    /// the hyphen for ExpectRangeMarker.
    /// </summary>
    private static bool ExpectDecimalOrHexadecimalInteger(string aProcessedLine, ref int readPos, out long result)
    {
      result = 0;
      var match = DecimalOrHexadecimalNumberRegex.Match(aProcessedLine.Substring(readPos));

      if (match.Success)
      {
        // A number with too many digits for a long makes long.Parse or Convert.ToInt64 throw
        // OverflowException, which propagates out of Parse.
        var matchStr = match.Value.Trim();

        // Hex and decimal values both parse as long.
        result = matchStr.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
          ? Convert.ToInt64(matchStr, 16)
          : long.Parse(matchStr);
        readPos += match.Length;
        return true;
      }

      return false;
    }

    /// <summary>
    /// Tries "-" before "..". A failed check never moves readPos, so the second check starts from
    /// the same position.
    /// </summary>
    private static bool ExpectRangeMarker(string aProcessedLine, ref int readPos)
    {
      if (ExpectHyphen(aProcessedLine, ref readPos))
      {
        return true;
      }

      if (ExpectDotDot(aProcessedLine, ref readPos))
      {
        return true;
      }

      return false;
    }

    private static bool ExpectHyphen(string aProcessedLine, ref int readPos)
    {
      if (readPos >= aProcessedLine.Length || aProcessedLine[readPos] != '-')
      {
        return false;
      }

      readPos++;

      return true;
    }

    private static bool ExpectDotDot(string aProcessedLine, ref int readPos)
    {
      // Needs two characters left: with length 6 and readPos 5 only one remains, so the check
      // fails before Substring could run past the end.
      if (readPos >= aProcessedLine.Length - 1 ||
          aProcessedLine.Substring(readPos, 2) != "..")
      {
        return false;
      }

      readPos += 2;

      return true;
    }

    /// <summary>
    /// The bounds check makes a line that ends right after the number fail here instead of
    /// throwing.
    /// </summary>
    private static bool ExpectColon(string aProcessedLine, ref int readPos)
    {
      if (readPos >= aProcessedLine.Length || aProcessedLine[readPos] != ':')
      {
        return false;
      }

      readPos++;

      return true;
    }

    /// <summary>
    /// Returns the text after the first colon of the original line, trimmed, with one trailing '.'
    /// or ',' removed: " Bit 2 : Ready. " gives "Ready". Callers reach it only after ExpectColon
    /// found a colon in whitespace-free text of the same line, which keeps every colon.
    /// </summary>
    private static string ReadTextAfterColon(string aOriginalLine)
    {
      int colonIndex = aOriginalLine.IndexOf(':');

      if (colonIndex == -1)
      {
        throw new ArgumentException(aOriginalLine, nameof(aOriginalLine));
      }

      if (colonIndex == aOriginalLine.Length - 1)
      {
        return string.Empty;
      }

      var str = aOriginalLine.Substring(colonIndex + 1).Trim();

      // Only one mark is stripped: "Done.." becomes "Done.".
      if (str.EndsWith(".") || str.EndsWith(","))
      {
        str = str.Substring(0, str.Length - 1).Trim();
      }

      return str;
    }

    /// <summary>
    /// Passes the processed line as both arguments because only success and the parsed numbers
    /// matter here; the lowercased description is thrown away.
    /// </summary>
    private static bool IsBitLine(string aLine) => ProcessBitLine(aLine, aLine) != null;

    private static bool IsBitRangeLine(string aLine) => ProcessBitRangeLine(aLine, aLine) != null;

    private static bool IsEnumLine(string aLine, out bool negative)
    {
      var enumEntry = ProcessEnumLine(aLine, aLine);
      negative = enumEntry != null && enumEntry.EnumValue < 0;
      return enumEntry != null;
    }

    private static bool IsEnumRangeLine(string aLine, out bool negative)
    {
      var enumRangeEntry = ProcessEnumRangeLine(aLine, aLine);
      // "-1..1:x" is not negative, so it does not block mixing with bit fields.
      negative = enumRangeEntry != null && enumRangeEntry.StartEnumValue < 0 && enumRangeEntry.EndEnumValue < 0;
      return enumRangeEntry != null;
    }
  }
}
