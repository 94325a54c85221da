/*
 * Static helpers over parsed entries: ordering entry lists by a numeric key, expanding enum ranges
 * into single values, padding gaps between consecutive values, and formatting an enum for display.
 * FillGaps expects an ascending list, which Flatten followed by the List<EnumEntry> Sort overload
 * produces.
 */
using System;
using System.Collections.Generic;

namespace RalveLin
{
  public static class DeviceDescriptionEntryHelper
  {
    /// <summary>
    /// Null gives an empty string; value 5 with description "On" gives "[5]: On".
    /// </summary>
    public static string ToComboBoxDisplayText(EnumEntry enumEntry)
    {
      return enumEntry == null ? string.Empty : $"[{enumEntry.EnumValue}]: {enumEntry.Description}";
    }

    /// <summary>
    /// Keeps input order. Each EnumRangeEntry expands to one EnumEntry per value from start through
    /// end, all sharing its description, so 2..4 "Reserved" becomes three entries. Any other
    /// subtype throws NotSupportedException.
    /// </summary>
    public static List<EnumEntry> Flatten(IEnumerable<EnumEntryBase> enumEntries)
    {
      var newList = new List<EnumEntry>();

      foreach (var enumEntry in enumEntries)
      {
        switch (enumEntry)
        {
          case EnumEntry enumEntryEnumEntry:
            newList.Add(enumEntryEnumEntry);
            break;
          case EnumRangeEntry enumRangeEntryEnumEntry:
            for (var v = enumRangeEntryEnumEntry.StartEnumValue; v <= enumRangeEntryEnumEntry.EndEnumValue; v++)
            {
              newList.Add(new EnumEntry(enumEntry.Description, v));  
            }

            break;
          default:
            throw new NotSupportedException(enumEntry.GetType().Name);
        }
      }

      return newList;
    }
    
    /// <summary>
    /// Assumes ascending values. Each inserted "-" entry is compared with the next one on the
    /// following pass, so a gap fills one value at a time: 1, 4 becomes 1, 2, 3, 4. Equal or
    /// descending neighbours insert nothing.
    /// </summary>
    public static void FillGaps(List<EnumEntry> enumEntries)
    {
      for (var i = 0; i < enumEntries.Count - 1; i++)
      {
        if (enumEntries[i].EnumValue + 1 < enumEntries[i + 1].EnumValue)
        {
          enumEntries.Insert(i + 1, new EnumEntry("-", enumEntries[i].EnumValue + 1));
        }
      }
    }

    /// <summary>
    /// The key is the bit index, start bit index, enum value or start enum value, and any other
    /// type counts as 0. Comparing instead of subtracting avoids overflow for keys far apart, such
    /// as long.MinValue and 1.
    /// </summary>
    private static int EntryComparer(EntryBase x, EntryBase y)
    {
      long xValue = x switch
      {
        BitFieldEntry bitFieldEntry => bitFieldEntry.BitIndex,
        BitFieldRangeEntry bitFieldRangeEntry => bitFieldRangeEntry.StartBitIndex,
        EnumEntry enumEntry => enumEntry.EnumValue,
        EnumRangeEntry enumRangeEntry => enumRangeEntry.StartEnumValue,
        _ => 0
      };

      long yValue = y switch
      {
        BitFieldEntry bitFieldEntry => bitFieldEntry.BitIndex,
        BitFieldRangeEntry bitFieldRangeEntry => bitFieldRangeEntry.StartBitIndex,
        EnumEntry enumEntry => enumEntry.EnumValue,
        EnumRangeEntry enumRangeEntry => enumRangeEntry.StartEnumValue,
        _ => 0
      };

      return xValue < yValue ? -1 : xValue > yValue ? 1 : 0;
    }

    /// <summary>
    /// List.Sort is not stable, so entries with equal keys may swap places.
    /// </summary>
    public static void Sort(List<EntryBase> entries)
    {
      entries.Sort(EntryComparer);
    }

    public static void Sort(List<EnumEntryBase> entries)
    {
      entries.Sort(EntryComparer);
    }

    public static void Sort(List<EnumEntry> entries)
    {
      entries.Sort(EntryComparer);
    }
  }
}
