/*
 * Classifies table axes as RPM or load, and table entries by kind.
 */
namespace ObreLix.ViewModels.Tables;

public enum AxisKind { Rpm, Load }
public enum TableEntryType { TuningTable, AfrTable, SubTable, Placeholder }
