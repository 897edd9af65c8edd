/*
 * Models the misc byte editors. Each MiscFieldViewModel wraps one index into a shared block array
 * and exposes it as a 0–255 value. Each MiscBitEditorViewModel edits the bits of that byte chosen
 * by one mask, as a flag, an enum index or a number. A bit edit writes its masked bits into the
 * block, then the owner applies its mutual-exclusion and linked-bit rules, every bit editor
 * rereads the byte, and the spinbox value is synced; a spinbox edit writes the whole byte and
 * refreshes the bit editors. Each kind uses a flag to ignore the change callbacks it causes itself
 * while syncing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteVan.Core.Models;

namespace ObreLix.ViewModels.Tables;

/// <summary>
/// One editable flag bit / enum / number, bound to its parent byte. Writing a
/// sub-field mutates only its bits in the shared byte (so other bits carried by
/// the same byte aren't clobbered) and then re-syncs the whole appearance.
/// </summary>
public partial class MiscBitEditorViewModel : ObservableObject
{
    private readonly MiscFieldViewModel _owner;
    private readonly int                _shift;
    /// <summary>
    /// True while RefreshFromByte sets properties, so the change hooks don't write the value just
    /// read back into the byte.
    /// </summary>
    private bool                        _suppress;

    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private int  _selectedIndex;
    [ObservableProperty] private int  _number;

    public MiscBitField Field   { get; }
    public string       Label   => Field.Label;
    public bool         IsFlag  => Field.Kind == MiscEditorKind.Flag;
    public bool         IsEnum  => Field.Kind == MiscEditorKind.Enum;
    public bool         IsNumber => Field.Kind == MiscEditorKind.Number;
    public string[]     Options => Field.Options;      // Enum
    /// <summary>
    /// The largest value the field can hold; for example, mask 0x1C with shift 2 gives 7.
    /// </summary>
    public int          Max     => Field.Mask >> _shift; // Number
    public int          BitIndex => _shift;

    public MiscBitEditorViewModel(MiscFieldViewModel owner, MiscBitField field)
    {
        _owner = owner;
        Field  = field;
        _shift = Shift(field.Mask);
        RefreshFromByte();
    }

    private void Write(int raw)
    {
        byte b = _owner.ByteValue;
        // Clears the field's bits, then ORs in the raw value shifted into place, dropping any bits
        // beyond the mask. For mask 0x0C (shift 2), byte 0xFF and raw 1: 0xFF & ~0x0C = 0xF3, and
        // (1 << 2) & 0x0C = 0x04, giving 0xF7.
        b = (byte)((b & ~Field.Mask) | ((raw << _shift) & Field.Mask));
        _owner.ByteValue = b;
        // The owner then applies its bit rules and resyncs every editor, this one included.
        _owner.OnBitChanged(this);
    }

    public void RefreshFromByte()
    {
        _suppress = true;
        // Extracts the field's bits; for byte 0xF7 and mask 0x0C, 0xF7 & 0x0C = 0x04, and shifting
        // right by 2 gives 1.
        int raw = (_owner.ByteValue & Field.Mask) >> _shift;
        if (IsFlag)  IsChecked    = raw != 0;
        else if (IsEnum) SelectedIndex = raw;
        else             Number    = raw;
        _suppress = false;
    }

    private static int Shift(int mask)
    {
        // A zero mask never reaches a set bit, so it returns 0 here instead of looping forever
        // below.
        if (mask == 0) return 0;
        int s = 0;
        // Counts trailing zero bits, which is the position of the mask's lowest set bit; 0x0C
        // gives 2.
        while ((mask & 1) == 0) { mask >>= 1; s++; }
        return s;
    }

    partial void OnIsCheckedChanged(bool value)     { if (!_suppress) Write(value ? 1 : 0); }
    /// <summary>
    /// Negative indexes, such as the -1 a selector reports with nothing selected, are not written.
    /// </summary>
    partial void OnSelectedIndexChanged(int value)  { if (!_suppress && value >= 0) Write(value); }
    /// <summary>
    /// Clamped to 0..Max before writing so a large entry can't spill into neighbouring bits; the
    /// refresh in OnBitChanged then sets Number to the clamped value.
    /// </summary>
    partial void OnNumberChanged(int value)         { if (!_suppress) Write(Math.Clamp(value, 0, Max)); }
}

/// <summary>One byte's spinbox + its bit sub-editors, expandable.</summary>
public partial class MiscFieldViewModel : ObservableObject
{
    /// <summary>
    /// The whole block, shared with sibling fields and the parent workspace, and read and written
    /// in place at Def.Index.
    /// </summary>
    private readonly byte[] _block;
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private int  _value;
    /// <summary>
    /// True while OnBitChanged pushes the byte into Value, so OnValueChanged skips refreshing bit
    /// editors that were just refreshed.
    /// </summary>
    private bool _syncing;

    public MiscField Def  { get; }
    public MiscByteSpec? Spec { get; }
    public string Label  => Def.Label;
    public int    Index  => Def.Index;
    public bool   HasSpec => Spec is not null;

    public ObservableCollection<MiscBitEditorViewModel> Bits { get; } = new();

    public MiscFieldViewModel(MiscField def, byte[] block, MiscByteSpec? spec = null)
    {
        Def = def; _block = block; Spec = spec;
        // Sets the backing field so OnValueChanged doesn't run during construction; an index past
        // the block's end shows 0.
        _value = def.Index < block.Length ? block[def.Index] : 0;
        if (spec is not null)
            foreach (var f in spec.Fields) Bits.Add(new MiscBitEditorViewModel(this, f));
    }

    public byte ByteValue
    {
        // Out-of-range indexes read as 0 and ignore writes, so a block shorter than the field's
        // index doesn't throw.
        get => Def.Index < _block.Length ? _block[Def.Index] : (byte)0;
        set { if (Def.Index < _block.Length) _block[Def.Index] = value; }
    }

    /// <summary>A sub-field changed: apply mutual-exclusion + linked rules to the
    /// byte, then refresh every control and the spinbox from it.</summary>
    public void OnBitChanged(MiscBitEditorViewModel src)
    {
        // For each exclusive pair with both bits now set, clears the bit the source didn't edit.
        // With bits 0 and 1 exclusive, checking bit 1 while bit 0 is set clears bit 0; if the
        // source is neither bit, the first bit of the pair is cleared.
        if (Spec?.MutualExclusive is { } mx)
            foreach (var (a, b) in mx)
                if (BitSet(a) && BitSet(b)) SetBit(src.BitIndex == a ? b : a, false);

        if (Spec?.Linked is { } lk)
            foreach (var (a, b) in lk)
            {
                // Linked bits mirror each other: the state of whichever bit the source edited is
                // copied to its partner.
                if (src.BitIndex == a)      SetBit(b, BitSet(a));
                else if (src.BitIndex == b) SetBit(a, BitSet(b));
            }

        foreach (var b in Bits) b.RefreshFromByte();
        // The byte may have changed through the rules above, so the spinbox is updated under
        // _syncing to avoid a second refresh.
        _syncing = true; Value = ByteValue; _syncing = false;
    }

    public void RefreshBits() { foreach (var b in Bits) b.RefreshFromByte(); }

    /// <summary>
    /// Bit indexes are positions within the byte, 0 being the lowest bit.
    /// </summary>
    private bool BitSet(int i) => (ByteValue & (1 << i)) != 0;
    private void SetBit(int i, bool on)
    {
        byte b = ByteValue;
        ByteValue = (byte)(on ? b | (1 << i) : b & ~(1 << i));
    }

    partial void OnValueChanged(int value)
    {
        int clamped = Math.Clamp(value, 0, 0xFF);
        // An out-of-range entry is replaced by its clamped value, which re-enters this hook; for
        // example, 300 becomes 255 and the second call stores it.
        if (clamped != value) { Value = clamped; return; }   // re-fires with clamped
        ByteValue = (byte)clamped;
        // Editing the spinbox directly refreshes the bit editors so they show the new byte.
        if (!_syncing) RefreshBits();
    }
}

/// <summary>A header-labelled column of byte fields.</summary>
public partial class MiscSectionViewModel : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public string Label { get; init; } = string.Empty;
    public List<MiscFieldViewModel> Fields { get; } = new();
}

/// <summary>A collapsible block group.</summary>
public partial class MiscBlockGroupViewModel : ObservableObject
{
    public string Label { get; init; } = string.Empty;
    [ObservableProperty] private bool _isExpanded = true;
    public List<MiscSectionViewModel> Sections { get; } = new();
}
