/*
 * Data model for parsed description lines. An abstract base carries a description and an EntryType
 * tag set by each concrete constructor, with a bit-field branch and an enum branch below it. Bit
 * fields, single or range, own a list of enum children that is filled after construction; every
 * other value is fixed when the entry is built. ToString gives a debug form such as "BitField, #3:
 * Ready", or "#4-7" for ranges.
 */
using System.Collections.Generic;

namespace RalveLin
{
  public abstract class EntryBase
  {
    protected EntryBase(string description, EntryType type)
    {
      Description = description;
      Type = type;
    }

    public EntryType Type { get; }

    public string Description { get; }
  }

  public abstract class BitFieldEntryBase : EntryBase
  {
    /// <summary>
    /// Created empty with each bit field and never replaced: Parse adds the enum lines that follow
    /// the bit line, and Sort reorders the list in place.
    /// </summary>
    public List<EnumEntryBase> Enums { get; } = new List<EnumEntryBase>();

    protected BitFieldEntryBase(string description, EntryType type) : base(description, type)
    {
    }
  }

  public abstract class EnumEntryBase : EntryBase
  {
    protected EnumEntryBase(string description, EntryType type) : base(description, type)
    {
    }
  }

  public class BitFieldEntry : BitFieldEntryBase
  {
    public BitFieldEntry(string description, int bitIndex) : base(description, EntryType.BitField)
    {
      BitIndex = bitIndex;
    }

    public int BitIndex { get; }

    public override string ToString()
    {
      return $"{Type}, #{BitIndex}: {Description}";
    }
  }

  public class BitFieldRangeEntry : BitFieldEntryBase
  {
    /// <summary>
    /// Bounds are inclusive. No order check is made here; the parser only builds ranges whose start
    /// is not above the end.
    /// </summary>
    public BitFieldRangeEntry(string description, int startBitIndex, int endBitIndex) : base(description,
      EntryType.BitFieldRange)
    {
      StartBitIndex = startBitIndex;
      EndBitIndex = endBitIndex;
    }

    public int StartBitIndex { get; }

    public int EndBitIndex { get; }

    public override string ToString()
    {
      return $"{Type}, #{StartBitIndex}-{EndBitIndex}: {Description}";
    }
  }

  public class EnumEntry : EnumEntryBase
  {
    public EnumEntry(string description, long enumValue) : base(description, EntryType.Enum)
    {
      EnumValue = enumValue;
    }

    public long EnumValue { get; }

    public override string ToString()
    {
      return $"{Type}, #{EnumValue}: {Description}";
    }
  }

  public class EnumRangeEntry : EnumEntryBase
  {
    /// <summary>
    /// Bounds are inclusive, matching Flatten, which expands from start through end.
    /// </summary>
    public EnumRangeEntry(string description, long startEnumValue, long endEnumValue) : base(description,
      EntryType.EnumRange)
    {
      StartEnumValue = startEnumValue;
      EndEnumValue = endEnumValue;
    }

    public long StartEnumValue { get; }

    public long EndEnumValue { get; }

    public override string ToString()
    {
      return $"{Type}, #{StartEnumValue}-{EndEnumValue}: {Description}";
    }
  }
}
